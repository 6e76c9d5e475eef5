/*
 * The player who runs a chat command, with his SteamID64 as the plugin stores it, and the lookup
 * of an online player by that id.
 */
using System.Globalization;
using System.Linq;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Steamworks;

namespace dorraTro.Utils
{
    /// <summary>Whom a command answers; Info and Error write in the plugin's colours.</summary>
    internal sealed class Caller
    {
        private Caller(UnturnedPlayer player)
        {
            Player = player;
            PlayerId = player.CSteamID.m_SteamID.ToString(CultureInfo.InvariantCulture);
        }

        public UnturnedPlayer Player { get; }
        public string PlayerId { get; }

        public static Caller From(UnturnedPlayer player)
        {
            return new Caller(player);
        }

        public void Info(string text)
        {
            Chat.Say(Player.CSteamID, text, Plugin.Instance.Style.Text);
        }

        public void Error(string text)
        {
            Chat.Say(Player.CSteamID, text, Plugin.Instance.Style.Error);
        }

        /// <summary>The player with that SteamID64 when he is online, else null.</summary>
        public static UnturnedPlayer Online(string playerId)
        {
            ulong id;
            return ulong.TryParse(playerId, NumberStyles.None, CultureInfo.InvariantCulture, out id)
                && Provider.clients.Any(client => client.playerID.steamID.m_SteamID == id)
                ? UnturnedPlayer.FromCSteamID(new CSteamID(id))
                : null;
        }
    }
}
