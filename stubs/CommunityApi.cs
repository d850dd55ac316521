// Replaces the Jalbera site's plugin API: an HTTP server on 127.0.0.1, kept in memory.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jalbera;

public class CommunityApi {
    public readonly Dictionary<string, string> Codes = [];
    public readonly Dictionary<string, (int Minutes, int Kills, int Deaths)> Totals = [];
    public readonly Dictionary<string, (string SteamId, string? Tier)> Pending = [];
    private readonly HashSet<string> batches = [];
    private readonly string key;

    public CommunityApi(string url, string key) {
        this.key = key;
        var listener = new HttpListener { Prefixes = { url + "/" } };
        listener.Start();
        _ = Task.Run(async () => {
            while (true) {
                var context = await listener.GetContextAsync();
                var (status, body) = Answer(context.Request);
                context.Response.StatusCode = status;
                context.Response.Close(JsonSerializer.SerializeToUtf8Bytes(body), false);
            }
        });
    }

    // A vote: a reward pending until the server reports it done.
    public void Vote(string steamId, string? tier = null) {
        lock (this) Pending[Guid.NewGuid().ToString("N")] = (steamId, tier);
    }

    private (int, object?) Answer(HttpListenerRequest req) {
        if (req.Headers["Authorization"] != "Bearer " + key) return (401, null);
        var json = req.HasEntityBody ? JsonNode.Parse(req.InputStream) : null;
        lock (this) switch (req.HttpMethod + " " + req.Url!.Segments[^1]) {
            case "POST link":
                var code = Guid.NewGuid().ToString("N")[..8];
                Codes[code] = (string)json!["steamId"]!;
                return (200, new { code });
            case "POST stats":
                if (batches.Add((string)json!["id"]!))
                    foreach (var p in json["players"]!.AsArray()) {
                        var id = (string)p!["steamId"]!;
                        var t = Totals.GetValueOrDefault(id);
                        Totals[id] = t = (t.Minutes + (int)p["playtimeMinutes"]!, t.Kills + (int)p["kills"]!, t.Deaths + (int)p["deaths"]!);
                        Console.WriteLine($"[site] {id}: {t.Minutes} min, {t.Kills} kills, {t.Deaths} deaths");
                    }
                return (200, null);
            case "GET rewards":
                return (200, new { rewards = Pending.Select(r => new { id = r.Key, externalId = r.Value.SteamId, tier = r.Value.Tier }).ToList() });
            case "POST rewards":
                foreach (var id in json!["rewardIds"]!.AsArray()) Pending.Remove((string)id!);
                return (200, null);
        }
        return (404, null);
    }
}
