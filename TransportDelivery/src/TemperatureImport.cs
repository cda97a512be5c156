/*
 * Reads a file whose first line is the header "celsius", parses every later line as a signed
 * reading with exactly two fractional digits into integer hundredths, and counts readings above
 * 85.00 C. Fused counts while parsing. The other methods first parse every reading into an array
 * and then pass it to Counter, where Width picks a scalar or vector loop. Each vector loop
 * compares whole lanes against the threshold, accumulates the resulting masks, sums the lanes and
 * hands the leftover tail to Scalar.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

internal enum Method { Scalar, Widest, Fused }
internal static class TemperatureImport
{
    private const int Threshold = 8500; // strictly greater than 85.00 C

    /// <summary>
    /// Reports 512 only when Avx512F is supported, matching the guard in Counter.Avx512. A result
    /// of 0 sends the vector choice to Scalar.
    /// </summary>
    public static int Width => Avx512F.IsSupported ? 512 : Vector256.IsHardwareAccelerated ? 256 : Vector128.IsHardwareAccelerated ? 128 : 0;
    public static int Run(string path, Method method)
    {
        var bytes = File.ReadAllBytes(path);
        int lineEnd = bytes.AsSpan().IndexOf((byte)'\n');
        // The header may end in LF or CRLF. A file with no newline at all is rejected, even one
        // holding just the header.
        if (lineEnd < 0 || !bytes.AsSpan(0, lineEnd).SequenceEqual("celsius"u8) && !bytes.AsSpan(0, lineEnd).SequenceEqual("celsius\r"u8))
            throw new FormatException("Expected one celsius column and a newline after the header.");
        var body = bytes.AsSpan(lineEnd + 1);
        var reader = new CsvReader(body);
        if (method == Method.Fused)
        {
            int count = 0;
            while (reader.TryRead(out int value)) if (value > Threshold) count++;
            return count;
        }

        // The array size is the number of newline bytes, plus one when the last line has no
        // terminator. For example, "1.00\n2.00" gives 2 and an empty body gives 0.
        int rows = body.Count((byte)'\n');
        if (!body.IsEmpty && body[^1] != '\n') rows++;
        var values = new int[rows];
        for (int i = 0; i < rows; i++)
            if (!reader.TryRead(out values[i])) throw new FormatException("Missing temperature.");
        return method switch
        {
            Method.Scalar => Counter.Scalar(values, Threshold),
            _ => Width switch { 512 => Counter.Avx512(values, Threshold), 256 => Counter.Simd256(values, Threshold), 128 => Counter.Simd128(values, Threshold), _ => Counter.Scalar(values, Threshold) },
        };
    }
}

internal ref struct CsvReader
{
    private ReadOnlySpan<byte> remaining;
    public CsvReader(ReadOnlySpan<byte> remaining) => this.remaining = remaining;
    public bool TryRead(out int hundredths)
    {
        hundredths = 0;
        if (remaining.IsEmpty) return false;
        var span = remaining;
        // A leading '-' sets start to 1, and start is later read as the sign flag.
        int index = span[0] == '-' ? 1 : 0, start = index, whole = 0;
        while (index < span.Length && Digit(span[index]) < 10)
        {
            // A fourth integer digit is rejected, so values lie within -999.99 to 999.99, which is
            // ±99999 hundredths.
            if (index - start == 3) throw Invalid();
            whole = whole * 10 + (int)Digit(span[index++]);
        }
        // Needs at least one integer digit, then '.', then two more bytes to read as digits.
        if (index == start || index + 2 >= span.Length || span[index] != '.') throw Invalid();
        uint tenths = Digit(span[index + 1]), hundredthsDigit = Digit(span[index + 2]);
        if (tenths >= 10 || hundredthsDigit >= 10) throw Invalid();
        hundredths = whole * 100 + (int)tenths * 10 + (int)hundredthsDigit;
        // For example, "-0.50" yields -50.
        if (start != 0) hundredths = -hundredths;
        index += 3;
        // The final line may end the data without a newline. Any other line must end in LF,
        // optionally preceded by one CR.
        if (index < span.Length)
        {
            if (span[index] == '\r') index++;
            if (index >= span.Length || span[index] != '\n') throw Invalid();
            index++;
        }
        remaining = span[index..];
        return true;
    }
    /// <summary>
    /// Bytes below '0' wrap around to large unsigned values, so one "&lt; 10" test rejects every
    /// non-digit.
    /// </summary>
    private static uint Digit(byte value) => (uint)(value - '0');
    private static FormatException Invalid() => new("Expected a signed Celsius reading with two fractional digits.");
}

public static class Counter
{
    public static int Scalar(ReadOnlySpan<int> values, int threshold) { int n = 0; foreach (int v in values) n += v > threshold ? 1 : 0; return n; }
    public static int Simd128(ReadOnlySpan<int> values, int threshold)
    {
        var cut = Vector128.Create(threshold); var hit = Vector128<int>.Zero; ref int first = ref MemoryMarshal.GetReference(values);
        int i = 0;
        // GreaterThan sets true lanes to -1, so subtracting adds 1 per hit. With 10 values and 4
        // lanes, two passes cover 8 values and Scalar counts the last 2.
        for (; i <= values.Length - Vector128<int>.Count; i += Vector128<int>.Count) hit -= Vector128.GreaterThan(Vector128.LoadUnsafe(ref first, (nuint)i), cut);
        return Vector128.Sum(hit) + Scalar(values[i..], threshold);
    }
    public static int Simd256(ReadOnlySpan<int> values, int threshold)
    {
        var cut = Vector256.Create(threshold); var hit = Vector256<int>.Zero; ref int first = ref MemoryMarshal.GetReference(values);
        int i = 0;
        for (; i <= values.Length - Vector256<int>.Count; i += Vector256<int>.Count) hit -= Vector256.GreaterThan(Vector256.LoadUnsafe(ref first, (nuint)i), cut);
        return Vector256.Sum(hit) + Scalar(values[i..], threshold);
    }
    public static int Avx512(ReadOnlySpan<int> values, int threshold)
    {
        if (!Avx512F.IsSupported) throw new PlatformNotSupportedException("This variant requires AVX-512F.");
        var cut = Vector512.Create(threshold); var hit = Vector512<int>.Zero; ref int first = ref MemoryMarshal.GetReference(values);
        int i = 0;
        for (; i <= values.Length - Vector512<int>.Count; i += Vector512<int>.Count)
        {
            var mask = Avx512F.CompareGreaterThan(Vector512.LoadUnsafe(ref first, (nuint)i), cut);
            // Each true lane of the mask has all bits set, so this subtraction adds one hit per
            // lane, as in the other vector loops.
            hit = Avx512F.Subtract(hit, mask);
        }
        return Vector512.Sum(hit) + Scalar(values[i..], threshold);
    }
}
