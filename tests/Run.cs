using System.Diagnostics;

/// <summary>Starts each program from its own build, as a user does, and writes the CSV files it reads.</summary>
static class Run
{
    // The tests run from tests/bin/<Configuration>/net10.0, and each program's build lies at the same depth in its folder.
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Output = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);
    public static readonly string Directory = System.IO.Directory.CreateTempSubdirectory().FullName;

    static Run() => AppDomain.CurrentDomain.ProcessExit += (_, _) => System.IO.Directory.Delete(Directory, true);

    public static Process Start(string folder, params string[] args)
    {
        ProcessStartInfo info = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(Root, folder, Output, Path.GetFileName(folder) + ".dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    public static (int Exit, string Output) Program(string folder, string input, params string[] args)
    {
        using Process process = Start(folder, args);
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        process.WaitForExit();
        return (process.ExitCode, output.Result);
    }

    public static string Csv(string name, string text)
    {
        string path = Path.Combine(Directory, name + ".csv");
        File.WriteAllText(path, text);
        return path;
    }
}
