public class ImportTests
{
    // 85.00 itself is not hot; CRLF, negatives, three whole digits and a last line with no newline are valid.
    private static readonly string A = Run.Csv("a", "celsius\n85.00\n85.01\n-3.20\n100.00");
    private static readonly string B = Run.Csv("b", "celsius\r\n90.00\r\n-85.01\r\n");

    [Fact]
    public void ArrivalImportCountsEachFile() =>
        Assert.Equal((0, "a\t2\nb\t1\n"), Run.Program("ArrivalImport", "", A, B));

    [Fact]
    public void ArrivalImportResidentReadsPathsFromStdin() =>
        Assert.Equal((0, "READY\na\t2\nb\t1\n"), Run.Program("ArrivalImport", A + "\n" + B + "\n", "--resident"));

    [Fact]
    public void ArrivalImportFailures()
    {
        Assert.Equal(2, Run.Program("ArrivalImport", "").Exit);
        Assert.Equal(1, Run.Program("ArrivalImport", "", A, Run.Csv("malformed", "celsius\n85.1\n")).Exit);
    }

    [Fact]
    public void FileImportMethodsAgree()
    {
        // Enough readings to fill whole vectors and leave a tail for the widest method.
        string path = Run.Csv("many", "celsius\n" + string.Concat(Enumerable.Range(0, 37).Select(i => $"{(8480 + i) / 100}.{(8480 + i) % 100:D2}\n")));
        foreach (string method in new[] { "scalar", "widest", "fused" })
            Assert.Equal((0, "16\n"), Run.Program("FileImport", "", "--import", method, path));
        Assert.Equal(1, Run.Program("FileImport", "", "--import", "vector", path).Exit);
    }
}
