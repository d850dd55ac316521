// Stands in for the CS2 server running CounterStrikeSharp: the API MineNor calls, and Host, the runtime.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Core.Attributes.Registration;
using CounterStrikeSharp.API.Modules.Commands;
using CounterStrikeSharp.API.Modules.Timers;

namespace CounterStrikeSharp.API {
    public static class Server {
        // From any thread; the task runs on the game thread.
        public static void NextFrame(Action task) => Host.Frames.Enqueue(task);

        /// <summary>
        /// This stub only prints the command, while CounterStrikeSharp's ExecuteCommand runs it in
        /// the server console.
        /// </summary>
        public static void ExecuteCommand(string command) => Console.WriteLine($"[server] {command}");
    }

    public static class Utilities {
        public static List<CCSPlayerController> GetPlayers() => [.. Host.Players];
    }

    public static class Host {
        internal static readonly ConcurrentQueue<Action> Frames = new();
        internal static readonly List<CCSPlayerController> Players = [];
        // Added at load, so each fires on the multiples of its interval.
        internal static readonly List<(float Interval, Action Callback)> Timers = [];
        private static BasePlugin plugin = null!;
        private static int now;

        public static void Load(BasePlugin loaded) {
            Players.Clear();
            Timers.Clear();
            now = 0;
            plugin = loaded;
            if (plugin.GetType().GetInterface("IPluginConfig`1") is { } config) {
                var file = $"configs/plugins/{plugin.ModuleName}/{plugin.ModuleName}.json";
                var type = config.GetGenericArguments()[0];
                config.GetMethod("OnConfigParsed")!.Invoke(plugin, [File.Exists(file)
                    ? JsonSerializer.Deserialize(File.ReadAllText(file), type) : Activator.CreateInstance(type)]);
            }
            plugin.Load(false);
        }

        public static CCSPlayerController Join(ulong steamId, string name) {
            var player = new CCSPlayerController { SteamID = steamId, PlayerName = name, IsBot = steamId == 0 };
            Players.Add(player);
            return player;
        }

        public static void Leave(CCSPlayerController player) {
            player.IsValid = false;
            Players.Remove(player);
        }

        // Moves the clock on, firing the timers due, then runs the queued frames.
        public static void Tick(int seconds) {
            for (var i = 0; i < seconds; i++) {
                now++;
                foreach (var (interval, callback) in Timers.Where(t => now % t.Interval == 0)) callback();
            }
            while (Frames.TryDequeue(out var task)) task();
        }

        public static void Fire(object e) {
            foreach (var m in plugin.GetType().GetMethods())
                if (m.IsDefined(typeof(GameEventHandlerAttribute)) && m.GetParameters()[0].ParameterType == e.GetType())
                    m.Invoke(plugin, [e, new GameEventInfo()]);
        }

        // A chat or console line (player null: the server's); "!name" is "css_name".
        public static void Run(CCSPlayerController? player, string line) {
            if (line.StartsWith('!')) line = "css_" + line[1..];
            var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var m in plugin.GetType().GetMethods())
                if (m.GetCustomAttribute<ConsoleCommandAttribute>()?.Command == args[0])
                    m.Invoke(plugin, [player, new CommandInfo(player, args)]);
        }
    }
}

namespace CounterStrikeSharp.API.Core {
    public class BasePluginConfig { }

    public interface IPluginConfig<T> where T : BasePluginConfig {
        T Config { get; set; }

        void OnConfigParsed(T config);
    }

    public abstract class BasePlugin {
        public abstract string ModuleName { get; }
        public abstract string ModuleVersion { get; }

        public virtual void Load(bool hotReload) { }

        /// <summary>
        /// The flags are ignored, every timer repeats and nothing is returned; in
        /// CounterStrikeSharp, AddTimer returns the Timer, and a timer without TimerFlags.REPEAT
        /// fires once.
        /// </summary>
        public void AddTimer(float interval, Action callback, TimerFlags flags) => Host.Timers.Add((interval, callback));
    }

    public class CCSPlayerController {
        public bool IsValid { get; internal set; } = true;
        public bool IsBot { get; init; }
        public bool IsHLTV { get; init; }
        public ulong SteamID { get; init; }
        public string PlayerName { get; init; } = "";

        public void PrintToChat(string text) => Console.WriteLine($"[chat to {PlayerName}] {text}");
    }

    public class EventPlayerDeath {
        public CCSPlayerController? Userid { get; init; }
        public CCSPlayerController? Attacker { get; init; }
    }

    public class GameEventInfo { }

    public enum HookResult { Continue }
}

namespace CounterStrikeSharp.API.Core.Attributes.Registration {
    public class GameEventHandlerAttribute : Attribute { }

    public class ConsoleCommandAttribute : Attribute {
        public ConsoleCommandAttribute(string command, string description) => Command = command;

        public string Command { get; }
    }
}

namespace CounterStrikeSharp.API.Modules.Commands {
    public class CommandInfo(CCSPlayerController? player, string[] args) {
        public string GetArg(int index) => index < args.Length ? args[index] : "";

        /// <summary>
        /// For a player the reply always goes to chat here, while CounterStrikeSharp picks chat or
        /// console by how the command was called.
        /// </summary>
        public void ReplyToCommand(string text) {
            if (player != null) player.PrintToChat(text);
            else Console.WriteLine(text);
        }
    }
}

namespace CounterStrikeSharp.API.Modules.Timers {
    public enum TimerFlags { REPEAT = 1 }
}
