/*
 * Stand-in for the game host's Steamworks library, not the real one: the Steam id of a player.
 */
namespace Steamworks
{
    /// <summary>A player's Steam id; Nil is nobody, the server itself.</summary>
    public struct CSteamID
    {
        public static readonly CSteamID Nil = new CSteamID(0);

        public ulong m_SteamID;

        public CSteamID(ulong steamId)
        {
            m_SteamID = steamId;
        }
    }
}
