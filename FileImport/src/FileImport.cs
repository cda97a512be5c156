/*
 * Counts Celsius readings above 85.00 in a one-column CSV file, and times three ways of doing it.
 * Run maps the command line to an import of one file, a fixture and self-test check, or one timed
 * block that prints CSV rows. TemperatureImport checks the header and then uses CsvReader in one
 * of two ways. The fused method counts while it parses. The other two methods first parse every
 * row into an array, which Counter then counts with a scalar loop or the widest vector loop
 * available. Readings are held as integer hundredths, so the threshold 8500 stands for 85.00.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

// The process exit code is the value Run returns: 0 for success, 1 for a reported error and 2 for
// bad usage.
return Run(args);

static int Run(string[] args)
{
    try
    {
        switch (args)
        {
            // The list patterns match only exact argument counts, so an extra argument falls
            // through to the usage message.
            case ["--import", var name, var file]:
                Method method = name switch
                {
                    "scalar" => Method.Scalar,
                    "widest" => Method.Widest,
                    "fused" => Method.Fused,
                    _ => throw new ArgumentException("Choose scalar, widest or fused.")
                };
                Console.WriteLine(TemperatureImport.Run(file, method));
                return 0;
            case ["--check", var directory]:
                Study.Check(directory);
                return 0;
            // A block number that is not an integer falls to the default case. An integer outside
            // 1..8 throws ArgumentOutOfRangeException, which the filter below catches as an
            // ArgumentException.
            case ["--block", var number, var directory] when int.TryParse(number, out int block):
                Study.MeasureBlock(directory, block);
                return 0;
            default:
                Console.Error.WriteLine("Use --import scalar|widest|fused FILE, --check DIRECTORY or --block 1..8 DIRECTORY.");
                return 2;
        }
    }
    catch (Exception exception) when (exception is FormatException or IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
    {
        // Only the filtered exception types become exit code 1. The plain Exception thrown by
        // SelfTests, or a PlatformNotSupportedException, still propagates.
        Console.Error.WriteLine(exception.Message);
        return 1;
    }
}

enum Method { Scalar, Widest, Fused }

/// <summary>
/// Hot is the expected count above the threshold, Bytes and Sha256 (lowercase hex) identify the
/// exact file, and Repetitions is the number of imports per timed measurement.
/// </summary>
sealed record Fixture(string Name, int Rows, int Hot, int Bytes, string Sha256, int Repetitions);

static class Study
{
    public static readonly Fixture[] Fixtures =
    [
        new("small", 37, 22, 252, "92973f3b8fd20236216691940e96c80453de6de50714aa6adbe4ba935cd9c61d", 96),
        new("day", 86_400, 39_999, 563_281, "68d83e4ef1739ca2345013dbd29e6738fc7f7e356bc4301e28385afa0f52402f", 3)
    ];

    public static void VerifyFixture(string path, Fixture fixture)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // The || short-circuits, so the file is hashed only when its length already matches.
        if (bytes.Length != fixture.Bytes || Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) != fixture.Sha256)
            throw new InvalidDataException("The file differs from the verified fixture: " + fixture.Name + ".");
    }

    /// <summary>
    /// Row n is the method order for block n, so each method is timed in each position across the
    /// blocks. Blocks 7 and 8 repeat the orders of blocks 1 and 2.
    /// </summary>
    private static readonly Method[][] Orders =
    [
        [Method.Scalar, Method.Widest, Method.Fused],
        [Method.Fused, Method.Widest, Method.Scalar],
        [Method.Widest, Method.Fused, Method.Scalar],
        [Method.Scalar, Method.Fused, Method.Widest],
        [Method.Fused, Method.Scalar, Method.Widest],
        [Method.Widest, Method.Scalar, Method.Fused],
        [Method.Scalar, Method.Widest, Method.Fused],
        [Method.Fused, Method.Widest, Method.Scalar]
    ];

    public static void MeasureBlock(string directory, int block)
    {
        if (block is < 1 or > 8)
            throw new ArgumentOutOfRangeException(nameof(block));
        Console.WriteLine("block,fixture,rows,method,width_bits,position,repetitions,stopwatch_hz,elapsed_ticks,allocated_bytes,hot_per_import,checksum");
        // Odd blocks process small before day, and even blocks reverse that order.
        foreach (Fixture fixture in block % 2 == 1 ? Fixtures : System.Linq.Enumerable.Reverse(Fixtures))
        {
            string path = Path.Combine(directory, fixture.Name + ".csv");
            VerifyFixture(path, fixture);
            Method[] order = Orders[block - 1];
            // Each method runs once untimed before measuring, and its count is checked.
            foreach (Method method in order)
                if (TemperatureImport.Run(path, method) != fixture.Hot)
                    throw new InvalidDataException("Wrong warmup count.");
            for (int position = 0; position < order.Length; position++)
            {
                Method method = order[position];
                int checksum = 0;
                // Allocation is measured on this thread only. It includes the byte array that each
                // import reads and, except for fused, the parsed int array.
                long before = GC.GetAllocatedBytesForCurrentThread();
                long start = System.Diagnostics.Stopwatch.GetTimestamp();
                for (int index = 0; index < fixture.Repetitions; index++)
                    checksum += TemperatureImport.Run(path, method);
                long ticks = System.Diagnostics.Stopwatch.GetTimestamp() - start;
                long allocated = GC.GetAllocatedBytesForCurrentThread() - before;
                // Summing the counts keeps the results in use. For small, the expected checksum is
                // 22 × 96 = 2112.
                if (checksum != fixture.Hot * fixture.Repetitions)
                    throw new InvalidDataException("Wrong measured count.");
                // Only the widest method depends on vector width, so scalar and fused report 0.
                int width = method == Method.Widest ? TemperatureImport.Width : 0;
                string name = method.ToString().ToLowerInvariant();
                // Invariant formatting keeps the CSV columns independent of culture.
                Console.WriteLine(FormattableString.Invariant($"{block},{fixture.Name},{fixture.Rows},{name},{width},{position + 1},{fixture.Repetitions},{System.Diagnostics.Stopwatch.Frequency},{ticks},{allocated},{fixture.Hot},{checksum}"));
            }
        }
    }

    public static void Check(string directory)
    {
        foreach (Fixture fixture in Fixtures)
        {
            string path = Path.Combine(directory, fixture.Name + ".csv");
            VerifyFixture(path, fixture);
            foreach (Method method in Enum.GetValues<Method>())
                if (TemperatureImport.Run(path, method) != fixture.Hot)
                    throw new InvalidDataException($"Wrong {method} result for {fixture.Name}.");
        }
        // SelfTests throws a plain Exception on failure, which Run does not catch.
        int additionalChecks = SelfTests.Run();
        Console.WriteLine($"{System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}; {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}; widest={TemperatureImport.Width} bits.");
        Console.WriteLine($"Verified both file hashes and all three methods on each file. {additionalChecks} additional parser and boundary checks passed.");
    }
}

static class SelfTests
{
    /// <summary>
    /// Writes each case to a fresh temporary file and runs all three methods on it. It returns the
    /// number of checks that passed: 5 valid × 3 + 14 invalid × 3 = 57.
    /// </summary>
    public static int Run()
    {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string path = Path.Combine(directory, "case.csv");
            int checks = 0;
            // These cases cover an empty body, the exact boundary 85.00 (not counted), CRLF
            // endings, the range limits, a leading zero with no final newline, and -0.01, which
            // parses as -1.
            var valid = new (string Text, int Count)[]
            {
                ("celsius\n", 0),
                ("celsius\n84.99\n85.00\n85.01\n", 1),
                ("celsius\r\n-999.99\r\n999.99\r\n", 1),
                ("celsius\n0.00\n085.01", 1),
                ("celsius\r\n-0.01\r\n", 0)
            };
            foreach (var test in valid)
            {
                File.WriteAllText(path, test.Text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                foreach (Method method in Enum.GetValues<Method>())
                    if (TemperatureImport.Run(path, method) != test.Count)
                        throw new Exception("Wrong count for " + test.Text + ".");
                    else
                        checks++;
            }
            // Each of these texts must make every method throw FormatException. For example, "1.2"
            // has too few fraction digits and "1.00\r" has a carriage return with no newline after
            // it.
            string[] invalid = ["", "celsius", "temp\n1.00\n", "celsius\n\n", "celsius\n-\n", "celsius\n.10", "celsius\n1000.00", "celsius\n1.2", "celsius\n1.000", "celsius\n85.00x\n", "celsius\n1,00", "celsius\n1.00\r", "celsius\n 85.01", "celsius\n1.é"];
            foreach (string text in invalid)
            {
                File.WriteAllText(path, text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                foreach (Method method in Enum.GetValues<Method>())
                    try
                    {
                        TemperatureImport.Run(path, method);
                        throw new Exception("Accepted malformed input: " + text + ".");
                    }
                    catch (FormatException)
                    {
                        checks++;
                    }
            }
            return checks;
        }
        finally
        {
            // Deletes the directory recursively, even when a check has thrown.
            Directory.Delete(directory, true);
        }
    }
}

static class TemperatureImport
{
    private const int Threshold = 8500;
    /// <summary>
    /// Picks the widest accelerated vector size, and 0 means the scalar fallback.
    /// </summary>
    public static int Width => Avx512F.IsSupported ? 512 : Vector256.IsHardwareAccelerated ? 256 : Vector128.IsHardwareAccelerated ? 128 : 0;

    public static int Run(string path, Method method)
    {
        ReadOnlySpan<byte> text = File.ReadAllBytes(path);
        int newline = text.IndexOf((byte)'\n');
        // The header line must be exactly "celsius", optionally followed by a carriage return.
        if (newline < 0 || !(text[..newline].SequenceEqual("celsius"u8) || text[..newline].SequenceEqual("celsius\r"u8)))
            throw new FormatException("Expected one celsius column and a newline after the header.");
        ReadOnlySpan<byte> body = text[(newline + 1)..];
        CsvReader reader = new(body);
        if (method == Method.Fused)
        {
            int count = 0;
            while (reader.TryRead(out int value))
                count += value > Threshold ? 1 : 0;
            return count;
        }
        // Counts one row per newline, plus a final row without a newline. For example,
        // "0.00\n085.01" gives 1 + 1 = 2 rows, and an empty body gives 0.
        int rows = body.Count((byte)'\n') + (!body.IsEmpty && body[^1] != '\n' ? 1 : 0);
        int[] values = new int[rows];
        for (int index = 0; index < rows; index++)
            if (!reader.TryRead(out values[index]))
                throw new FormatException("Missing temperature.");
        return method switch
        {
            Method.Scalar => Counter.Scalar(values, Threshold),
            _ => Width switch { 256 => Counter.Simd256(values, Threshold), 128 => Counter.Simd128(values, Threshold), 512 => Counter.Avx512(values, Threshold), _ => Counter.Scalar(values, Threshold) }
        };
    }
}

/// <summary>
/// Each TryRead call parses one line and advances past it. A line holds an optional minus sign, 1
/// to 3 integer digits, a dot and exactly two digits. It ends at the end of input or with "\n" or
/// "\r\n".
/// </summary>
ref struct CsvReader
{
    private ReadOnlySpan<byte> remaining;

    public CsvReader(ReadOnlySpan<byte> remaining) => this.remaining = remaining;

    public bool TryRead(out int hundredths)
    {
        hundredths = 0;
        if (remaining.IsEmpty)
            return false;
        ReadOnlySpan<byte> span = remaining;
        // first marks where the digits start, so first != 0 later means the reading is negative.
        int index = span[0] == '-' ? 1 : 0;
        int first = index;
        int whole = 0;
        while (index < span.Length && Digit(span[index]) < 10)
        {
            // A fourth integer digit is rejected, which limits readings to -999.99..999.99.
            if (index - first == 3)
                throw Invalid();
            whole = whole * 10 + (int)Digit(span[index++]);
        }
        // Rejects a line with no integer digits, a missing dot, or fewer than two bytes after the
        // dot.
        if (index == first || index + 2 >= span.Length || span[index] != '.')
            throw Invalid();
        uint tenths = Digit(span[index + 1]);
        uint units = Digit(span[index + 2]);
        if (tenths >= 10 || units >= 10)
            throw Invalid();
        // For example, "-12.34" gives whole 12, so 1200 + 30 + 4 = 1234, which is then negated to
        // -1234.
        hundredths = whole * 100 + (int)tenths * 10 + (int)units;
        if (first != 0)
            hundredths = -hundredths;
        index += 3;
        // With no bytes left the line is the last row. Otherwise the only bytes allowed next are
        // "\n" or "\r\n".
        if (index < span.Length)
        {
            if (span[index] == '\r')
                index++;
            if (index >= span.Length || span[index] != '\n')
                throw Invalid();
            index++;
        }
        remaining = span[index..];
        return true;
    }

    /// <summary>
    /// The unsigned subtraction wraps bytes below '0' to large values, so a single &lt; 10 test
    /// rejects every non-digit.
    /// </summary>
    private static uint Digit(byte value) => (uint)value - '0';
    private static FormatException Invalid() => new("Expected a signed Celsius reading with two fractional digits.");
}

/// <summary>
/// A vector comparison sets each matching lane to -1, so subtracting the mask adds 1 to that lane's
/// count. Summing the lanes gives the full vectors' total, and Scalar counts the remaining tail.
/// </summary>
public static class Counter
{
    public static int Scalar(ReadOnlySpan<int> values, int threshold)
    {
        int count = 0;
        foreach (int value in values)
            count += value > threshold ? 1 : 0;
        return count;
    }

    public static int Simd128(ReadOnlySpan<int> values, int threshold)
    {
        Vector128<int> limit = Vector128.Create(threshold);
        Vector128<int> count = Vector128<int>.Zero;
        ref int first = ref System.Runtime.InteropServices.MemoryMarshal.GetReference(values);
        int index = 0;
        // When there are fewer values than one vector, the bound is negative and the loop is
        // skipped, leaving everything to Scalar.
        for (; index <= values.Length - Vector128<int>.Count; index += Vector128<int>.Count)
            count -= Vector128.GreaterThan(Vector128.LoadUnsafe(ref first, (nuint)index), limit);
        return Vector128.Sum(count) + Scalar(values[index..], threshold);
    }

    public static int Simd256(ReadOnlySpan<int> values, int threshold)
    {
        Vector256<int> limit = Vector256.Create(threshold);
        Vector256<int> count = Vector256<int>.Zero;
        ref int first = ref System.Runtime.InteropServices.MemoryMarshal.GetReference(values);
        int index = 0;
        for (; index <= values.Length - Vector256<int>.Count; index += Vector256<int>.Count)
            count -= Vector256.GreaterThan(Vector256.LoadUnsafe(ref first, (nuint)index), limit);
        return Vector256.Sum(count) + Scalar(values[index..], threshold);
    }

    public static int Avx512(ReadOnlySpan<int> values, int threshold)
    {
        // This guard makes a direct call fail clearly on hardware without AVX-512F.
        if (!Avx512F.IsSupported)
            throw new PlatformNotSupportedException("This variant requires AVX-512F.");
        Vector512<int> limit = Vector512.Create(threshold);
        Vector512<int> count = Vector512<int>.Zero;
        ref int first = ref System.Runtime.InteropServices.MemoryMarshal.GetReference(values);
        int index = 0;
        for (; index <= values.Length - Vector512<int>.Count; index += Vector512<int>.Count)
        {
            Vector512<int> matches = Avx512F.CompareGreaterThan(Vector512.LoadUnsafe(ref first, (nuint)index), limit);
            count = Avx512F.Subtract(count, matches);
        }
        return Vector512.Sum(count) + Scalar(values[index..], threshold);
    }
}
