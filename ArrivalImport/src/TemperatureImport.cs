/*
 * Parses a one-column CSV of Celsius readings into hundredths of a degree and counts the readings
 * above 8500. Run checks the header first. It then either counts while parsing, or parses every
 * line into an array and passes that array to a scalar or vector counter picked by hardware width.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

internal static class TemperatureImport {
private const int Threshold = 8500;

/// <summary>
/// The widest accelerated vector size in bits, or 0, which Run maps to the scalar counter.
/// </summary>
public static int Width => Avx512F.IsSupported ? 512 : Vector256.IsHardwareAccelerated ? 256 : Vector128.IsHardwareAccelerated ? 128 : 0;

public static int Run(string path, Method method) {
ReadOnlySpan<byte> source = File.ReadAllBytes(path);
int header = source.IndexOf((byte) '\n');
// The header must be exactly celsius, optionally followed by CR, and a file with no newline at all
// is rejected.
if (header < 0 || !(source[..header].SequenceEqual("celsius"u8) || source[..header].SequenceEqual("celsius\r"u8))) throw new FormatException("Expected one celsius column and a newline after the header.");
ReadOnlySpan<byte> remaining = source[(header + 1)..];
CsvReader reader = new(remaining);
if (method == Method.Fused) {
int hot = 0;
while (reader.TryRead(out int value)) if (value > Threshold) hot++;
return hot;
}
// The array gets one slot per newline plus one for a final unterminated line, so "1.00\n2.00"
// sizes it to 2. A blank line makes TryRead throw.
int count = remaining.Count((byte) '\n');
if (!remaining.IsEmpty && remaining[^1] != '\n') count++;
int[] temperatures = new int[count];
for (int i = 0; i < count; i++) if (!reader.TryRead(out temperatures[i])) throw new FormatException("Missing temperature.");
return method == Method.Scalar ? Counter.Scalar(temperatures, Threshold)
: Width == 256 ? Counter.Simd256(temperatures, Threshold)
: Width == 128 ? Counter.Simd128(temperatures, Threshold)
: Width == 512 ? Counter.Avx512(temperatures, Threshold)
: Counter.Scalar(temperatures, Threshold);
}
}

internal ref struct CsvReader(ReadOnlySpan<byte> remaining) {
private ReadOnlySpan<byte> remaining = remaining;
public bool TryRead(out int hundredths) {
hundredths = 0;
if (remaining.IsEmpty) return false;
ReadOnlySpan<byte> source = remaining;
// An optional minus and at most three integer digits are allowed, because a fourth digit throws.
int offset = source[0] == '-' ? 1 : 0, start = offset, whole = 0;
while (offset < source.Length && Digit(source[offset]) < 10) {
if (offset - start == 3) throw Invalid();
whole = whole * 10 + (int) Digit(source[offset++]);
}
// A period and two fractional digits must follow. For example, "-12.34" gives whole 12, then 1234,
// then -1234.
if (offset == start || offset + 2 >= source.Length || source[offset] != '.') throw Invalid();
uint tenths = Digit(source[offset + 1]), units = Digit(source[offset + 2]);
if (tenths >= 10 || units >= 10) throw Invalid();
hundredths = whole * 100 + (int) tenths * 10 + (int) units;
if (start != 0) hundredths = -hundredths;
offset += 3;
// After a reading, only an optional CR followed by LF may come next, unless the input ends there.
if (offset < source.Length) {
if (source[offset] == '\r') offset++;
if (offset >= source.Length || source[offset] != '\n') throw Invalid();
offset++;
}
remaining = source[offset..];
return true;
}

private static uint Digit(byte value) => (uint) (value - '0');
private static FormatException Invalid() => new("Expected a signed Celsius reading with two fractional digits.");
}

public static class Counter {
public static int Scalar(ReadOnlySpan<int> values, int threshold) {
	int count = 0;
	foreach (int v in values) count += v > threshold ? 1 : 0;
	return count;
}

public static int Simd128(ReadOnlySpan<int> values, int threshold) {
var limit = Vector128.Create(threshold);
var total = Vector128<int>.Zero;
ref int first = ref MemoryMarshal.GetReference(values);
int index = 0;
for (; index <= values.Length - Vector128<int>.Count; index += Vector128<int>.Count) {
var vector = Vector128.LoadUnsafe(ref first, (uint) index);
// GreaterThan sets each matching lane to -1, so subtracting adds one per lane. Scalar then counts
// the tail that is shorter than one vector.
total -= Vector128.GreaterThan(vector, limit);
}
return Vector128.Sum(total) + Scalar(values[index..], threshold);
}

public static int Simd256(ReadOnlySpan<int> values, int threshold) {
var limit = Vector256.Create(threshold);
var total = Vector256<int>.Zero;
ref int first = ref MemoryMarshal.GetReference(values);
int index = 0;
for (; index <= values.Length - Vector256<int>.Count; index += Vector256<int>.Count) {
var vector = Vector256.LoadUnsafe(ref first, (uint) index);
total -= Vector256.GreaterThan(vector, limit);
}
return Vector256.Sum(total) + Scalar(values[index..], threshold);
}

public static int Avx512(ReadOnlySpan<int> values, int threshold) {
if (!Avx512F.IsSupported) throw new PlatformNotSupportedException("This variant requires AVX-512F.");
Vector512<int> limit = Vector512.Create(threshold), total = Vector512<int>.Zero;
ref int first = ref MemoryMarshal.GetReference(values);
int index = 0;
for (; index <= values.Length - Vector512<int>.Count; index += Vector512<int>.Count)
total = Avx512F.Subtract(total, Avx512F.CompareGreaterThan(Vector512.LoadUnsafe(ref first, (uint) index), limit));
return Vector512.Sum(total) + Scalar(values[index..], threshold);
}
}

/// <summary>
/// Fused counts while parsing without an array. Widest picks a vector counter.
/// </summary>
internal enum Method { Scalar, Widest, Fused }
