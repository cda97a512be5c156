/*
 * Counts readings above the threshold in each CSV file and prints the file's base name, a tab and
 * the count, taking paths from the arguments or, after printing READY, from lines of standard
 * input.
 */
using System.Text;

internal class Program {
private static int Main(string[] args) {
Console.InputEncoding = new UTF8Encoding(false);
Console.OutputEncoding = new UTF8Encoding(false);
if (args.Length == 0) {
Console.Error.WriteLine("Usage: ArrivalImport file.csv ... | --resident");
return 2;
}
try {
if (args is ["--resident"]) {
Console.WriteLine("READY");
Console.Out.Flush();
while (Console.ReadLine() is {} line) Run(line);
} else foreach (string path in args) Run(path);
return 0;
}
catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException) {
Console.Error.WriteLine($"Import failed ({exception.GetType().Name}).");
return 1;
}
}

internal static void Run(string path) {
int exceeded = TemperatureImport.Run(path, Method.Scalar);
Console.WriteLine(Path.GetFileNameWithoutExtension(path)
+ "\t" + exceeded.ToString(System.Globalization.CultureInfo.InvariantCulture));
// Flushing after each result lets a resident-mode caller read each answer before it sends the next
// path.
Console.Out.Flush();
}
}
