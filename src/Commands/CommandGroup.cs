/*
 * A console command that grants a permission group through GroupService. It parses the arguments,
 * checks that storage is available, makes the grant, and on success tells the player in chat if he
 * is online. Every failure goes only to the server log.
 */
using System.Collections.Generic;
using System.Linq;
using dorraTro.Services;
using dorraTro.Utils;
using Rocket.API;
using Rocket.Unturned.Player;

namespace dorraTro.Commands
{
    /// <summary>
    /// <para>
    /// <c>dorratro.group</c> &lt;steamid64&gt; &lt;group&gt; [days]
    /// </para>
    /// <para>
    /// Puts a player into a permission group for a number of days, or for good
    /// when there are none.
    /// </para>
    /// </summary>
    public sealed class CommandGroup : IRocketCommand
    {
        private const string Permission = "dorratro.admin";

        public AllowedCaller AllowedCaller
        {
            // Only the console may run it, so the player argument of Execute is never used.
            get { return AllowedCaller.Console; }
        }

        public string Name
        {
            get { return GroupService.CommandName; }
        }

        public string Help
        {
            get { return "dorraTro: gives a player a permission group for a number of days, or for good"; }
        }

        public string Syntax
        {
            get { return "<steamid64> <group> [days]"; }
        }

        public List<string> Aliases
        {
            get { return new List<string>(); }
        }

        public List<string> Permissions
        {
            get { return new List<string> { Permission }; }
        }

        public void Execute(IRocketPlayer player, string[] command)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null)
            {
                // Without a plugin instance there is nothing to grant with, so the call ends
                // without any output.
                return;
            }

            string playerId;
            string groupId;
            long? days;
            string notice = null;

            // Blank arguments are dropped, so doubled spaces do not shift the positions, and a
            // null command counts as no arguments.
            string problem = GroupService.ParseCommand(
                (command ?? new string[0]).Where(arg => !string.IsNullOrWhiteSpace(arg)).ToArray(), out playerId, out groupId, out days);

            if (problem == null)
            {
                // Storage is checked before Grant, so an unavailable store reports its own
                // Problem.
                problem = plugin.Storage.IsAvailable ? null : plugin.Storage.Problem;
            }

            if (problem == null)
            {
                problem = plugin.Groups.Grant(playerId, groupId, days, out notice);
            }

            if (problem != null)
            {
                Log.Error(GroupService.CommandName + ": " + problem);
                return;
            }

            // The notice goes only to a player who is online; an offline player is still given the
            // group.
            UnturnedPlayer online = Caller.Online(playerId);
            if (online != null)
            {
                Chat.Say(online.CSteamID, notice, plugin.Style.Text);
            }
        }
    }
}
