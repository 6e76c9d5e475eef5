/*
 * One test for each job of the plugin, run as the server runs it: loading and unloading, the
 * connection, the heartbeat, the delivery poll, /store, /store claim, dorratro.group, group expiry
 * and the join reminder.
 */
using System;
using System.IO;
using System.Linq;
using Rocket.Core;
using Xunit;
using static dorraTro.Tests.Harness;

namespace dorraTro.Tests
{
    /// <summary>
    /// Each test builds its own Harness in a using block, so every test gets its own plugin folder
    /// and server, and they share no state.
    /// </summary>
    public sealed class PluginTests
    {
        /// <summary>
        /// With no configuration file present, loading must write one out with the defaults.
        /// Without a store key, the plugin only reports that fact and the connection never becomes
        /// ready.
        /// </summary>
        [Fact]
        public void EmptyFolderStartsIdleWithTheDefaults()
        {
            // load: false holds back the first load, so the file can be removed before the plugin
            // ever reads it.
            using (var server = new Harness(load: false))
            {
                // The file is deleted before Load, so the file checked below can only have been
                // written by the plugin itself.
                File.Delete(Path.Combine(server.PluginFolder, "dorraTro.configuration.xml"));
                server.Load();
                // Frames runs the server loop for a short while, so any startup work the plugin
                // schedules has a chance to happen before the checks.
                server.Frames(0.2);

                string written = File.ReadAllText(Path.Combine(server.PluginFolder, "dorraTro.configuration.xml"));
                Assert.Contains("<ApiUrl>https://platform.example</ApiUrl>", written);
                Assert.Contains("<AutoClaim>false</AutoClaim>", written);
                Assert.Contains("there is no store key", server.Output);
                Assert.False(server.Plugin.Connection.IsReady);
            }
        }

        /// <summary>
        /// A key found only in the dorratro.json file must end up in the XML configuration.
        /// Unloading must then clear the instance, cancel the lifetime token and drop the API
        /// client.
        /// </summary>
        [Fact]
        public void LegacyFileMovesIntoTheConfigurationAndUnloadStopsEverything()
        {
            // The key and server id are both empty, so the only key the plugin can pick up is the
            // one in the JSON file written next.
            using (var server = new Harness(key: "", serverId: "", load: false))
            {
                File.WriteAllText(Path.Combine(server.PluginFolder, "dorratro.json"), "{\"key\":\"" + Key + "\",\"server\":\"washington\"}");
                server.Load();
                server.Ready();
                // This check runs after Ready. By then the key copied from the JSON file is in the
                // saved configuration.
                Assert.Contains("<Key>" + Key + "</Key>", File.ReadAllText(Path.Combine(server.PluginFolder, "dorraTro.configuration.xml")));

                // The reference is kept here because Plugin.Instance is expected to be null once
                // the plugin unloads.
                Plugin plugin = server.Plugin;
                server.Host.Unload();
                Assert.Null(Plugin.Instance);
                Assert.True(plugin.Lifetime.IsCancellationRequested);
                Assert.Null(plugin.Connection.Api);
            }
        }

        /// <summary>
        /// The first block uses the harness's own key and expects the server id to come back from
        /// the handshake. The second block uses a key the API does not know and expects a refusal.
        /// </summary>
        [Fact]
        public void HandshakeIsAcceptedForTheKeyAndRefusedForAnUnknownOne()
        {
            using (var server = new Harness())
            {
                server.Ready();
                Assert.Equal("washington", server.Plugin.Connection.ServerId);
            }

            using (var server = new Harness(key: "adk_live_0123456789abcdef_" + new string('0', 48)))
            {
                // The expected log line holds only a shortened form of the key, ending in "...",
                // and not the whole key.
                server.Until(() => server.Output.Contains("the API rejected the key adk_0123456789abcdef_..."));
                Assert.False(server.Plugin.Connection.IsReady);
            }
        }

        [Fact]
        public void HeartbeatReportsTheServerAfterTheHandshake()
        {
            using (var server = new Harness())
            {
                // The first server's Status stays null until a heartbeat reaches the store, so
                // waiting for a non-null value means waiting for the first heartbeat.
                server.Until(() => server.Store.Data.Servers[0].Status != null);
                Assert.Equal(Plugin.Version, server.Store.Data.Servers[0].Status.PluginVersion);
                Assert.Equal(24, server.Store.Data.Servers[0].Status.MaxPlayers);
            }
        }

        /// <summary>
        /// After one poll, a delivery that has commands is stashed and confirmed as delivered. A
        /// delivery without commands is reported as failed and kept out of the stash.
        /// </summary>
        [Fact]
        public void PollStashesConfirmsAndAnnouncesAndHandsBackWhatHasNoCommands()
        {
            using (var server = new Harness())
            {
                server.JoinAndStash(3);
                server.Until(() => server.Delivery("dl_1003").Status == "delivered" && server.Delivery("dl_1004").Status == "failed");

                // Zero attempts shows the delivery without commands was handed back as it was, not
                // retried.
                Assert.Equal(0, server.Delivery("dl_1004").Attempts);
                Assert.DoesNotContain(server.Plugin.Storage.Data.Stash, entry => entry.DeliveryId == "dl_1004");
                // The announcement counts 2 new purchases, the ones that landed in the stash.
                Assert.Contains("[chat to Nelson] New purchases: <color=#FFC845>2</color>", server.Output);
                Assert.Contains("Mystery Box</color> cannot be delivered yet", server.Output);
            }
        }

        [Fact]
        public void StoreListsNumberedPurchasesAndRunningPrivileges()
        {
            using (var server = new Harness())
            {
                server.JoinAndStash(3);
                // This grants three days of vip. Format.Remaining truncates, so a few seconds
                // later the time left reads "2d 23h" rather than "3d 0h".
                server.Console("dorratro.group " + Nelson + " vip 3");
                server.Chat(Nelson, "store");

                Assert.Contains("[chat to Nelson] <color=#FFC845>1</color>. <color=#5FC8FF>Starter Kit</color>", server.Output);
                Assert.Contains("[chat to Nelson] <color=#FFC845>2</color>. <color=#5FC8FF>VIP</color> (30 days)", server.Output);
                Assert.Contains("<color=#5FC8FF>VIP</color> is active until", server.Output);
                Assert.Contains("<color=#FFC845>2d 23h</color> left", server.Output);
            }
        }

        [Fact]
        public void ClaimByNumberAndAllRunTheDeliveryCommands()
        {
            using (var server = new Harness())
            {
                server.JoinAndStash(3);
                // Number 2 is the VIP entry in the numbered /store list, and claiming it puts
                // Nelson into the vip group.
                server.Chat(Nelson, "store claim 2");
                Assert.Contains(Nelson, R.Permissions.GetGroup("vip").Members);

                SDG.Unturned.Provider.hasCheats = true;
                // "all" claims whatever is left in the stash. Afterwards the stash is empty, and
                // both delivery ids are recorded as received.
                server.Chat(Nelson, "store claim all");
                Assert.Contains("[game] gives an item: " + Nelson + " 363 1", server.Output);
                Assert.Empty(server.Plugin.Storage.StashOf(Nelson));
                // Exactly two received records for the two ids means the claims were recorded
                // without extra copies.
                Assert.Equal(2, server.Plugin.Storage.Data.Received.Count(item => item.Id == "dl_1001" || item.Id == "dl_1002"));
            }
        }

        [Fact]
        public void GroupCommandGrantsATimedGroup()
        {
            using (var server = new Harness())
            {
                // The group is given as "VIP" but stored as "vip", so group names are matched
                // without regard to case.
                server.Console("dorratro.group " + Alice + " VIP 30");

                Assert.Contains(Alice, R.Permissions.GetGroup("vip").Members);
                var grant = server.Plugin.Storage.GrantsOf(Alice).Single();
                Assert.Equal("vip", grant.GroupId);
                // The expiry must fall within the minute before now plus 30 days, which leaves
                // room for the time the command itself takes.
                Assert.InRange(grant.ExpiresAt, DateTime.UtcNow.AddDays(30).AddMinutes(-1), DateTime.UtcNow.AddDays(30));
                // The membership must also reach Rocket's permissions file on disk, not only the
                // copy in memory.
                Assert.Contains("<Member>" + Alice + "</Member>", File.ReadAllText(Path.Combine(server.Folder, "Rocket", "Permissions.config.xml")));
            }
        }

        [Fact]
        public void DueGroupIsTakenAwayAndThePlayerTold()
        {
            // The callback empties the deliveries in the harness's data, so no polled purchase
            // mixes with the groups under test.
            using (var server = new Harness(data => data["deliveries"] = new System.Text.Json.Nodes.JsonArray()))
            {
                // This player never joins, so it shows that expiry also removes a player who is
                // offline.
                const string Offline = "76561198000000003";
                server.Join(Alice, "Alice");
                server.Console("dorratro.group " + Offline + " vip 1");
                server.Console("dorratro.group " + Alice + " vip 1");
                // Backdating every grant by one second makes all of them due on the next expiry
                // check.
                server.Plugin.Storage.Commit(data => data.Groups.ForEach(grant => grant.ExpiresAt = DateTime.UtcNow.AddSeconds(-1)));
                server.Until(() => server.Plugin.Storage.Data.Groups.Count == 0);

                Assert.DoesNotContain(Offline, R.Permissions.GetGroup("vip").Members);
                Assert.DoesNotContain(Alice, R.Permissions.GetGroup("vip").Members);
                // Only Alice is online, and she is the only one whose expiry message is checked.
                Assert.Contains("[chat to Alice] Your <color=#5FC8FF>VIP</color> privilege has expired.", server.Output);
            }
        }

        [Fact]
        public void PlayerJoiningWithPurchasesWaitingIsReminded()
        {
            using (var server = new Harness())
            {
                server.JoinAndStash(3);
                // Nelson disconnects and joins again with the stash still holding his two
                // purchases, so the join itself must trigger the reminder.
                SDG.Unturned.Provider.Disconnect(new Steamworks.CSteamID(ulong.Parse(Nelson)));
                server.Join(Nelson, "Nelson");
                server.Until(() => server.Output.Contains("[chat to Nelson] Purchases waiting for you: <color=#FFC845>2</color>."));
            }
        }
    }
}
