/*
 * Runs a line-driven sender that takes "flag<TAB>path" lines from standard input, counts the hot
 * readings in each CSV file, and posts one notification per file to an HTTP receiver. A GET to
 * /clock must succeed before READY is printed and input is read. For each input line it prints one
 * tab-separated result line. Any mode other than "once" allows a second attempt. Listed exception
 * types end the process with exit code 1; usage errors give 2.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // UTF8Encoding(false) emits no byte order mark, so the first output line is exactly READY.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        if (args.Length != 2
            || !Uri.TryCreate(args[0], UriKind.Absolute, out Uri? baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttp
            || args[1] is not ("once" or "retry" or "keyed"))
        {
            Console.Error.WriteLine("Usage: NotificationDelivery http://127.0.0.1:PORT once|retry|keyed");
            return 2;
        }

        using SocketsHttpHandler handler = new() { UseProxy = false, AllowAutoRedirect = false, UseCookies = false };
        using HttpClient client = new(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(6) };
        // Sends "Connection: close" on every request, so each request opens its own connection.
        client.DefaultRequestHeaders.ConnectionClose = true;
        try
        {
            using HttpResponseMessage probe = await client.GetAsync("/clock");
            probe.EnsureSuccessStatusCode();

            // The flush makes READY visible at once to a process reading this output through a
            // pipe.
            Console.WriteLine("READY");
            Console.Out.Flush();
            while (Console.ReadLine() is { } line)
            {
                int separator = line.IndexOf('\t');
                // The tab must be at index 1, so the flag is exactly one character, "0" or "1";
                // for example "1\tdata/a.csv" gives target true and id "a".
                if (separator != 1 || (line[0] != '0' && line[0] != '1'))
                {
                    throw new FormatException("Expected a target flag and a tab-separated input path.");
                }

                string path = line[(separator + 1)..];
                string id = Path.GetFileNameWithoutExtension(path);
                int hot = TemperatureImport.Run(path, Method.Scalar);
                Console.WriteLine(await DeliverAsync(client, id, hot, line[0] == '1', args[1] != "once"));
                Console.Out.Flush();
            }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or FormatException or JsonException or HttpRequestException
            or OperationCanceledException or InvalidOperationException or InvalidDataException or KeyNotFoundException)
        {
            Console.Error.WriteLine("Notification sender failed (" + ex.GetType().Name + ").");
            return 1;
        }
    }

    /// <summary>
    /// Returns "id, hot, status, attempt, row id, replay" joined by tabs. Only transport failures
    /// and timeouts are retried, after a 12 ms pause. A failure on the last permitted attempt
    /// yields "unknown" with dashes for row id and replay.
    /// </summary>
    internal static async Task<string> DeliverAsync(HttpClient client, string id, int hot, bool target, bool retry)
    {
        int permitted = retry ? 2 : 1;
        for (int attempt = 1; attempt <= permitted; attempt++)
        {
            // The attempt number is sent in the body, so the receiver can tell a resend from a
            // first delivery.
            byte[] request = JsonSerializer.SerializeToUtf8Bytes(new { id, hot, attempt, target });
            using ByteArrayContent content = new(request);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpResponseMessage response;
            try { response = await client.PostAsync("/notifications", content); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                if (attempt == permitted) return $"{id}\t{hot}\tunknown\t{attempt}\t-\t-";
                await Task.Delay(12);
                continue;
            }

            using (response)
            {
                // A non-success status throws outside the retry catch, so it is not retried and
                // reaches Main's handler.
                response.EnsureSuccessStatusCode();
                using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
                JsonElement root = document.RootElement;
                // The acknowledgement must echo the same id and count; otherwise it is treated as
                // data, not a transient error.
                if (root.GetProperty("id").GetString() != id || root.GetProperty("hot").GetInt32() != hot)
                {
                    throw new InvalidDataException("The receiver acknowledged a different notification.");
                }
                long rowId = root.GetProperty("row_id").GetInt64();
                if (rowId <= 0) throw new InvalidDataException("The receiver returned an invalid row ID.");
                bool replay = root.GetProperty("replay").GetBoolean();
                return $"{id}\t{hot}\tack\t{attempt}\t{rowId}\t{(replay ? 1 : 0)}";
            }
        }
        // Each pass returns, throws, or continues only before the last attempt, so this line is
        // not reached in practice.
        throw new InvalidOperationException("Delivery loop ended without a terminal state.");
    }
}
