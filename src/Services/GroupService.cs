/*
 * Grants Rocket permission groups from the console for a number of days or for good, and takes
 * timed ones away again when they are due. A command first runs ParseCommand and then Grant. Grant
 * records the change through Plan inside a storage commit, and only afterwards asks Rocket through
 * Apply to add the player. Timed grants live in the store's Groups list, keyed by player id and by
 * group id regardless of case. ExpireDue is called with the current time: it removes due players
 * from Rocket, drops the matching records in a second commit, and then tells any player who is
 * online.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dorraTro.Storage;
using dorraTro.Utils;
using Rocket.API;
using Rocket.API.Serialisation;
using Rocket.Core;
using Rocket.Unturned.Player;
using SDG.Unturned;

namespace dorraTro.Services
{
    /// <summary>
    /// Permission groups are Rocket's, not the store's: a player stays in one
    /// until the console puts him into another one. The plugin therefore grants
    /// them like any other privilege - out of band through <c>dorratro.group</c> -
    /// and remembers for how long in the local store, so that the membership is
    /// taken again when the time is over. The group name itself comes from
    /// <c>Permissions.config.xml</c>.
    /// </summary>
    internal sealed class GroupService
    {
        public const string CommandName = "dorratro.group";

        /// <summary>The latest time a grant can run to.</summary>
        private static readonly DateTime Latest = new DateTime(9000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly Plugin plugin;

        public GroupService(Plugin plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>
        /// Checks the operator's input without touching the game. On success
        /// <paramref name="days"/> is null when the permission lasts for good.
        /// </summary>
        public static string ParseCommand(string[] args, out string playerId, out string groupId, out long? days)
        {
            playerId = null;
            groupId = null;
            days = null;

            // Exactly a player and a group, and optionally a day count, are accepted; anything
            // else returns the usage line.
            if (args.Length < 2 || args.Length > 3)
            {
                return "use " + CommandName + " <steamid64> <group> [days]";
            }

            ulong steamId;
            // Seventeen digits with the fixed prefix are required, and NumberStyles.None also
            // rejects the signs and surrounding spaces that TryParse would otherwise allow.
            if (args[0].Length != 17 || !args[0].StartsWith("7656119", StringComparison.Ordinal)
                || !ulong.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out steamId))
            {
                return "\"" + args[0] + "\" is not a SteamID64";
            }

            // The group must exist in Rocket's permissions, and the group's own Id is handed on
            // rather than args[1].
            RocketPermissionsGroup group = R.Permissions.GetGroup(args[1]);
            if (group == null)
            {
                return "permission group \"" + args[1] + "\" does not exist in Permissions.config.xml";
            }

            if (args.Length == 3)
            {
                int value;
                // No sign is accepted, so "-3" is an error, and a number beyond int's range fails
                // the parse too.
                if (!int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    return "days must be a whole number, not \"" + args[2] + "\"";
                }

                // Zero leaves days null, so a count of "0" grants the group for good, the same as
                // leaving the count out.
                if (value > 0)
                {
                    days = value;
                }
            }

            playerId = args[0];
            groupId = group.Id;
            return null;
        }

        /// <summary>
        /// Gives a player a permission group for <paramref name="days"/>, or
        /// for good when there are none. Returns a reason that is already
        /// meant for the operator when it fails.
        /// </summary>
        public string Grant(string playerId, string groupId, long? days, out string notice)
        {
            notice = null;
            DateTime now = DateTime.UtcNow;

            // Assigned inside the commit delegate, and only read after Commit returned without a
            // StorageException.
            GroupChange change = null;

            try
            {
                // The record is written before Rocket is touched; a failed commit returns its
                // message and leaves the player's groups as they were.
                plugin.Storage.Commit(data =>
                {
                    change = Plan(data, playerId, groupId, days, now);
                });
            }
            catch (StorageException error)
            {
                return error.Message;
            }

            if (!Apply(change))
            {
                return "Rocket did not add the player to the group";
            }

            string group = plugin.Style.Highlight(DisplayName(groupId));
            // There are three notices: kept when the player already had the group on his own, an
            // end date for a timed grant, or permanent.
            notice = change.Kept
                ? plugin.Translate("claim_group_kept", group)
                : (change.ExpiresAt.HasValue
                    ? plugin.Translate("claim_group_until", group, Format.Date(change.ExpiresAt.Value))
                    : plugin.Translate("claim_group_permanent", group));

            Log.Info(playerId + ": " + ChatStyle.Plain(notice));
            return null;
        }

        /// <summary>
        /// The display name the permissions file gives the group, so that
        /// notices read the way the operator did.
        /// </summary>
        public string DisplayName(string groupId)
        {
            RocketPermissionsGroup group = R.Permissions.GetGroup(groupId);
            return group != null && !string.IsNullOrEmpty(group.DisplayName) ? group.DisplayName : groupId;
        }

        /// <summary>
        /// Records the change in the local store and says what has to happen
        /// because of it. A timed grant of a group the player already has on
        /// his own is kept as it is and nothing is recorded.
        /// </summary>
        public GroupChange Plan(StoreData data, string playerId, string groupId, long? days, DateTime now)
        {
            GroupChange change = new GroupChange { PlayerId = playerId, GroupId = groupId };
            // Player ids must match exactly and group ids regardless of case, so "VIP" and "vip"
            // share one record.
            GroupGrant grant = data.Groups.FirstOrDefault(item =>
                item.PlayerId == playerId && string.Equals(item.GroupId, groupId, StringComparison.OrdinalIgnoreCase));

            // A permanent grant drops any timed record, so ExpireDue never takes the group away
            // again.
            if (!days.HasValue)
            {
                if (grant != null)
                {
                    data.Groups.Remove(grant);
                }

                return change;
            }

            if (grant != null)
            {
                // Time is added to whatever is left. A grant ending in 3 days plus 10 days ends in
                // 13 days, while one that ended 2 days ago gets 10 days from now.
                grant.ExpiresAt = Extend(grant.ExpiresAt > now ? grant.ExpiresAt : now, days.Value);
                change.ExpiresAt = grant.ExpiresAt;
                return change;
            }

            // This is reached only for a timed grant with no record. A player already listed in
            // the group keeps it with no expiry and nothing stored, so ExpireDue never removes it.
            if (IsMember(playerId, groupId))
            {
                change.Kept = true;
                return change;
            }

            grant = new GroupGrant { PlayerId = playerId, GroupId = groupId, ExpiresAt = Extend(now, days.Value) };
            data.Groups.Add(grant);
            change.ExpiresAt = grant.ExpiresAt;
            return change;
        }

        /// <summary>
        /// A group is never taken away from a player who already had it: the
        /// purchase was only going to put him into it.
        /// </summary>
        public bool Apply(GroupChange change)
        {
            if (change.Kept)
            {
                return true;
            }

            try
            {
                RocketPermissionsProviderResult result = R.Permissions.AddPlayerToGroup(change.GroupId, new RocketPlayer(change.PlayerId));
                // DuplicateEntry counts as success, because the player ends up in the group either
                // way, for example when a timed grant is extended.
                if (result == RocketPermissionsProviderResult.Success || result == RocketPermissionsProviderResult.DuplicateEntry)
                {
                    return true;
                }

                Log.Error("could not add " + change.PlayerId + " to permission group " + change.GroupId + ": " + result + ".");
            }
            catch (Exception error)
            {
                Log.Exception(error, "could not add " + change.PlayerId + " to permission group " + change.GroupId);
            }

            return false;
        }

        /// <summary>
        /// Takes the groups away that are due, and the times with them. A
        /// grant that Rocket could not take away stays and is tried again
        /// later.
        /// </summary>
        public void ExpireDue(DateTime now)
        {
            // Returns quietly while storage is down; due grants stay and are handled on a later
            // call.
            if (!plugin.Storage.IsAvailable)
            {
                return;
            }

            // Due means ExpiresAt at or before now. The list is a snapshot, so Rocket is called
            // outside any commit.
            List<GroupGrant> due = plugin.Storage.Data.Groups.Where(grant => grant.ExpiresAt <= now).ToList();
            if (due.Count == 0)
            {
                return;
            }

            List<GroupGrant> removed = new List<GroupGrant>();
            foreach (GroupGrant grant in due)
            {
                try
                {
                    RocketPermissionsProviderResult result = R.Permissions.RemovePlayerFromGroup(grant.GroupId, new RocketPlayer(grant.PlayerId));

                    // PlayerNotFound and GroupNotFound also clear the record: there is nothing
                    // left to take away, and keeping the record would make the removal retry
                    // forever.
                    if (result == RocketPermissionsProviderResult.Success || result == RocketPermissionsProviderResult.PlayerNotFound
                        || result == RocketPermissionsProviderResult.GroupNotFound)
                    {
                        removed.Add(grant);
                    }
                    else
                    {
                        Log.Warning("could not remove " + grant.PlayerId + " from permission group " + grant.GroupId + ": " + result + ". Trying again later.");
                    }
                }
                catch (Exception error)
                {
                    // An exception keeps the grant out of removed, so it stays stored and is tried
                    // again on the next call.
                    Log.Exception(error, "could not remove " + grant.PlayerId + " from permission group " + grant.GroupId);
                }
            }

            if (removed.Count == 0)
            {
                return;
            }

            // Key lowercases the group id, matching the lookup in Plan that ignores case.
            HashSet<string> keys = new HashSet<string>(removed.Select(Key));

            try
            {
                plugin.Storage.Commit(data =>
                {
                    // ExpiresAt is checked again, so a record whose time was extended after the
                    // snapshot is not deleted here.
                    data.Groups.RemoveAll(grant => grant.ExpiresAt <= now && keys.Contains(Key(grant)));
                });
            }
            catch (StorageException error)
            {
                Log.Error(error.Message);
                return;
            }

            // Players are told only after the records are gone from the store; a failed commit
            // returns before this point.
            foreach (GroupGrant grant in removed)
            {
                Log.Info(grant.PlayerId + " left permission group " + grant.GroupId + ", the purchased time is over.");

                UnturnedPlayer online = Caller.Online(grant.PlayerId);
                if (online != null)
                {
                    Chat.Say(online.CSteamID, plugin.Translate("privilege_expired", plugin.Style.Highlight(DisplayName(grant.GroupId))), plugin.Style.Text);
                }
            }
        }

        private static DateTime Extend(DateTime start, long days)
        {
            // Clamps at Latest. Starting 2 days before Latest, a 5-day grant ends exactly at
            // Latest instead of 3 days past it.
            return (Latest - start).TotalDays <= days ? Latest : start.AddDays(days);
        }

        private static string Key(GroupGrant grant)
        {
            // The two parts are joined by a space, and the group id is lowercased so keys match
            // however the group was typed.
            return grant.PlayerId + " " + grant.GroupId.ToLowerInvariant();
        }

        private static bool IsMember(string playerId, string groupId)
        {
            RocketPermissionsGroup group = R.Permissions.GetGroup(groupId);
            // A missing group or a null Members list counts as not a member.
            return group != null && group.Members != null && group.Members.Contains(playerId);
        }
    }
}
