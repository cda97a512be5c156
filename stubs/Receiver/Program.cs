// Stand-in for the notification receiver that NotificationDelivery and TransportDelivery deliver to, which is not
// part of this project. It keeps its rows in memory only. Start: Receiver http://127.0.0.1:PORT [--keyed]
using System.Diagnostics;
using System.Text.Json.Nodes;

bool keyed = args.Contains("--keyed");
List<(string Id, int Hot)> rows = [];
Dictionary<string, long> rowIds = [];

WebApplication app = WebApplication.Create();
app.MapGet("/clock", () => new { clock = Stopwatch.GetTimestamp() });
app.MapPost("/notifications", async (HttpContext context) =>
{
    JsonNode body = (await JsonNode.ParseAsync(context.Request.Body))!;
    // TransportDelivery sends a batch of events and its attempt in a header, NotificationDelivery one notification.
    bool batch = body["events"] is not null;
    JsonNode[] events = batch ? [.. body["events"]!.AsArray()!] : [body];
    string attempt = batch ? context.Request.Headers["X-Attempt"].ToString() : body["attempt"]!.ToJsonString();
    var acks = events.Select(notification => Store((string)notification["id"]!, (int)notification["hot"]!)).ToArray();
    // Stored, but the acknowledgement is lost: the connection drops with no response.
    if (attempt == "1" && events.Any(notification => (bool)notification[batch ? "fault_target" : "target"]!))
    {
        context.Abort();
        return Results.Empty;
    }
    return batch ? Results.Json(new { request_id = context.Request.Headers["X-Request-Id"].ToString(), rows = acks }) : Results.Json(acks[0]);
});
app.Run(args[0]);

object Store(string id, int hot)
{
    lock (rows)
    {
        // Keyed, an id already held is not stored again, and its row is acknowledged as a replay.
        bool replay = keyed && rowIds.ContainsKey(id);
        if (!replay)
        {
            rows.Add((id, hot));
            rowIds[id] = rows.Count;
        }
        return new { id, hot, row_id = rowIds[id], replay };
    }
}
