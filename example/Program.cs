// The start: a CS2 server, from the stand-ins in stubs/, loading MineNor.
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using Jalbera;

var plugin = new MineNor();
Host.Load(plugin);
var site = new CommunityApi(plugin.Config.ApiUrl, "example-key");
Console.WriteLine("MineNor loaded. Lines: join STEAMID NAME, bot NAME, leave NAME, kill ATTACKER VICTIM, say NAME TEXT, vote STEAMID [TIER], wait SECONDS");

// The game thread runs frames, so the site's replies reach players.
new Thread(() => {
    while (true) {
        try {
            // Tick(0) moves the clock by no seconds, so this loop only drains the frames queued by
            // NextFrame; a frame that throws is printed here and the loop goes on.
            Host.Tick(0);
        } catch (Exception e) {
            Console.WriteLine(e.Message);
        }
        Thread.Sleep(15);
    }
}) { IsBackground = true }.Start();

CCSPlayerController? Find(string name) => Utilities.GetPlayers().FirstOrDefault(p => p.PlayerName == name);

while (Console.ReadLine() is { } line) {
    // The line splits into at most three parts, so the last part of say and join keeps its spaces;
    // an empty line yields no words, and words[0] then throws inside the frame.
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    // Every command goes through the frame queue, so only the game thread touches Host; wait moves
    // the clock from inside a frame.
    Server.NextFrame(() => {
        switch (words[0]) {
            case "join": Host.Join(ulong.Parse(words[1]), words[2]); break;
            case "bot": Host.Join(0, words[1]); break;
            case "leave": Host.Leave(Find(words[1])!); break;
            case "kill": Host.Fire(new EventPlayerDeath { Attacker = Find(words[1]), Userid = Find(words[2]) }); break;
            case "say": Host.Run(Find(words[1]), words[2]); break;
            case "vote": site.Vote(words[1], words.ElementAtOrDefault(2)); break;
            case "wait": Host.Tick(int.Parse(words[1])); break;
        }
    });
}
