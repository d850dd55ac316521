/*
 * Loads MineNor against a fresh in-memory site, drives it through Host, and polls the captured
 * console and the site's dictionaries until each test's condition holds; Start must run first, as
 * it creates the site and redirects Console.
 */
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using Xunit;

namespace Jalbera.Tests;

// One class, so tests sharing the console and the server run one at a time.
public class JobTests {
    /// <summary>
    /// Each Start takes the next port, so a new site never reuses an earlier site's prefix.
    /// </summary>
    private static int port = 38470;
    private readonly StringWriter output = new();
    private CommunityApi site = null!;

    // MineNor gives apiKey to a site that takes "key"; Alice, Steam id 1, joins.
    private CCSPlayerController Start(string apiKey = "key") {
        var url = $"http://127.0.0.1:{++port}/api";
        site = new CommunityApi(url, "key");
        Console.SetOut(output);
        var plugin = new MineNor();
        Host.Load(plugin);
        // This config is applied after Host.Load, so it replaces whatever config Load parsed.
        plugin.OnConfigParsed(new() { ApiUrl = url, ApiKey = apiKey, TierCommands = { ["gold"] = ["give {id} gold"] } });
        return Host.Join(1, "Al;i\"ce");
    }

    // Runs frames until the output and the site show it done.
    private void Until(Func<string, bool> done) {
        for (var i = 0; i < 500; i++, Thread.Sleep(10)) {
            Host.Tick(0);
            // Both locks match the writers: the site locks itself, and the synchronized writer
            // that Console.SetOut installs locks Console.Out.
            lock (site) lock (Console.Out) if (done(output.ToString())) return;
        }
        Assert.Fail(output.ToString());
    }

    [Fact]
    public void StatsReachTheSite() {
        var alice = Start();
        var bob = Host.Join(2, "Bob");
        Host.Fire(new EventPlayerDeath { Attacker = alice, Userid = bob });
        Host.Fire(new EventPlayerDeath { Attacker = bob, Userid = bob });
        Host.Fire(new EventPlayerDeath { Attacker = Host.Join(0, "Bot"), Userid = alice });
        Host.Tick(300);
        // Over 300 seconds each human gets five minutes; Alice killed Bob and died to the bot,
        // Bob's suicide adds a death but no kill, and the bot, Steam id 0, gets no total.
        Until(_ => site.Totals.Count == 2 && site.Totals["1"] == (5, 1, 1) && site.Totals["2"] == (5, 0, 2));
    }

    [Fact]
    public void LinkShowsTheSitesCode() {
        Host.Run(Start(), "!jalbera link");
        Until(text => site.Codes.Any(c => c.Value == "1" && text.Contains($"Your code is {c.Key}.")));
    }

    [Fact]
    public void UsageAndSiteRefusing() {
        var alice = Start(apiKey: "wrong");
        Host.Run(alice, "!jalbera");
        Host.Run(alice, "!jalbera link");
        Host.Tick(300);
        Until(text => text.Contains("Use !jalbera link") && text.Contains("Couldn't get a code.")
            && text.Contains("Stats weren't saved (401)"));
    }

    [Fact]
    public void RewardsRunForOnlinePlayers() {
        Start();
        site.Vote("1");
        site.Vote("1", "gold");
        site.Vote("1", "platinum");
        site.Vote("3");
        Host.Tick(60);
        // Steam id 3 never joined and platinum has no TierCommands entry, so only those votes stay
        // pending; {id} in the gold command became 1, and the chat name lost its ';' and '"'.
        Until(text => site.Pending.Values.SequenceEqual([("1", "platinum"), ("3", null)])
            && text.Contains("css_say Thanks for voting, Alice!") && text.Contains("give 1 gold")
            && text.Contains("Add platinum to TierCommands"));
    }
}
