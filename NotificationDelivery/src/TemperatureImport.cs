/*
 * Counts the temperature readings in a single-column "celsius" CSV that lie strictly above 85.00.
 * It does the work in integer hundredths, so no floating-point parsing is involved. Run checks the
 * header. It then either counts while reading (Fused), or parses every row into an array. The
 * array goes to Counter's scalar loop or to its widest vector variant the hardware supports.
 * CsvReader is a forward-only cursor over the bytes that follow the header.
 */
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

/// <summary>Counts values strictly above the given threshold.</summary>
public static class Counter
{
    public static int Scalar(ReadOnlySpan<int> values, int threshold)
    {
        int hot = 0;
        foreach (int value in values) hot += value > threshold ? 1 : 0;
        return hot;
    }

    /// <summary>
    /// Vector GreaterThan sets a lane to -1 where true, so subtracting it adds 1 to that lane's
    /// count. With 10 values and 4 lanes, the loop covers indexes 0 to 7, and Scalar counts the
    /// last 2.
    /// </summary>
    public static int Simd128(ReadOnlySpan<int> values, int threshold)
    {
        Vector128<int> limit = Vector128.Create(threshold);
        Vector128<int> hot = Vector128<int>.Zero;
        ref int first = ref MemoryMarshal.GetReference(values);
        int i = 0;
        // The bound keeps i plus the lane count within Length, which keeps LoadUnsafe in range; an
        // empty span skips the loop.
        for (; i <= values.Length - Vector128<int>.Count; i += Vector128<int>.Count)
        {
            Vector128<int> bits = Vector128.GreaterThan(Vector128.LoadUnsafe(ref first, (nuint)i), limit);
            hot = Vector128.Subtract(hot, bits);
        }
        return Vector128.Sum(hot) + Scalar(values[i..], threshold);
    }

    public static int Simd256(ReadOnlySpan<int> values, int threshold)
    {
        Vector256<int> limit = Vector256.Create(threshold);
        Vector256<int> hot = Vector256<int>.Zero;
        ref int first = ref MemoryMarshal.GetReference(values);
        int i = 0;
        for (; i <= values.Length - Vector256<int>.Count; i += Vector256<int>.Count)
        {
            Vector256<int> bits = Vector256.GreaterThan(Vector256.LoadUnsafe(ref first, (nuint)i), limit);
            hot = Vector256.Subtract(hot, bits);
        }
        return Vector256.Sum(hot) + Scalar(values[i..], threshold);
    }

    /// <summary>
    /// Checked here because Avx512F intrinsics would otherwise throw on hardware without them.
    /// </summary>
    public static int Avx512(ReadOnlySpan<int> values, int threshold)
    {
        if (!Avx512F.IsSupported) throw new PlatformNotSupportedException("This variant requires AVX-512F.");
        Vector512<int> limit = Vector512.Create(threshold);
        Vector512<int> hot = Vector512<int>.Zero;
        ref int first = ref MemoryMarshal.GetReference(values);
        int i = 0;
        for (; i <= values.Length - Vector512<int>.Count; i += Vector512<int>.Count)
        {
            Vector512<int> bits = Avx512F.CompareGreaterThan(Vector512.LoadUnsafe(ref first, (nuint)i), limit);
            hot = Avx512F.Subtract(hot, bits);
        }
        return Vector512.Sum(hot) + Scalar(values[i..], threshold);
    }
}

/// <summary>
/// Scalar and Widest parse everything into an array first; Fused counts during parsing and
/// allocates no array.
/// </summary>
internal enum Method { Scalar, Widest, Fused }

internal static class TemperatureImport
{
    /// <summary>
    /// Hundredths of a degree, so the cutoff is 85.00.
    /// </summary>
    private const int Threshold = 8500;

    /// <summary>
    /// 0 means no vector acceleration, which makes Widest fall back to Scalar.
    /// </summary>
    public static int Width =>
        Avx512F.IsSupported ? 512 : Vector256.IsHardwareAccelerated ? 256 : Vector128.IsHardwareAccelerated ? 128 : 0;

    public static int Run(string path, Method method)
    {
        ReadOnlySpan<byte> bytes = File.ReadAllBytes(path);
        int headerEnd = bytes.IndexOf((byte)'\n');
        // Accepts the header with either an LF or a CRLF line ending; any other first line is
        // rejected.
        if (headerEnd < 0 || (!bytes[..headerEnd].SequenceEqual("celsius"u8)
            && !bytes[..headerEnd].SequenceEqual("celsius\r"u8)))
        {
            throw new FormatException("Expected one celsius column and a newline after the header.");
        }
        ReadOnlySpan<byte> payload = bytes[(headerEnd + 1)..];
        CsvReader reader = new(payload);

        if (method == Method.Fused)
        {
            int hot = 0;
            while (reader.TryRead(out int hundredths)) if (hundredths > Threshold) hot++;
            return hot;
        }

        // Counts lines, plus one if the last line has no trailing newline; for example,
        // "12.34\n-5.00" gives 1 + 1 = 2, and an empty payload gives 0.
        int estimatedRows = payload.Count((byte)'\n') + (!payload.IsEmpty && payload[^1] != '\n' ? 1 : 0);
        int[] readings = new int[estimatedRows];
        for (int i = 0; i < estimatedRows; i++)
        {
            // A blank line, including one before the final newline, makes TryRead throw rather
            // than produce a zero.
            if (!reader.TryRead(out readings[i])) throw new FormatException("Missing temperature.");
        }

        return method switch
        {
            Method.Scalar => Counter.Scalar(readings, Threshold),
            _ => Width switch
            {
                512 => Counter.Avx512(readings, Threshold),
                256 => Counter.Simd256(readings, Threshold),
                128 => Counter.Simd128(readings, Threshold),
                _ => Counter.Scalar(readings, Threshold),
            },
        };
    }
}

/// <summary>
/// Advances its span past each parsed reading; being a ref struct, it cannot outlive the bytes it
/// reads.
/// </summary>
internal ref struct CsvReader
{
    private ReadOnlySpan<byte> remaining;

    public CsvReader(ReadOnlySpan<byte> remaining)
    {
        this.remaining = remaining;
    }

    /// <summary>
    /// Accepts an optional '-', one to three integer digits, '.', and exactly two digits, then the
    /// end of input, "\n" or "\r\n". For example, "-12.05\r\n" gives whole 12, tenths 0, units 5,
    /// so 1205, then -1205. It returns false only when no bytes remain.
    /// </summary>
    public bool TryRead(out int hundredths)
    {
        hundredths = 0;
        if (remaining.IsEmpty) return false;
        ReadOnlySpan<byte> b = remaining;
        int p = b[0] == '-' ? 1 : 0;
        int start = p;
        int whole = 0;
        while (p < b.Length && Digit(b[p]) < 10)
        {
            // A fourth integer digit is rejected, so magnitudes stop at 999.99.
            if (p - start == 3) throw Invalid();
            whole = whole * 10 + (int)Digit(b[p++]);
        }
        // The length test comes before b[p] is read, and it ensures two bytes follow the dot;
        // "-.50" fails because no digit precedes the dot.
        if (p == start || p + 2 >= b.Length || b[p] != '.') throw Invalid();
        uint tenths = Digit(b[p + 1]), units = Digit(b[p + 2]);
        if (tenths >= 10 || units >= 10) throw Invalid();
        hundredths = whole * 100 + (int)(tenths * 10 + units);
        if (start != 0) hundredths = -hundredths;
        p += 3;
        // Extra characters after the two decimals, as in "12.345", fail because they are not a
        // line ending.
        if (p < b.Length)
        {
            if (b[p] == '\r') p++;
            if (p >= b.Length || b[p] != '\n') throw Invalid();
            p++;
        }
        remaining = b[p..];
        return true;
    }

    /// <summary>
    /// Unsigned wraparound maps every non-digit byte to 10 or more; for example '/' becomes
    /// 4294967295. One comparison with 10 therefore tests whether a byte is a digit.
    /// </summary>
    private static uint Digit(byte value) => unchecked((uint)(value - '0'));
    private static FormatException Invalid() => new("Expected a signed Celsius reading with two fractional digits.");
}
