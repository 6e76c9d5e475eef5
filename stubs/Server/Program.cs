/*
 * Stand-in for the Unturned game server, not the real one. It loads the dorraTro plugin on a
 * server folder through the host stand-in's PluginHost, runs about twenty frames a second, and
 * takes typed lines while they run: players joining, leaving, dying and reviving, cheats on or off,
 * a player's chat command, and console commands, Rocket's first and then the game's own.
 * "shutdown" or the end of the input unloads the plugin and ends the program.
 *
 *     dotnet run --project stubs/Server -- <server folder>
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rocket.API;
using Rocket.Core;
using Rocket.Core.Plugins;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Steamworks;

namespace Server
{
    public static class Program
    {
        const string Usage = "join <steamid64> <name> | leave <steamid64> | kill <steamid64> | revive <steamid64> | cheats on|off | <steamid64> /<command> [args] | <console command> | shutdown";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Server <server folder>");
                return 2;
            }

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                lines.CompleteAdding();
            }) { IsBackground = true };

            PluginHost host = new PluginHost(Path.GetFullPath(args[0]), Assembly.Load("dorraTro"));
            Console.WriteLine("server running; type: " + Usage);
            reader.Start();

            while (!lines.IsCompleted)
            {
                string line;
                while (lines.TryTake(out line))
                {
                    if (line.Trim() == "shutdown")
                    {
                        lines.CompleteAdding();
                        break;
                    }

                    Run(line);
                }

                host.Frame();
                Thread.Sleep(50);
            }

            host.Unload();
            return 0;
        }

        /// <summary>One typed line, as the game server would take it.</summary>
        static void Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (words.Length == 0)
                {
                    return;
                }

                switch (words[0])
                {
                    case "join":
                        Provider.Connect(Id(words[1]), string.Join(" ", words.Skip(2)));
                        return;
                    case "leave":
                        Provider.Disconnect(Id(words[1]));
                        return;
                    case "kill":
                    case "revive":
                        SteamPlayer client = Provider.clients.FirstOrDefault(item => item.playerID.steamID.m_SteamID == Id(words[1]).m_SteamID);
                        if (client != null)
                        {
                            client.isDead = words[0] == "kill";
                        }
                        return;
                    case "cheats":
                        Provider.hasCheats = words[1] == "on";
                        return;
                }

                if (words.Length > 1 && words[1].StartsWith("/") && words[0].All(char.IsDigit))
                {
                    bool online = Provider.clients.Any(item => item.playerID.steamID.m_SteamID == Id(words[0]).m_SteamID);
                    if (!online || !R.Commands.Execute(UnturnedPlayer.FromCSteamID(Id(words[0])), string.Join(" ", words.Skip(1)).Substring(1)))
                    {
                        Console.WriteLine(!online ? words[0] + " is not online" : "there is no command " + words[1]);
                    }
                    return;
                }

                if (!R.Commands.Execute(new ConsolePlayer(), line) && !Commander.execute(CSteamID.Nil, line))
                {
                    Console.WriteLine("unknown command; type: " + Usage);
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("cannot run \"" + line + "\": " + error.Message);
            }
        }

        static CSteamID Id(string steamId64)
        {
            return new CSteamID(ulong.Parse(steamId64, NumberStyles.None, CultureInfo.InvariantCulture));
        }
    }
}
