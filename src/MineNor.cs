/*
 * Tracks each human player's minutes online, kills and deaths on a game server, and hands out
 * rewards and account-link codes through a web API. A one-minute timer adds playtime and polls
 * pending rewards. A five-minute timer posts the accumulated tallies in batches, and a death event
 * handler adds kills and deaths. All HTTP goes through Call, which sends JSON with a bearer key
 * and reduces any failure to status 0. Replies are brought back to the game thread with
 * Server.NextFrame before players are looked up, messaged or given commands, and the delivered set
 * is changed there.
 */
namespace Jalbera;

using System.Net.Http.Headers;
using System.Text;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;

public class Settings : BasePluginConfig {
    public string ApiUrl { get; set; } = "https://community.example/api/plugin/v1";
    public string ApiKey { get; set; } = "";
    /// <summary>
    /// The placeholders {player} and {id} are filled in for each reward in DeliverRewards.
    /// </summary>
    public List<string> RewardCommands { get; set; } = ["css_say Thanks for voting, {player}!"];
    /// <summary>
    /// Keyed by a reward's tier string; a tiered reward runs these commands instead of
    /// RewardCommands.
    /// </summary>
    public Dictionary<string, List<string>> TierCommands { get; set; } = new();
}

public class MineNor : BasePlugin, IPluginConfig<Settings> {
    public override string ModuleName => "MineNor";
    public override string ModuleVersion => "0.1.0";
    public Settings Config { get; set; } = new();

    public void OnConfigParsed(Settings config) => Config = config;

    /// <summary>
    /// Counts per SteamID since the last stats batch that included that player; an entry is removed
    /// when it is sent.
    /// </summary>
    private readonly Dictionary<string, Tally> tallies = new();
    /// <summary>
    /// A request taking longer than ten seconds throws inside Call and is reported as code 0.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
    // Granted rewards the site hasn't confirmed
    private readonly HashSet<string> delivered = new();

    private class Tally {
        public int Playtime, Kills, Deaths;
    }

    private Tally Get(string id) {
        if (!tallies.TryGetValue(id, out var t)) tallies[id] = t = new();
        return t;
    }

    // Real people on the server, no bots or SourceTV
    private static IEnumerable<CCSPlayerController> Humans() =>
        Utilities.GetPlayers().Where(p => p.IsValid && !p.IsBot && !p.IsHLTV);

    /// <summary>
    /// Strips semicolons, double quotes and line breaks from a player name before it goes into a
    /// console command, so the name cannot end the command or close a quoted argument.
    /// </summary>
    private static string CommandSafe(string? text) =>
        (text ?? "").Replace(";", "").Replace("\"", "").Replace("\r", "").Replace("\n", "");

    public override void Load(bool hotReload) {
        AddTimer(60f, () => {
            foreach (var p in Humans())
                Get(p.SteamID.ToString()).Playtime++;
            // Because rewards are polled every minute, a reward for an absent player is retried
            // each minute until they join.
            _ = DeliverRewards();
        }, TimerFlags.REPEAT);

        AddTimer(300f, () => { _ = SendStats(); }, TimerFlags.REPEAT);
    }

    [GameEventHandler]
    public HookResult OnDeath(EventPlayerDeath e, GameEventInfo info) {
        var player = e.Userid;
        var attacker = e.Attacker;
        if (player != null && player.IsValid && !player.IsBot)
            Get(player.SteamID.ToString()).Deaths++;
        // The attacker != player check keeps suicides from counting as kills; bots get no tallies.
        if (attacker != null && attacker.IsValid && !attacker.IsBot && attacker != player)
            Get(attacker.SteamID.ToString()).Kills++;
        return HookResult.Continue;
    }

    [ConsoleCommand("css_jalbera", "Link your Steam account to Jalbera")]
    public void OnJalbera(CCSPlayerController? player, CommandInfo cmd) {
        if (player == null || cmd.GetArg(1) != "link") {
            cmd.ReplyToCommand("Use !jalbera link");
            return;
        }
        var steamId = player.SteamID.ToString();
        var name = player.PlayerName;
        // The request runs off the game thread. NextFrame returns to it before touching the
        // player, who is rechecked because they may have left while waiting.
        _ = Task.Run(async () => {
            var (code, data) = await Call(HttpMethod.Post, "/link", new { steamId, name });
            Server.NextFrame(() => {
                if (!player.IsValid) return;
                if (code != 200) {
                    player.PrintToChat("Couldn't get a code. Try again shortly.");
                    return;
                }
                // A 200 reply is expected to carry a string "code" property.
                var got = System.Text.Json.JsonDocument.Parse(data).RootElement.GetProperty("code").GetString();
                player.PrintToChat($"Your code is {got}. Enter it at community.example/settings/links");
            });
        });
    }

    private async Task SendStats() {
        // Up to the first await this runs synchronously inside the timer callback, so the
        // dictionary is read and emptied on the game thread.
        if (tallies.Count == 0) return;
        // At most 200 players go in each batch; with 250 tallied, 200 are sent and removed and 50
        // wait for the next five-minute send.
        var slice = tallies.Take(200).ToList();
        foreach (var t in slice) tallies.Remove(t.Key);

        var batch = from t in slice
                    select new {
                        // Each value is capped per batch: a player's minutes at 60, and kills and
                        // deaths at 500 each.
                        steamId = t.Key,
                        playtimeMinutes = Math.Min(t.Value.Playtime, 60),
                        kills = Math.Min(t.Value.Kills, 500),
                        deaths = Math.Min(t.Value.Deaths, 500),
                    };

        var (code, _) = await Call(HttpMethod.Post, "/stats", new { id = Guid.NewGuid().ToString("N"), players = batch });
        // If this fails, the minutes are lost.
        if (code != 200) Console.WriteLine($"[MineNor] Stats weren't saved ({code})");
    }

    private async Task DeliverRewards() {
        var (code, data) = await Call(HttpMethod.Get, "/rewards", null);
        // Any non-200 reply, including 0 from a failed request, skips this poll.
        if (code != 200) return;

        var rewards = System.Text.Json.JsonDocument.Parse(data).RootElement.GetProperty("rewards")
            .EnumerateArray()
            .Select(r => (
                id: r.GetProperty("id").GetString()!,
                externalId: r.GetProperty("externalId").GetString()!,
                tier: r.TryGetProperty("tier", out var tt) ? tt.GetString() : null))
            .ToList();

        Server.NextFrame(() => {
            var done = new List<string>();
            foreach (var r in rewards) {
                // Granted already; only its report is sent again
                if (delivered.Contains(r.id)) { done.Add(r.id); continue; }
                var player = Humans().FirstOrDefault(p => p.SteamID.ToString() == r.externalId);
                if (player == null) continue; // It holds until they join, so next minute
                var cmds = Config.RewardCommands;
                // A reward without a tier uses RewardCommands. A tier missing from TierCommands,
                // such as "gold" when only "silver" is configured, is logged and left unreported,
                // so it comes back on every poll.
                if (r.tier != null && !Config.TierCommands.TryGetValue(r.tier, out cmds!)) {
                    Console.WriteLine($"[MineNor] Add {r.tier} to TierCommands");
                    continue;
                }
                foreach (var cmd in cmds!)
                    Server.ExecuteCommand(cmd.Replace("{id}", r.externalId).Replace("{player}", CommandSafe(player.PlayerName)));
                done.Add(r.id);
            }
            // Granted ids stay in delivered until the site confirms them. If the report fails, the
            // next poll finds them here and only resends the report instead of running the
            // commands again.
            delivered.UnionWith(done);
            if (done.Count > 0)
                _ = Call(HttpMethod.Post, "/rewards", new { rewardIds = done })
                    .ContinueWith(t => Server.NextFrame(() => { if (t.Result.code == 200) delivered.ExceptWith(done); }));
        });
    }

    private async Task<(int code, string body)> Call(HttpMethod method, string path, object? body) {
        try {
            using var req = new HttpRequestMessage(method, Config.ApiUrl + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.ApiKey);
            if (body != null)
                req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var res = await http.SendAsync(req);
            return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
        } catch (Exception) {
            // Exceptions from building, sending or reading become code 0 and an empty body;
            // callers treat 0 like any other non-200 code.
            return (0, "");
        }
    }
}
