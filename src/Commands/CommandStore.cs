/*
 * Handles the player-only /store chat command: with no arguments it lists the player's waiting
 * purchases and running privileges, and with claim (or get) it passes one purchase or all of them
 * to the plugin's claim logic. Execute cleans the arguments, picks a branch by the lower-cased
 * first word, and sends any unknown word to the help text. Every branch works through the shared
 * plugin instance: Storage for the stash and grants, Claims for labels and delivery, and Style and
 * Translate for chat text. The numbers in the listing are the same one-based positions that claim
 * accepts, so they line up only while StashOf returns the stash in the same order. Any exception
 * from a branch is logged and reported to the player as a generic error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rocket.API;
using Rocket.Unturned.Player;

namespace dorraTro.Commands
{
    /// The one command a player needs: `/store` waits for them.
    public sealed class CommandStore : IRocketCommand
    {
        /// <summary>
        /// The single permission that Permissions below reports.
        /// </summary>
        public const string Permission = "dorratro.store";

        /// The chat block holds this many; say so when there are more.
        const int PurchasesShown = 8;

        /// <summary>
        /// Only in-game players may run the command, and Execute also returns silently when the
        /// caller is not an UnturnedPlayer.
        /// </summary>
        public AllowedCaller AllowedCaller
        {
            get { return AllowedCaller.Player; }
        }

        public string Name
        {
            get { return "store"; }
        }

        public string Help
        {
            get { return "dorraTro: purchases waiting for you"; }
        }

        public string Syntax
        {
            get { return "[claim <number|all>]"; }
        }

        public List<string> Aliases
        {
            // A new empty list on every read, so the command has no aliases.
            get { return new List<string>(); }
        }

        public List<string> Permissions
        {
            get { return new List<string> { Permission }; }
        }

        public void Execute(IRocketPlayer player, string[] command)
        {
            var plugin = Plugin.Instance;
            var unturned = player as UnturnedPlayer;
            // Without a loaded plugin or an in-game player there is no one to answer, so the
            // command does nothing.
            if (plugin == null || unturned == null)
            {
                return;
            }

            var caller = Utils.Caller.From(unturned);
            // A null argument becomes an empty string, and blank arguments are dropped before the
            // verb is read.
            string[] args = (command ?? new string[0]).Select(arg => (arg ?? "").Trim()).Where(arg => arg.Length > 0).ToArray();
            // The verb is lower-cased with invariant rules, so CLAIM and Claim both match. No
            // arguments gives the empty verb, which lists purchases.
            string verb = args.Length == 0 ? "" : args[0].ToLowerInvariant();

            try
            {
                switch (verb)
                {
                    case "":
                        ShowPurchases(plugin, caller);
                        break;

                    case "claim":
                    case "get":
                        // The verb is dropped, so Claim sees only its own arguments: "/store claim
                        // 3" passes ["3"].
                        Claim(plugin, caller, args.Skip(1).ToArray());
                        break;

                    default:
                        // Any unrecognised verb shows the help instead of an error.
                        ShowHelp(plugin, caller);
                        break;
                }
            }
            catch (Exception exception)
            {
                // The log line carries the verb, while the player sees only the translated generic
                // message.
                Utils.Log.Exception(exception, "/store " + verb + " failed");
                caller.Error(plugin.Translate("error_unknown"));
            }
        }

        // -- What is waiting ------------------------------------------------

        static void ShowPurchases(Plugin plugin, Utils.Caller caller)
        {
            // While storage is unavailable, neither the stash nor the grants can be read, so the
            // listing stops here.
            if (!plugin.Storage.IsAvailable)
            {
                caller.Error(plugin.Translate("storage_unavailable"));
                return;
            }

            var style = plugin.Style;
            var purchases = plugin.Storage.StashOf(caller.PlayerId);
            if (purchases.Count == 0)
            {
                caller.Info(plugin.Translate("purchases_none"));
            }
            else
            {
                caller.Info(Utils.ChatStyle.Bold(plugin.Translate("purchases_header", style.Accent(purchases.Count))));
                // At most PurchasesShown lines are printed. With 11 purchases the loop prints 1 to
                // 8, and the next step reports 3 more.
                for (int i = 0; i < Math.Min(purchases.Count, PurchasesShown); i++)
                {
                    // The number is the claim argument.
                    caller.Info(plugin.Translate("purchases_line", style.Accent(i + 1), plugin.Claims.Label(purchases[i])));
                }
                if (purchases.Count > PurchasesShown)
                {
                    caller.Info(plugin.Translate("purchases_more", style.Accent(purchases.Count - PurchasesShown)));
                }
                caller.Info(plugin.Translate("purchases_hint", style.Accent("/store claim <number>"), style.Accent("/store claim all")));
            }

            // The privileges still running for this player.
            var now = DateTime.UtcNow;
            // Privileges are listed even when the stash is empty. A single now drives both the
            // filter and the remaining time, so any grant shown always has a positive time left.
            foreach (var grant in plugin.Storage.GrantsOf(caller.PlayerId).Where(g => g.ExpiresAt > now))
            {
                caller.Info(plugin.Translate("privilege_line", style.Highlight(plugin.Groups.DisplayName(grant.GroupId)), Utils.Format.Date(grant.ExpiresAt), style.Accent(Utils.Format.Remaining(grant.ExpiresAt - now))));
            }
        }

        static void Claim(Plugin plugin, Utils.Caller caller, string[] args)
        {
            if (!plugin.Storage.IsAvailable)
            {
                caller.Error(plugin.Translate("storage_unavailable"));
                return;
            }

            // A fresh read of the stash; the number the player types is an index into this list.
            var purchases = plugin.Storage.StashOf(caller.PlayerId);
            if (purchases.Count == 0)
            {
                caller.Info(plugin.Translate("purchases_none"));
                return;
            }

            // One purchase: no argument needed. More than one: list them, so
            // the number `claim` wants is on the same screen.
            if (args.Length == 0)
            {
                // With exactly one purchase, a bare "/store claim" takes it. With more than one,
                // it shows the numbered listing instead.
                if (purchases.Count == 1)
                {
                    plugin.Claims.Claim(caller.Player, purchases[0]);
                }
                else
                {
                    ShowPurchases(plugin, caller);
                }
                return;
            }

            // "all" is matched case-insensitively, and the whole stash list goes to ClaimAll.
            if (string.Equals(args[0], "all", StringComparison.OrdinalIgnoreCase))
            {
                plugin.Claims.ClaimAll(caller.Player, purchases);
                return;
            }

            // Plain invariant digits only.
            int number;
            // NumberStyles.None rejects signs, spaces and separators, so "+2" and "1,000" fail. 0
            // and any number above the count are refused with the same message, which points back
            // to /store.
            if (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > purchases.Count)
            {
                caller.Error(plugin.Translate("claim_no_number", plugin.Style.Accent(args[0]), plugin.Style.Accent("/store")));
                return;
            }

            // The typed number is one-based, so "/store claim 1" takes purchases[0].
            plugin.Claims.Claim(caller.Player, purchases[number - 1]);
        }

        static void ShowHelp(Plugin plugin, Utils.Caller caller)
        {
            var style = plugin.Style;
            caller.Info(Utils.ChatStyle.Bold(plugin.Translate("help_header")));
            caller.Info(plugin.Translate("help_list", style.Accent("/store")));
            caller.Info(plugin.Translate("help_receive", style.Accent("/store claim <number|all>")));
        }
    }
}
