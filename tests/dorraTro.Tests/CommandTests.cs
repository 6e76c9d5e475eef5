/*
 * The rules of the commands: /store's listing, numbers and bare claim, and dorratro.group's
 * checks, extensions, permanent grants, members, ceiling and failed removals.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Rocket.API;
using Rocket.Core;
using Xunit;
using static dorraTro.Tests.Harness;

namespace dorraTro.Tests
{
    /// <summary>
    /// Players and the console issue commands through Rocket, as Harness.Chat and Harness.Console
    /// do. Results are checked in the printed output, in the plugin's storage and in Rocket's
    /// permission groups.
    /// </summary>
    public sealed class CommandTests
    {
        [Fact]
        public void StoreShowsEightPurchasesAndCountsTheRest()
        {
            // The example's deliveries are replaced by ten for Nelson, "Item 1" to "Item 10", each
            // with one say command.
            using (var server = new Harness(data => data["deliveries"] = new JsonArray(Enumerable.Range(1, 10).Select(i => (JsonNode)Purchase("dl_" + i, Nelson, "Item " + i, "say " + i)).ToArray())))
            {
                server.JoinAndStash(10);
                server.Chat(Nelson, "store");

                // The listing stops at entry 8, and the rest are counted: 10 purchases minus 8
                // shown leaves "2 more".
                Assert.Contains("<color=#FFC845>8</color>. <color=#5FC8FF>Item 8</color>", server.Output);
                Assert.DoesNotContain("Item 9", server.Output);
                Assert.Contains("...and <color=#FFC845>2</color> more.", server.Output);
            }
        }

        [Fact]
        public void ClaimNumbersBareClaimAndUnknownWords()
        {
            using (var server = new Harness())
            {
                // The example data leaves three purchases stashed, two of them Nelson's, so number
                // 3 is not one of his.
                server.JoinAndStash(3);
                server.Chat(Nelson, "store claim 3");
                Assert.Contains("There is no purchase number <color=#FFC845>3</color>.", server.Output);

                // With two purchases a bare claim lists them instead of giving one, so Nelson's
                // stash still holds 2.
                server.Chat(Nelson, "store claim");
                Assert.Contains("<color=#FFC845>2</color>. <color=#5FC8FF>VIP</color>", server.Output);
                Assert.Equal(2, server.Plugin.Storage.StashOf(Nelson).Count);

                // Cheats are switched on so Alice's delivery command can run. Her bare claim then
                // gives her single purchase, leaving her stash empty.
                SDG.Unturned.Provider.hasCheats = true;
                server.Chat(Alice, "store claim");
                Assert.Empty(server.Plugin.Storage.StashOf(Alice));

                // An unknown word after "store" answers the player with the command help.
                server.Chat(Alice, "store what");
                Assert.Contains("[chat to Alice] <b>Store commands:</b>", server.Output);
            }
        }

        [Fact]
        public void GroupCommandRefusesBadInput()
        {
            using (var server = new Harness())
            {
                // Each line fails a different check: a missing group, an id that is not a
                // SteamID64, a group Rocket does not have, and negative days. None of them adds
                // anyone to vip.
                server.Console("dorratro.group " + Nelson);
                server.Console("dorratro.group 123 vip");
                server.Console("dorratro.group " + Nelson + " admins");
                server.Console("dorratro.group " + Nelson + " vip -3");

                Assert.Contains("use dorratro.group <steamid64> <group> [days]", server.Output);
                Assert.Contains("\"123\" is not a SteamID64", server.Output);
                Assert.Contains("permission group \"admins\" does not exist", server.Output);
                Assert.Contains("days must be a whole number, not \"-3\"", server.Output);
                Assert.Empty(R.Permissions.GetGroup("vip").Members);
            }
        }

        [Fact]
        public void TimedGrantsAddUpAndAPermanentOneDropsTheRecord()
        {
            using (var server = new Harness())
            {
                // A second timed grant extends the first rather than replacing it: 3 days and then
                // 2 give one record ending about 5 days from now. The range allows one minute for
                // the time the commands took.
                server.Console("dorratro.group " + Nelson + " vip 3");
                server.Console("dorratro.group " + Nelson + " vip 2");
                Assert.InRange(server.Plugin.Storage.GrantsOf(Nelson).Single().ExpiresAt, DateTime.UtcNow.AddDays(5).AddMinutes(-1), DateTime.UtcNow.AddDays(5));

                // Without days the grant is permanent: the timed record is removed and Nelson
                // stays in vip.
                server.Console("dorratro.group " + Nelson + " vip");
                Assert.Empty(server.Plugin.Storage.GrantsOf(Nelson));
                Assert.Contains(Nelson, R.Permissions.GetGroup("vip").Members);
            }
        }

        [Fact]
        public void MemberKeepsTheGroupWithoutATime()
        {
            using (var server = new Harness())
            {
                // Nelson is put into vip through Rocket alone, with no grant record, and joins so
                // that the chat reply can reach him.
                R.Permissions.AddPlayerToGroup("vip", new RocketPlayer(Nelson));
                server.Join(Nelson, "Nelson");
                server.Console("dorratro.group " + Nelson + " vip 3");

                // A timed grant for a member who holds the group without a time adds no record and
                // tells him he keeps it permanently.
                Assert.Empty(server.Plugin.Storage.GrantsOf(Nelson));
                Assert.Contains("[chat to Nelson] You already have <color=#5FC8FF>VIP</color> permanently.", server.Output);
            }
        }

        [Fact]
        public void GrantEndsNoLaterThanTheCeiling()
        {
            using (var server = new Harness())
            {
                // int.MaxValue days would run past any real date, so the end is held at the
                // ceiling of 1 January 9000.
                server.Console("dorratro.group " + Nelson + " vip " + int.MaxValue);
                Assert.Equal(new DateTime(9000, 1, 1), server.Plugin.Storage.GrantsOf(Nelson).Single().ExpiresAt);
            }
        }

        [Fact]
        public void DueGrantThatRocketCannotRemoveStays()
        {
            using (var server = new Harness())
            {
                server.Console("dorratro.group " + Nelson + " vip 1");
                // Replacing Rocket's permissions file with a directory of the same name makes
                // Rocket fail to remove the player from the group.
                string permissions = Path.Combine(server.Folder, "Rocket", "Permissions.config.xml");
                File.Delete(permissions);
                Directory.CreateDirectory(permissions);
                // The grant is made due by moving its end one second into the past inside a
                // storage commit.
                server.Plugin.Storage.Commit(data => data.Groups[0].ExpiresAt = DateTime.UtcNow.AddSeconds(-1));
                server.Until(() => server.Output.Contains("could not remove " + Nelson + " from permission group vip"));

                // Because Rocket could not remove the player, the grant record is kept.
                Assert.Single(server.Plugin.Storage.GrantsOf(Nelson));
            }
        }
    }
}
