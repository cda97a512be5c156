/*
 * Builds one fixtures folder for the class by copying the shipped small.csv and writing day.csv
 * from the output of day.sh run under sh. FileImport then runs against that folder in --check mode
 * and in --block mode, or against a copy with one changed byte. --check must pass on the intact
 * files and fail on the changed copy.
 */
using System.Diagnostics;

public class FixtureTests
{
    private static readonly string Fixtures = Path.Combine(Run.Root, "FileImport", "fixtures");
    /// <summary>
    /// Fixtures must be initialised above this field, because Made reads it.
    /// </summary>
    private static readonly string Folder = Made();

    // The shipped small.csv beside a day.csv made by the shipped generator, as the README makes them.
    private static string Made()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Run.Directory, "fixtures")).FullName;
        File.Copy(Path.Combine(Fixtures, "small.csv"), Path.Combine(folder, "small.csv"));
        using Process generator = Process.Start(new ProcessStartInfo("sh", [Path.Combine(Fixtures, "day.sh")]) { RedirectStandardOutput = true })!;
        // The output is copied in full before WaitForExit, so the generator cannot stall on a full
        // pipe.
        using (FileStream day = File.Create(Path.Combine(folder, "day.csv"))) generator.StandardOutput.BaseStream.CopyTo(day);
        generator.WaitForExit();
        Assert.Equal(0, generator.ExitCode);
        return folder;
    }

    [Fact]
    public void CheckVerifiesTheFixtures()
    {
        (int exit, string output) = Run.Program("FileImport", "", "--check", Folder);
        Assert.Equal(0, exit);
        Assert.Contains("\nVerified both file hashes and all three methods on each file.", output);
    }

    [Fact]
    public void CheckRefusesAChangedFixture()
    {
        // A separate folder keeps Folder unchanged for the other tests.
        string folder = Directory.CreateDirectory(Path.Combine(Run.Directory, "changed")).FullName;
        File.Copy(Path.Combine(Folder, "day.csv"), Path.Combine(folder, "day.csv"));
        byte[] small = File.ReadAllBytes(Path.Combine(Folder, "small.csv"));
        // Still a valid file with the same count: only the hash tells it apart.
        small[8]++;
        File.WriteAllBytes(Path.Combine(folder, "small.csv"), small);
        Assert.Equal(1, Run.Program("FileImport", "", "--check", folder).Exit);
    }

    [Fact]
    public void BlockTimesEachFixtureAndMethod()
    {
        (int exit, string output) = Run.Program("FileImport", "", "--block", "1", Folder);
        Assert.Equal(0, exit);
        string[] lines = output.TrimEnd('\n').Split('\n');
        Assert.StartsWith("block,fixture,rows,method,", lines[0]);
        string[][] rows = [.. lines.Skip(1).Select(line => line.Split(','))];
        // Rows come in fixture order, small then day, and within each fixture in method order,
        // scalar, widest, fused.
        Assert.Equal(["small,scalar", "small,widest", "small,fused", "day,scalar", "day,widest", "day,fused"], rows.Select(row => row[1] + "," + row[3]));
        foreach (string[] row in rows)
        {
            Assert.Equal(row[1] == "small" ? "22" : "39999", row[10]);
            // For example, a small row whose column 6 is 3 must show 66 in column 11.
            Assert.Equal(int.Parse(row[10]) * int.Parse(row[6]), int.Parse(row[11]));
        }
    }
}
