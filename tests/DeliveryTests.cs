/*
 * Each test starts its own receiver on a free loopback port, feeds NotificationDelivery or
 * TransportDelivery lines of a flag, a tab and a CSV path on stdin, and checks the
 * acknowledgements they print. The receiver drops the connection without a reply on the first
 * attempt for a flagged event, and the tests expect the file marked 1 to be the one whose
 * acknowledgement is lost. Receivers started with --keyed answer a repeated id as a replay of its
 * first row instead of storing it again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

public class DeliveryTests
{
    // File eN holds N hot readings; its id is eN.
    private static readonly string[] Files = [.. Enumerable.Range(0, 7).Select(n => Run.Csv($"e{n}", "celsius\n" + string.Concat(Enumerable.Repeat("90.00\n", n)) + "85.00\n"))];

    /// <summary>The receiver stand-in, on a free loopback port, until disposed.</summary>
    private sealed class Receiver : IDisposable
    {
        public readonly string Url;
        private readonly Process process;

        public Receiver(params string[] options)
        {
            // Binding port 0 lets the system pick a free port, which is released again so the
            // receiver can bind it.
            TcpListener free = new(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            process = Run.Start("stubs/Receiver", [Url, .. options]);
            // Both pipes are drained and discarded so the child never stalls on a full buffer.
            process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            using HttpClient client = new();
            // Polls /clock every 100 ms; after 30 seconds the filter no longer matches and the
            // AggregateException from Result leaves the constructor.
            for (Stopwatch waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
                try
                {
                    client.GetAsync(Url + "/clock").Result.EnsureSuccessStatusCode();
                    return;
                }
                catch (AggregateException) when (waited.Elapsed < TimeSpan.FromSeconds(30)) { }
        }

        /// <summary>
        /// Killing the receiver drops its rows, so each test starts from an empty store.
        /// </summary>
        public void Dispose() => process.Kill();
    }

    /// <summary>
    /// The last two fields follow the receiver's row_id and replay: retry stores e2 again as row 3
    /// with replay 0, while keyed returns e2's first row, 2, with replay 1.
    /// </summary>
    [Theory]
    [InlineData("once", "", "e2\t2\tunknown\t1\t-\t-")]
    [InlineData("retry", "", "e2\t2\tack\t2\t3\t0")]
    [InlineData("keyed", "--keyed", "e2\t2\tack\t2\t2\t1")]
    public void NotificationDeliveryAcknowledgesEachFile(string mode, string keyed, string target)
    {
        using Receiver receiver = keyed == "" ? new() : new(keyed);
        Assert.Equal((0, $"READY\ne1\t1\tack\t1\t1\t0\n{target}\n"), Run.Program("NotificationDelivery", $"0\t{Files[1]}\n1\t{Files[2]}\n", receiver.Url, mode));
        // A line with no flag field is expected to end the run with exit 1.
        Assert.Equal(1, Run.Program("NotificationDelivery", Files[1] + "\n", receiver.Url, mode).Exit);
    }

    /// <summary>
    /// Prefixes a CLOCK line, expects READY and then a whole number, and returns the JSON document
    /// printed on the third line.
    /// </summary>
    private static JsonElement Transport(Receiver receiver, string mode, string lines)
    {
        (int exit, string output) = Run.Program("TransportDelivery", "CLOCK\n" + lines, receiver.Url, mode);
        Assert.Equal(0, exit);
        string[] printed = output.TrimEnd('\n').Split('\n');
        Assert.Equal("READY", printed[0]);
        Assert.True(long.TryParse(printed[1], out _));
        return JsonDocument.Parse(printed[2]).RootElement;
    }

    [Fact]
    public void TransportDeliveryRetriesTheBatchOfALostAcknowledgement()
    {
        using Receiver receiver = new();
        // Six files, e1 to e6, with only e3 flagged.
        JsonElement result = Transport(receiver, "batch4", string.Concat(Enumerable.Range(1, 6).Select(n => $"{(n == 3 ? 1 : 0)}\t{Files[n]}\n")));
        JsonElement[] rows = [.. result.GetProperty("rows").EnumerateArray()], requests = [.. result.GetProperty("requests").EnumerateArray()];
        Assert.Equal(["e1", "e2", "e3", "e4", "e5", "e6"], rows.Select(row => row.GetProperty("id").GetString()).Order());
        // Because file eN holds N hot readings, each row must carry its own file's count.
        Assert.All(rows, row => Assert.Equal(row.GetProperty("id").GetString(), "e" + row.GetProperty("hot").GetInt32()));
        Assert.All(requests, request => Assert.InRange(request.GetProperty("ids").GetArrayLength(), 1, 4));
        JsonElement target = rows.Single(row => row.GetProperty("id").GetString() == "e3");
        // Every event in a request holding e3 has its first attempt aborted, so e3 needs a second
        // request.
        Assert.Equal(2, target.GetProperty("attempts").GetInt32());
        string[] ids = [.. target.GetProperty("request_ids").EnumerateArray().Select(id => id.GetString()!)];
        Assert.Equal(2, ids.Length);
        // Each of e3's request ids must match a request whose outcome is, in turn, transport_error
        // and then ack.
        Assert.Equal(["transport_error", "ack"], ids.Select(id => requests.Single(request => request.GetProperty("request_id").GetString() == id).GetProperty("outcome").GetString()));
    }

    [Fact]
    public void TransportDeliverySendsEachRowAlone()
    {
        using Receiver receiver = new();
        JsonElement result = Transport(receiver, "keep1", $"0\t{Files[1]}\n0\t{Files[2]}\n0\t{Files[3]}\n");
        Assert.All(result.GetProperty("rows").EnumerateArray(), row => Assert.Equal(1, row.GetProperty("attempts").GetInt32()));
        // Sorting by first id makes the check independent of the order the requests are printed.
        Assert.Equal([["e1"], ["e2"], ["e3"]], result.GetProperty("requests").EnumerateArray()
            .Select(request => request.GetProperty("ids").EnumerateArray().Select(id => id.GetString()).ToArray()).OrderBy(ids => ids[0]));
        Assert.All(result.GetProperty("requests").EnumerateArray(), request => Assert.Equal("ack", request.GetProperty("outcome").GetString()));
        // Sending the same file twice in one run to an unkeyed receiver is expected to exit 1.
        Assert.Equal(1, Run.Program("TransportDelivery", $"CLOCK\n0\t{Files[1]}\n0\t{Files[1]}\n", receiver.Url, "keep1").Exit);
    }
}
