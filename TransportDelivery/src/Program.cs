/*
 * Reads flagged CSV paths from stdin, turns each into an event through TemperatureImport, and
 * posts the events in batches to an HTTP server's /notifications endpoint, timing every step in
 * nanoseconds. A long-running reader thread feeds an unbounded single-reader channel. Schedule
 * drains that channel, groups items with TakeBatch and keeps at most `slots` PostBatch tasks in
 * flight. Each PostBatch makes up to two sends and checks the acknowledgement row by row, and Main
 * prints all rows and attempts as one snake_case JSON object.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

internal static class Program {
    /// <summary>
    /// Snake-case naming shapes both the request body (Event becomes id, hot, fault_target) and the
    /// final report (for example admitted_ns, ack_row_id).
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static async Task<int> Main(string[] args) {
        // UTF8Encoding(false) writes no byte-order mark, so the first output line is exactly
        // READY.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);

        // Initial stdin, warm-up, and HTTP setup remain outside every latency measurement.
        if (args.Length != 2 || !Uri.TryCreate(args[0], UriKind.Absolute, out var server) ||
            server.Scheme != Uri.UriSchemeHttp || args[1] is not ("fresh1" or "keep1" or "keep4" or "keep8" or "batch4" or "batch4x4")) {
            Console.Error.WriteLine("Usage: TransportDelivery http://127.0.0.1:PORT fresh1|keep1|keep4|keep8|batch4|batch4x4");
            return 2;
        }

        string mode = args[1];
        // Mode sets concurrency and batch size: keep4 and batch4x4 allow 4 concurrent posts, keep8
        // allows 8, and the rest allow 1. Only batch4 and batch4x4 group up to 4 events, so
        // batch4x4 means 4 connections carrying 4 events each.
        int slots = mode switch {
            "keep4" or "batch4x4" => 4,
            "keep8" => 8,
            _ => 1
        };
        int limit = mode is "batch4" or "batch4x4" ? 4 : 1;
        using var handler = new SocketsHttpHandler {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = slots
        };
        using var http = new HttpClient(handler) { BaseAddress = server, Timeout = TimeSpan.FromSeconds(6) };
        // In fresh1 every request carries Connection: close, so each post opens a new connection.
        http.DefaultRequestHeaders.ConnectionClose = mode == "fresh1";

        try {
            using var warmup = new HttpRequestMessage(HttpMethod.Get, "/clock");
            // The warm-up connection is closed after its response, so no measured request reuses
            // it.
            warmup.Headers.ConnectionClose = true;
            using var response = await http.SendAsync(warmup);
            response.EnsureSuccessStatusCode();
            // The handshake prints READY, requires the line CLOCK, then answers with this
            // process's Now() so the caller can compare clocks on the same host.
            Console.WriteLine("READY");
            if (Console.ReadLine() != "CLOCK") throw new InvalidDataException("Expected a same-host clock probe.");
            Console.WriteLine(Now());

            var input = Channel.CreateUnbounded<Item>(new UnboundedChannelOptions {
                SingleWriter = true,
                SingleReader = true
            });
            // LongRunning gives ReadFiles its own thread, because it blocks on Console.ReadLine
            // and runs the import synchronously.
            var reader = Task.Factory.StartNew(
                () => ReadFiles(input.Writer),
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            var records = await Schedule(input.Reader, http, slots, limit);
            // If ReadFiles failed, it completed the channel with that error, which makes
            // Schedule's reads throw into the catch below.
            await reader;

            Console.WriteLine(JsonSerializer.Serialize(new {
                rows = records.SelectMany(x => x.Rows),
                requests = records.SelectMany(x => x.Requests)
            }, Json));
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine("Transport sender failed (" + exception.GetType().Name + ").");
            return 1;
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to nanoseconds. Int128 keeps ticks × 1e9 from overflowing: at a
    /// frequency of 10,000,000, a timestamp of 5e12 gives 5e21, above the long limit of about
    /// 9.2e18, and the result is 5e14 ns.
    /// </summary>
    private static long Now() => (long)(
        (Int128)Stopwatch.GetTimestamp() * 1_000_000_000 / Stopwatch.Frequency);

    private static void ReadFiles(ChannelWriter<Item> output) {
        try {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            while (Console.ReadLine() is { } line) {
                // The admission time is taken before validation and import, so import time counts
                // toward each row's latency.
                long admitted = Now();
                // The expected form is a '0' or '1' flag, a tab, then a path of at least one
                // character. For example, "1\tdata/e7.csv" yields flag true, path data/e7.csv and
                // ID e7.
                if (line.Length < 3 || line[1] != '\t' || line[0] is not ('0' or '1')) {
                    throw new InvalidDataException("Expected a flag and a tab-separated CSV path.");
                }
                var path = line[2..];
                var id = Path.GetFileNameWithoutExtension(path);
                // IDs are compared ordinally across the whole input; an empty or repeated ID stops
                // reading with an error.
                if (id.Length == 0 || !ids.Add(id)) {
                    throw new InvalidDataException("Expected a unique nonempty event ID.");
                }
                int hot = TemperatureImport.Run(path, Method.Scalar);
                // TryWrite on an unbounded channel fails only after the channel is completed.
                if (!output.TryWrite(new Item(new Event(id, hot, line[0] == '1'), admitted))) {
                    throw new InvalidOperationException("Input queue closed early.");
                }
            }
            output.Complete();
        } catch (Exception error) {
            // Completing with the error passes the failure on to the reader side.
            output.Complete(error);
        }
    }

    private static async Task<List<BatchResult>> Schedule(
        ChannelReader<Item> input, HttpClient http, int slots, int limit) {
        var active = new List<Task<BatchResult>>();
        var completed = new List<BatchResult>();
        int sequence = 0;
        try {
            while (await input.WaitToReadAsync()) {
                // When every slot is busy, the loop waits for any one batch to finish before
                // building the next. Awaiting the finished task rethrows its failure.
                if (active.Count == slots) {
                    var done = await Task.WhenAny(active);
                    completed.Add(await done);
                    active.Remove(done);
                }
                // Schedule is the channel's only reader and WaitToReadAsync just returned true, so
                // TakeBatch's first ReadAsync finds an item.
                var batch = await TakeBatch(input, limit);
                active.Add(PostBatch(http, ++sequence, batch));
            }
            completed.AddRange(await Task.WhenAll(active));
            return completed;
        } finally {
            // Whether Schedule succeeds or fails, it leaves only after every started post has
            // finished.
            await Task.WhenAll(active);
        }
    }

    private static async Task<List<Item>> TakeBatch(ChannelReader<Item> input, int limit) {
        var first = await input.ReadAsync();
        var items = new List<Item>(limit) { first };
        // A batch waits at most 10 ms past its first item's admission. If the second item arrives
        // at +4 ms it joins the batch; if nothing more arrives by +10 ms, the batch goes out as it
        // is. With limit 1 the loop never runs.
        long deadline = first.AdmittedNs + 10_000_000;
        while (items.Count < limit) {
            if (input.TryRead(out var next)) {
                items.Add(next);
            } else {
                long remainingNs = deadline - Now();
                if (remainingNs <= 0 || input.Completion.IsCompleted) break;
                // Remaining time is rounded up to whole milliseconds, so 2.3 ms left becomes a 3
                // ms timer.
                using var timer = new CancellationTokenSource(TimeSpan.FromMilliseconds(Math.Ceiling(remainingNs / 1.0e6)));
                try {
                    if (!await input.WaitToReadAsync(timer.Token)) break;
                } catch (OperationCanceledException) when (timer.IsCancellationRequested) {
                    break;
                }
            }
        }
        return items;
    }

    private static async Task<BatchResult> PostBatch(HttpClient http, int sequence, List<Item> batch) {
        var events = batch.Select(x => x.Data).ToArray();
        var ids = events.Select(x => x.Id).ToArray();
        // The body is serialized once, so both attempts send identical bytes.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { events }, Json);
        var requests = new List<HttpAttempt>();
        for (int attempt = 1; attempt <= 2; attempt++) {
            // For example, sequence 7 on attempt 2 gives batch-007-a2.
            string requestId = $"batch-{sequence:D3}-a{attempt}";
            using var message = new HttpRequestMessage(HttpMethod.Post, "/notifications") {
                Version = HttpVersion.Version11,
                VersionPolicy = HttpVersionPolicy.RequestVersionExact,
                Content = new ByteArrayContent(bytes)
            };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            message.Headers.Add("X-Request-Id", requestId);
            message.Headers.Add("X-Attempt", attempt.ToString(CultureInfo.InvariantCulture));

            long dispatch = Now();
            HttpResponseMessage response;
            try {
                response = await http.SendAsync(message);
            } catch (Exception error) when (error is HttpRequestException or TaskCanceledException) {
                long failed = Now();
                requests.Add(new HttpAttempt(requestId, attempt, ids, dispatch, failed, "transport_error"));
                if (attempt == 2) {
                    throw new IOException("No checked acknowledgement after two transport attempts.", error);
                }
                // The resend waits 12 ms counted from the failure. The loop rechecks the clock, so
                // the resend never goes out before that point.
                long next = failed + 12_000_000;
                while (Now() < next) await Task.Delay(Math.Max(1, (int)Math.Ceiling((next - Now()) / 1.0e6)));
                continue;
            }

            using (response) {
                response.EnsureSuccessStatusCode();
                using var ackDocument = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
                var ack = ackDocument.RootElement;
                // The acknowledgement must echo this attempt's request ID, not the earlier one.
                if (ack.GetProperty("request_id").GetString() != requestId) {
                    throw new InvalidDataException("Wrong request acknowledgement.");
                }
                var receipts = new Dictionary<string, (long RowId, bool Replay)>(StringComparer.Ordinal);
                var rowIds = new HashSet<long>();
                var expected = events.ToDictionary(e => e.Id);
                foreach (var row in ack.GetProperty("rows").EnumerateArray()) {
                    string id = row.GetProperty("id").GetString() ?? "";
                    long rowId = row.GetProperty("row_id").GetInt64();
                    // Each row must name an event in this batch, carry the same hot value and have
                    // a positive row_id that is unique within the acknowledgement. No ID may
                    // appear twice.
                    if (!expected.TryGetValue(id, out var before) || row.GetProperty("hot").GetInt32() != before.Hot ||
                        rowId < 1 || !rowIds.Add(rowId) ||
                        !receipts.TryAdd(id, (rowId, row.GetProperty("replay").GetBoolean()))) {
                        throw new InvalidDataException("Invalid event acknowledgement.");
                    }
                }
                // Batch IDs are unique, so matching the count means every event was acknowledged
                // exactly once.
                if (receipts.Count != events.Length) throw new InvalidDataException("Missing event acknowledgement.");

                long ackAt = Now();
                requests.Add(new HttpAttempt(requestId, attempt, ids, dispatch, ackAt, "ack"));
                string[] requestIds = requests.Select(x => x.RequestId).ToArray();
                // DispatchNs comes from the first attempt, so a row's latency includes any failed
                // attempt and the backoff. RequestIds lists every attempt's ID.
                return new BatchResult(batch.Select(x => new Row(x.Data.Id, x.Data.Hot,
                    x.AdmittedNs, requests[0].DispatchNs, ackAt, attempt,
                    receipts[x.Data.Id].RowId, receipts[x.Data.Id].Replay, requestIds)).ToList(),
                    requests);
            }
        }
        // Every path through the loop returns or throws before reaching this line.
        throw new InvalidOperationException();
    }

    private sealed record Event(string Id, int Hot, bool FaultTarget);
    private sealed record Item(Event Data, long AdmittedNs);
    /// <summary>
    /// All the *Ns fields are Now() readings in nanoseconds.
    /// </summary>
    private sealed record Row(string Id, int Hot, long AdmittedNs, long DispatchNs, long AckNs,
        int Attempts, long AckRowId, bool AckReplay, string[] RequestIds);
    private sealed record HttpAttempt(string RequestId, int Attempt, string[] Ids, long DispatchNs,
        long ResultNs, string Outcome);
    private sealed record BatchResult(List<Row> Rows, List<HttpAttempt> Requests);
}
