// A stand-in for the sync server, which can't be had here: it keeps a queue of events in memory
// and answers the two calls that TrayApp.Sync makes. Usage: SyncServer PREFIX KEY EVENTS.json
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class SyncServer
{
    private readonly HttpListener listener = new();
    private readonly string key;
    private readonly SortedDictionary<long, JsonObject> events = new();
    private long next;

    public SyncServer(string prefix, string key)
    {
        this.key = key;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Serve();
    }

    public int Pending { get { lock (events) return events.Count; } }

    public void Add(string kind, object payload)
    {
        lock (events) { next++; events[next] = new JsonObject { ["id"] = next, ["kind"] = kind, ["payload"] = JsonSerializer.SerializeToNode(payload) }; }
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var ctx = await listener.GetContextAsync();
            var (req, res, body) = (ctx.Request, ctx.Response, "{}");
            if (req.Headers["X-API-Key"] != key) res.StatusCode = 401;
            else if (req.HttpMethod == "GET" && req.Url.AbsolutePath == "/api/v1/desktop-backup/sync")
                lock (events) body = new JsonObject { ["data"] = new JsonObject { ["stream_id"] = req.QueryString["stream_id"], ["events"] = new JsonArray(events.Values.Select(e => e.DeepClone()).ToArray()) } }.ToJsonString();
            else if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/api/v1/desktop-backup/sync/ack")
            {
                var ack = JsonNode.Parse(req.InputStream)!;
                lock (events) foreach (var id in ack["event_ids"]!.AsArray()) events.Remove((long)id!);
            }
            else res.StatusCode = 404;
            var bytes = Encoding.UTF8.GetBytes(body);
            res.ContentType = "application/json";
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.Close();
        }
    }

    private static void Main(string[] args)
    {
        var server = new SyncServer(args[0], args[1]);
        foreach (var e in JsonNode.Parse(File.ReadAllText(args[2]))!.AsArray()) server.Add((string)e!["kind"]!, e["payload"]!);
        Console.WriteLine($"Listening on {args[0]} with {server.Pending} events.");
        Thread.Sleep(Timeout.Infinite);
    }
}
