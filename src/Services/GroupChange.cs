/*
 * Holds what one group grant changed for a player: the player and group ids, an optional expiry
 * time, and a Kept flag.
 */
using System;

namespace dorraTro.Services
{
    /// <summary>What changing one group changed about a player, for the record that a purchase leaves behind.</summary>
    internal sealed class GroupChange
    {
        public string PlayerId;
        public string GroupId;
        public DateTime? ExpiresAt;
        public bool Kept;
    }
}
