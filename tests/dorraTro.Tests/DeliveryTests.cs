/*
 * The rules of the delivery poll and of handing purchases over: what is only confirmed, what goes
 * back to the API, AutoClaim, full rounds, and what ClaimService does with a dead player and with
 * delivery commands that cannot run or fail.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using dorraTro.Storage;
using Rocket.Core;
using SDG.Unturned;
using Xunit;
using static dorraTro.Tests.Harness;

namespace dorraTro.Tests
{
    public sealed class DeliveryTests
    {
        [Fact]
        public void DeliveryReceivedBeforeIsOnlyConfirmed()
        {
            using (var server = new Harness())
            {
                // Recording dl_1001 as already received means the join stashes only two purchases.
                // dl_1001 is reported to the API as delivered without entering the stash again.
                server.Plugin.Storage.Commit(data => data.Received.Add(new ReceivedDelivery { Id = "dl_1001" }));
                server.JoinAndStash(2);
                server.Until(() => server.Delivery("dl_1001").Status == "delivered");
                Assert.DoesNotContain(server.Plugin.Storage.Data.Stash, entry => entry.DeliveryId == "dl_1001");
            }
        }

        [Fact]
        public void StorageFailureHandsTheNewPurchasesBackForAnotherTry()
        {
            using (var server = new Harness())
            {
                // A directory at the path of the store file's temporary copy makes saving fail
                // during the poll.
                Directory.CreateDirectory(Path.Combine(server.PluginFolder, "dorraTro.store.json.tmp"));
                server.Join(Nelson, "Nelson");
                // The purchases that could not be saved go back to the API as pending with the
                // save error, and nothing is kept in the stash.
                server.Until(() => server.Delivery("dl_1002").Attempts == 1);

                Assert.Equal("pending", server.Delivery("dl_1001").Status);
                Assert.Contains("could not save the purchase", server.Delivery("dl_1001").LastError);
                Assert.Empty(server.Plugin.Storage.Data.Stash);
            }
        }

        [Fact]
        public void AutoClaimGivesAtOnce()
        {
            using (var server = new Harness(autoClaim: true))
            {
                // Cheats are on so the VIP delivery command can run. With AutoClaim the purchase
                // is given on arrival, never stashed and never announced as new.
                Provider.hasCheats = true;
                server.Join(Nelson, "Nelson");
                server.Until(() => server.Output.Contains("You received <color=#5FC8FF>VIP</color>"));
                Assert.Empty(server.Plugin.Storage.StashOf(Nelson));
                Assert.DoesNotContain("New purchases", server.Output);
            }
        }

        [Fact]
        public void FullRoundIsFollowedByAnotherInTheSamePoll()
        {
            using (var server = new Harness(data => data["limits"]["claimBatch"] = 1))
            {
                // With a claim batch of one, every round that returns a purchase is full, so the
                // poll asks again in the same poll until a round comes back short. Five claim
                // requests cover the three purchases of both players.
                server.JoinAndStash(3);
                Assert.Equal(5, server.Output.Split('\n').Count(line => line.Contains("deliveries/claim")));
            }
        }

        [Fact]
        public void DeadPlayerStopsClaimAll()
        {
            using (var server = new Harness())
            {
                server.JoinAndStash(3);
                Provider.hasCheats = true;
                // Nelson is the only client, at index 0, and is made dead before claiming
                // everything.
                Provider.clients[0].isDead = true;
                server.Chat(Nelson, "store claim all");

                // Being dead stops the whole claim: both purchases stay, and the refusal is
                // printed once rather than once for each purchase.
                Assert.Equal(2, server.Plugin.Storage.StashOf(Nelson).Count);
                Assert.Single(server.Output.Split('\n'), line => line.Contains("You cannot claim purchases while dead."));
            }
        }

        [Fact]
        public void UnconfiguredPurchaseIsSkippedAndTheRestGiven()
        {
            using (var server = new Harness())
            {
                // Cheats stay off, as Harness leaves them. The Starter Kit's command cannot run,
                // so that purchase stays in the stash while VIP is given.
                server.JoinAndStash(3);
                server.Chat(Nelson, "store claim all");

                Assert.Equal("dl_1001", server.Plugin.Storage.StashOf(Nelson).Single().DeliveryId);
                Assert.Contains("Starter Kit</color> cannot be delivered yet", server.Output);
                Assert.Contains("this Unturned command works only with cheats on", server.Output);
                Assert.Contains("You received <color=#5FC8FF>VIP</color>", server.Output);
            }
        }

        [Fact]
        public void UnknownAndPlayerOnlyDeliveryCommandsAreReported()
        {
            // The purchase has one command this server does not have and one Rocket command that
            // cannot run from the console. It is still stashed, and each command's problem is
            // printed when it arrives.
            using (var server = new Harness(data => data["deliveries"] = new JsonArray(Purchase("dl_1", Nelson, "Odd", "nosuch 1", "store"))))
            {
                server.Join(Nelson, "Nelson");
                server.Until(() => server.Plugin.Storage.Data.Stash.Count == 1);
                Assert.Contains("delivery command \"nosuch 1\": there is no such command on this server", server.Output);
                Assert.Contains("delivery command \"store\": this Rocket command cannot run from the console", server.Output);
            }
        }

        [Fact]
        public void FailingCommandGivesAPartialDelivery()
        {
            using (var server = new Harness(data => data["deliveries"] = new JsonArray(Purchase("dl_1", Nelson, "Rank", "say hello", "dorratro.group " + Nelson + " vip 3"))))
            {
                server.JoinAndStash(1);
                // The permissions file becomes a directory, so the group command fails while the
                // say command still runs.
                string permissions = Path.Combine(server.Folder, "Rocket", "Permissions.config.xml");
                File.Delete(permissions);
                Directory.CreateDirectory(permissions);
                server.Chat(Nelson, "store claim 1");

                // A purchase whose commands only partly ran leaves the stash anyway and is
                // reported to the player as delivered only in part.
                Assert.Empty(server.Plugin.Storage.Data.Stash);
                Assert.Contains("[game] says to everyone: hello", server.Output);
                Assert.Contains("Part of <color=#5FC8FF>Rank</color> could not be delivered", server.Output);
                Assert.Contains("was delivered only in part", server.Output);
            }
        }
    }
}
