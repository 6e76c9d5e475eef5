/*
 * Stand-in for the game host's Rocket.Unturned library, not the real one: a player, chat
 * to one player, which goes to standard output, and the events of players joining and leaving.
 */
using System;
using System.Globalization;
using System.Linq;
using Rocket.API;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Steamworks;
using UnityEngine;

namespace Rocket.Unturned
{
    /// <summary>Rocket's Unturned services.</summary>
    public static class U
    {
        public static UnturnedEvents Events { get; } = new UnturnedEvents();
    }

    /// <summary>Players joining and leaving the server, raised by Provider.</summary>
    public sealed class UnturnedEvents
    {
        public delegate void PlayerConnected(UnturnedPlayer player);
        public delegate void PlayerDisconnected(UnturnedPlayer player);

        public event PlayerConnected OnPlayerConnected;
        public event PlayerDisconnected OnPlayerDisconnected;

        internal void Connected(UnturnedPlayer player)
        {
            OnPlayerConnected?.Invoke(player);
        }

        internal void Disconnected(UnturnedPlayer player)
        {
            OnPlayerDisconnected?.Invoke(player);
        }
    }
}

namespace Rocket.Unturned.Player
{
    /// <summary>A player; his members need him on the server and throw a NullReferenceException when he is not.</summary>
    public sealed class UnturnedPlayer : IRocketPlayer
    {
        readonly SteamPlayer client;

        UnturnedPlayer(SteamPlayer client)
        {
            this.client = client;
        }

        public CSteamID CSteamID
        {
            get { return client.playerID.steamID; }
        }

        public string CharacterName
        {
            get { return client.playerID.characterName; }
        }

        public bool Dead
        {
            get { return client.isDead; }
        }

        public string Id
        {
            get { return CSteamID.m_SteamID.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>The player with that id, online or not; null for Nil.</summary>
        public static UnturnedPlayer FromCSteamID(CSteamID id)
        {
            return id.m_SteamID == 0 ? null : new UnturnedPlayer(Online(id));
        }

        /// <summary>The connected player with that id, or null.</summary>
        internal static SteamPlayer Online(CSteamID id)
        {
            return Provider.clients.FirstOrDefault(item => item.playerID.steamID.m_SteamID == id.m_SteamID);
        }
    }
}

namespace Rocket.Unturned.Chat
{
    /// <summary>Chat lines, shown here as "[chat to name] text".</summary>
    public static class UnturnedChat
    {
        public static void Say(CSteamID id, string message, Color color, bool rich)
        {
            SteamPlayer client = UnturnedPlayer.Online(id);
            Console.WriteLine("[chat to " + (client == null ? id.m_SteamID.ToString(CultureInfo.InvariantCulture) : client.playerID.characterName) + "] " + message);
        }
    }
}
