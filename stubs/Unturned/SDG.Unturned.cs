/*
 * Stand-in for the game's own SDG.Unturned library, not the real one: the online players, the
 * server's details, and the game's console commands, of which give and experience need cheats and
 * say does not. A command only prints what the game would do.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rocket.Unturned;
using Rocket.Unturned.Player;
using Steamworks;

namespace SDG.Unturned
{
    /// <summary>The server: who is online and what it runs.</summary>
    public static class Provider
    {
        public static List<SteamPlayer> clients = new List<SteamPlayer>();
        public static byte maxPlayers = 24;
        public static bool hasCheats;
        public static string APP_VERSION = "3.24.0.0";

        public static string map { get; set; } = "PEI";

        /// <summary>A player joins: he is online, then Rocket's event is raised.</summary>
        public static void Connect(CSteamID id, string name)
        {
            clients.Add(new SteamPlayer { playerID = new SteamPlayerID { steamID = id, characterName = name } });
            U.Events.Connected(UnturnedPlayer.FromCSteamID(id));
        }

        /// <summary>A player leaves: Rocket's event is raised while he is still online.</summary>
        public static void Disconnect(CSteamID id)
        {
            if (UnturnedPlayer.Online(id) == null)
            {
                return;
            }

            U.Events.Disconnected(UnturnedPlayer.FromCSteamID(id));
            clients.RemoveAll(client => client.playerID.steamID.m_SteamID == id.m_SteamID);
        }
    }

    /// <summary>One connected player.</summary>
    public sealed class SteamPlayer
    {
        public SteamPlayerID playerID;
        public bool isDead;
    }

    public sealed class SteamPlayerID
    {
        public CSteamID steamID;
        public string characterName;
    }

    /// <summary>The game's console commands.</summary>
    public static class Commander
    {
        public static List<Command> commands = new List<Command>
        {
            new CommandGive(),
            new CommandExperience(),
            new CommandSay()
        };

        /// <summary>Runs the command that the line's first word names; false when there is none.</summary>
        public static bool execute(CSteamID executorID, string command)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            Command game = words.Length == 0 ? null : commands.FirstOrDefault(item => string.Equals(item.command, words[0], StringComparison.OrdinalIgnoreCase));
            if (game == null)
            {
                return false;
            }

            game.execute(executorID, words.Length > 1 ? words[1] : "");
            return true;
        }
    }

    /// <summary>One game command; a cheat command does nothing while cheats are off.</summary>
    public abstract class Command
    {
        readonly bool cheat;
        readonly string effect;

        protected Command(string command, bool cheat, string effect)
        {
            this.command = command;
            this.cheat = cheat;
            this.effect = effect;
        }

        public string command { get; private set; }

        public void execute(CSteamID executorID, string parameter)
        {
            Console.WriteLine(cheat && !Provider.hasCheats
                ? "[game] " + command + " needs cheats, and they are off"
                : "[game] " + effect + ": " + parameter);
        }
    }

    /// <summary>give &lt;player&gt; &lt;item&gt; [amount]</summary>
    public sealed class CommandGive : Command
    {
        public CommandGive()
            : base("give", true, "gives an item")
        {
        }
    }

    /// <summary>experience &lt;player&gt; &lt;amount&gt;</summary>
    public sealed class CommandExperience : Command
    {
        public CommandExperience()
            : base("experience", true, "gives experience")
        {
        }
    }

    /// <summary>say &lt;text&gt;</summary>
    public sealed class CommandSay : Command
    {
        public CommandSay()
            : base("say", false, "says to everyone")
        {
        }
    }
}
