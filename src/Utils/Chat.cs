/*
 * Sends one chat line to one player. The text may carry the rich-text tags that ChatStyle writes.
 */
using Rocket.Unturned.Chat;
using Steamworks;
using UnityEngine;

namespace dorraTro.Utils
{
    /// <summary>Chat to a single player; nobody else sees it.</summary>
    internal static class Chat
    {
        public static void Say(CSteamID player, string text, Color color)
        {
            UnturnedChat.Say(player, text, color, true);
        }
    }
}
