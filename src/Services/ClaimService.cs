/*
 * Hands stashed purchases to an online player. Hand checks that the entry is still in the stash,
 * that every delivery command can run, and that the player is alive. It then removes the entry
 * from the stash and records it as received in one storage commit, and only after that runs the
 * commands. ClaimAll walks a player's entries and stops at the first that ends in Stopped, while
 * Claim reports on one entry. Problems and CommandProblem check each command the way RunCommand
 * will run it, so Diagnose, Hand and the delivery poll all reach the same verdict; Name and
 * RewardLines build the text for chat and logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rocket.API;
using Rocket.Core;
using Rocket.Core.Commands;
using Rocket.Unturned.Player;
using SDG.Unturned;
using Steamworks;
using dorraTro.Api;
using dorraTro.Storage;
using dorraTro.Utils;
using Color = UnityEngine.Color;
using Command = SDG.Unturned.Command;

namespace dorraTro.Services
{
    /// <summary>
    /// Gives the purchases that wait in the stash to the player who is online, and says what is wrong with a purchase that the game
    /// cannot give yet instead of forgetting it.
    /// </summary>
    internal sealed class ClaimService
    {
        /// <summary>How handing over one purchase ended.</summary>
        private enum Outcome
        {
            /// <summary>
            /// The entry has left the stash and its commands were run, possibly only in part.
            /// </summary>
            Given = 0,
            /// <summary>
            /// The entry stays in the stash, either because it was already given or because a
            /// command cannot run, and ClaimAll goes on to the next entry.
            /// </summary>
            Skipped = 1,
            /// <summary>
            /// Ends ClaimAll at once; used when the player is dead or the stash cannot be written,
            /// which would hold for every later entry as well.
            /// </summary>
            Stopped = 2
        }

        private readonly Plugin plugin;

        public ClaimService(Plugin plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>The purchase as "Product (variant) xN", without any colours, for logs.</summary>
        public string Describe(StashEntry entry)
        {
            // A null ProductName falls back to ProductId, while an empty name is kept as it is.
            return Name(entry, entry.ProductName ?? entry.ProductId);
        }

        /// <summary>The purchase as "Product (variant) xN", with the product name picked out for the player.</summary>
        public string Label(StashEntry entry)
        {
            // Only the product part goes through Highlight; Name adds the variant and quantity
            // suffixes as plain text.
            return Name(entry, plugin.Style.Highlight(entry.ProductName ?? entry.ProductId));
        }

        /// <summary>
        /// What is wrong with the purchase, or null when the game can give it.
        /// </summary>
        public string Diagnose(StashEntry entry)
        {
            List<string> problems = Problems(entry);
            // An empty list turns into null, so callers test for null; for example, two problems
            // come back as "a; b".
            return problems.Count == 0 ? null : string.Join("; ", problems.ToArray());
        }

        /// <summary>Gives every stashed purchase that the player has. A purchase that cannot be given stays put.</summary>
        public void ClaimAll(UnturnedPlayer player, List<StashEntry> entries)
        {
            foreach (StashEntry entry in entries)
            {
                // A Skipped entry does not end the loop, so one misconfigured purchase still lets
                // the player's other purchases through.
                if (Hand(player, entry) == Outcome.Stopped)
                    return;
            }
        }

        /// <summary>True when the purchase went to the player.</summary>
        public bool Claim(UnturnedPlayer player, StashEntry entry)
        {
            return Hand(player, entry) == Outcome.Given;
        }

        private Outcome Hand(UnturnedPlayer player, StashEntry entry)
        {
            // The stash is read again instead of trusting the passed entry, so a purchase already
            // given by an earlier claim or by auto-claim is not given a second time.
            if (plugin.Storage.Data.Stash.All(item => item.DeliveryId != entry.DeliveryId))
                return Outcome.Skipped; // already given

            ChatStyle style = plugin.Style;
            string name = Label(entry);
            // Checked before the death test, so a purchase that can never run is reported even to
            // a dead player and does not stop ClaimAll.
            List<string> problems = Problems(entry);
            if (problems.Count > 0)
            {
                Log.Warning("cannot deliver purchase " + entry.DeliveryId + " (" + entry.ProductId + ") to " + entry.PlayerId + ": " + string.Join("; ", problems.ToArray()) + ".");
                Say(player, plugin.Translate("claim_not_configured", name), style.Error);
                return Outcome.Skipped;
            }

            // Nothing has been removed from the stash at this point, so the purchase can still be
            // claimed once the player is alive.
            if (player.Dead)
            {
                Say(player, plugin.Translate("claim_dead"), style.Error);
                return Outcome.Stopped;
            }

            DateTime now = DateTime.UtcNow;
            try
            {
                plugin.Storage.Commit(data =>
                {
                    // Given and recorded in one write, so a crash in between cannot give the purchase twice.
                    data.Stash.RemoveAll(item => item.DeliveryId == entry.DeliveryId);
                    // Any older received record with the same id is dropped first, so the list
                    // holds at most one record per purchase.
                    data.Received.RemoveAll(item => item.Id == entry.DeliveryId);
                    data.Received.Add(new ReceivedDelivery { Id = entry.DeliveryId, ReceivedAt = now });
                });
            }
            catch (StorageException error)
            {
                Log.Error(error.Message);
                Say(player, plugin.Translate("storage_unavailable"), style.Error);
                return Outcome.Stopped;
            }

            List<string> failures = new List<string>();
            List<string> notices = new List<string>();
            // Commands run only after the commit returned; a failing command is recorded and the
            // remaining ones still run.
            foreach (string command in entry.Commands)
                RunCommand(command, entry, failures, notices);

            // The player sees the receipt first, then the reward lines, then the group notices
            // that RunCommand gathered.
            Say(player, plugin.Translate("claim_received", name), style.Success);
            foreach (string line in RewardLines(entry.Rewards))
                Say(player, plugin.Translate("claim_rewards", line), style.Text);
            foreach (string notice in notices)
                Say(player, notice, style.Text);

            Log.Info(player.CharacterName + " (" + entry.PlayerId + ") claimed " + Describe(entry) + ", purchase " + entry.DeliveryId + " of order " + entry.OrderId + ".");
            if (failures.Count > 0)
            {
                // The purchase cannot be handed back to the API at this point, so the missing part has to be carried out in the game.
                Log.Error("purchase " + entry.DeliveryId + " of " + entry.PlayerId + " was delivered only in part. Failed: " + string.Join("; ", failures.ToArray()) + ". Give the rest by hand.");
                Say(player, plugin.Translate("claim_partial", name), style.Error);
            }
            // Given is returned even when some commands failed, because the entry has already left
            // the stash.
            return Outcome.Given;
        }

        /// <summary>The product as "Product (variant) xN".</summary>
        private static string Name(StashEntry entry, string product)
        {
            string name = product;
            // Example: product "Kit", variant "Gold", quantity 3 gives "Kit (Gold) x3"; a quantity
            // of 1 or less adds no suffix.
            if (!string.IsNullOrEmpty(entry.VariantLabel))
                name += " (" + entry.VariantLabel + ")";
            if (entry.Quantity > 1)
                name += " x" + entry.Quantity;
            return name;
        }

        /// <summary>
        /// The rewards that come with the product, packed a few to a line of at most this many characters.
        /// </summary>
        private const int RewardLineLength = 300;

        /// <summary>
        /// Length counts the raw label plus " xN" plus two characters for each ", " separator, and
        /// leaves out any markup that Highlight adds. Example: Rifle x1 and Ammo x30 cost 5+3 and
        /// 4+4+2, which makes 18. A reward that would push the running length past 300 starts a new
        /// line, unless the line is still empty, so one overlong reward gets a line to itself.
        /// </summary>
        private IEnumerable<string> RewardLines(List<DeliveryReward> rewards)
        {
            List<string> line = new List<string>();
            int length = 0;
            foreach (DeliveryReward reward in rewards)
            {
                string part = " x" + reward.Quantity;
                // A null label counts as zero characters.
                int size = (reward.Label ?? "").Length + part.Length + (line.Count > 0 ? 2 : 0);
                if (line.Count > 0 && length + size > RewardLineLength)
                {
                    yield return string.Join(", ", line.ToArray());
                    line.Clear();
                    length = 0;
                    // The new line has no separator before its first reward, so the two characters
                    // are taken back out.
                    size -= 2;
                }
                line.Add(plugin.Style.Highlight(reward.Label) + part);
                length += size;
            }
            // Flushes the last, partly filled line; an empty reward list yields no lines at all.
            if (line.Count > 0)
                yield return string.Join(", ", line.ToArray());
        }

        /// <summary>
        /// What the configured commands cannot do, including a purchase that has no commands at all.
        /// </summary>
        private static List<string> Problems(StashEntry entry)
        {
            List<string> problems = new List<string>();
            // A purchase with no commands counts as a problem by itself, since claiming it would
            // give the player nothing.
            if (entry.Commands.Count == 0)
            {
                problems.Add("\"" + entry.ProductName + "\" has no delivery commands: set them in the dorraTro dashboard, in the product's Delivery tab, then give the purchase again");
            }
            foreach (string command in entry.Commands)
            {
                string problem = CommandProblem(command);
                if (problem != null)
                    problems.Add("delivery command \"" + Format.Clip(command, 80) + "\": " + problem);
            }
            return problems;
        }

        /// <summary>
        /// What is wrong with one delivery command, or null when it can run. Each command is checked the way it would be run, and
        /// the answer is put next to the command that is wrong instead of left for the moment it gives a purchase to a player.
        /// </summary>
        /// <remarks>
        /// Rocket commands run from any server, so a name that is there as well as in Unturned still runs, while only the cheat
        /// commands with nothing in Rocket behind them stop the sale on a server without cheats.
        /// </remarks>
        private static string CommandProblem(string command)
        {
            // Parsed the same way as in RunCommand: trimmed, leading slashes removed, and split on
            // spaces with empty parts dropped.
            string[] words = command.Trim().TrimStart('/').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return "the command is empty";
            string name = words[0];

            if (string.Equals(name, GroupService.CommandName, StringComparison.OrdinalIgnoreCase))
                return GroupService.ParseCommand(words.Skip(1).ToArray(), out string _, out string _, out long? _);

            // The command as Rocket runs it: when a plugin names the same command, that one is the one the server gives.
            IRocketCommand rocket = R.Commands.GetCommand(name);
            RocketCommandManager.RegisteredRocketCommand registered = rocket as RocketCommandManager.RegisteredRocketCommand;
            // A registered wrapper is unwrapped so that the type of the command inside it can be
            // tested.
            IRocketCommand inner = registered != null && registered.Command != null ? registered.Command : rocket;
            // A command whose inner type is UnturnedVanillaCommand stands for a game command, so
            // it falls through to the Unturned checks below, including the cheat rule.
            if (rocket != null && inner.GetType().Name != "UnturnedVanillaCommand")
            {
                // Delivery runs from the console, so only a command limited to player callers is
                // refused.
                if (rocket.AllowedCaller != AllowedCaller.Player)
                    return null;
                return "this Rocket command cannot run from the console";
            }

            // An Unturned command, the way Unturned runs it.
            Command game = Commander.commands.FirstOrDefault(item => string.Equals(item.command, name, StringComparison.OrdinalIgnoreCase));
            if (game == null)
                return "there is no such command on this server";
            // Compared by type name against CheatCommands, and only while cheats are off.
            if (!Provider.hasCheats && CheatCommands.Contains(game.GetType().Name))
                return "this Unturned command works only with cheats on, and they are off on this server; use a command of RocketMod or another plugin instead";
            return null;
        }

        /// <summary>
        /// The cheat commands of Unturned. Every other Unturned command works without cheats.
        /// </summary>
        private static readonly HashSet<string> CheatCommands = new HashSet<string>(StringComparer.Ordinal)
        {
            "CommandGive",
            "CommandVehicle",
            "CommandExperience",
            "CommandReputation",
            "CommandAnimal",
            "CommandFlag",
            "CommandQuest",
            "CommandDialogue",
            "CommandNpcEvent",
            "CommandRewardList",
            "CommandUnlockNpcAchievement",
            "CommandSetNpcSpawnId",
            "CommandToggleNpcCutsceneMode",
            "CommandDestroyDrivenVehicle",
            "CommandEnterAndDestroyNearestVehicle",
            "CommandExitAndDestroyDrivenVehicle"
        };

        /// <summary>
        /// Runs one command the way CommandProblem checked it. A text goes into failures for
        /// anything that did not run, and notices collects the group messages meant for the buyer.
        /// </summary>
        private void RunCommand(string command, StashEntry entry, List<string> failures, List<string> notices)
        {
            string line = command.Trim().TrimStart('/');
            // A blank command is passed over without counting as a failure; after this check,
            // words has at least one entry.
            if (line.Length == 0)
                return;
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (string.Equals(words[0], GroupService.CommandName, StringComparison.OrdinalIgnoreCase))
            {
                string player, group;
                long? lengthDays;
                string notice = null;
                // The ?? calls Grant only when parsing found no problem, so a parse error and a
                // refused grant each end up as one failure.
                string problem = GroupService.ParseCommand(words.Skip(1).ToArray(), out player, out group, out lengthDays)
                    ?? plugin.Groups.Grant(player, group, lengthDays, out notice);
                if (problem != null)
                {
                    failures.Add("command \"" + line + "\" (" + problem + ")");
                    return;
                }
                // The target player is compared with the purchase's player id as an exact string.
                if (player == entry.PlayerId)
                {
                    // The buyer gets the notice together with the rest of the purchase. Another player is reached only when they are online.
                    notices.Add(notice);
                    return;
                }
                UnturnedPlayer other = Caller.Online(player);
                if (other != null)
                    Say(other, notice, plugin.Style.Text);
                return;
            }

            try
            {
                // Rocket is tried first, with a console caller, and then Unturned's own command
                // list; false from both means that nothing handled the line.
                if (R.Commands.Execute(new ConsolePlayer(), line))
                    return;
                if (Commander.execute(CSteamID.Nil, line))
                    return;
                failures.Add("command \"" + line + "\" (no such command)");
            }
            catch (Exception error)
            {
                // One bad command does not stop the rest: the others deliver what they can, and the failures decide partial delivery.
                Log.Exception(error, "delivery command failed: " + line);
                failures.Add("command \"" + line + "\"");
            }
        }

        private static void Say(UnturnedPlayer player, string text, Color color)
        {
            Chat.Say(player.CSteamID, text, color);
        }
    }
}
