/*
 * The rules of StoreConnection: which handshake answers it accepts, which server it then serves,
 * how long it waits after a refused handshake, and how a connection problem drops it.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace dorraTro.Tests
{
    /// <summary>
    /// Each test starts Harness with the store data or ServerId changed. It then runs frames until
    /// the plugin prints how it judged the handshake, or until the connection state changes.
    /// </summary>
    public sealed class ConnectionTests
    {
        /// <summary>
        /// Waits for the printed reason, then checks that the refused handshake leaves the
        /// connection not ready.
        /// </summary>
        static void Refused(Action<JsonObject> store, string serverId, string reason)
        {
            using (var server = new Harness(store, serverId: serverId))
            {
                server.Until(() => server.Output.Contains(reason));
                Assert.False(server.Plugin.Connection.IsReady);
            }
        }

        [Fact]
        public void HandshakeIsRefusedWhenItDoesNotFitThisServer()
        {
            Refused(data => data["apiVersion"] = "3.0", "washington", "the API speaks plugin contract 3.0");
            Refused(data => data["store"]["game"] = "rust", "washington", "the key belongs to a rust store");
            // The last two cases use a key bound to no server. An empty ServerId asks for one to
            // be set, and an unknown one lists the store's servers.
            Refused(data => data["keys"][0]["server"] = null, "", "the key serves every server of the store: set ServerId");
            Refused(data => data["keys"][0]["server"] = null, "texas", "the store has no server \"texas\". Servers of this store: washington, eu-west-2.");
        }

        [Fact]
        public void KeyBoundToAServerWinsOverTheConfiguredOne()
        {
            // The example's key is bound to washington, so that server is served and the
            // configured eu-west-2 is reported as ignored.
            using (var server = new Harness(serverId: "eu-west-2"))
            {
                server.Ready();
                Assert.Equal("washington", server.Plugin.Connection.ServerId);
                Assert.Contains("the configured server eu-west-2 is ignored", server.Output);
            }
        }

        [Fact]
        public void RefusedHandshakesAreRetriedAfterLongerWaits()
        {
            using (var server = new Harness(data => data["apiVersion"] = "3.0"))
            {
                // Counts the handshake requests by the printed request lines that contain the
                // handshake path.
                Func<int> handshakes = () => server.Output.Split('\n').Count(line => line.Contains("GET /v1/plugin/handshake"));
                server.Until(() => server.Output.Contains("plugin contract 3.0"));

                // After the first refusal the waits grow from 5 to 10 seconds. Ticking with a time
                // one second short must start no handshake, and one second past must start exactly
                // one.
                foreach (int wait in new[] { 5, 10 })
                {
                    int before = handshakes();
                    server.Plugin.Connection.Tick(DateTime.UtcNow.AddSeconds(wait - 1));
                    // Frames give a wrongly started request time to show up in the count before it
                    // is checked.
                    server.Frames(0.3);
                    Assert.Equal(before, handshakes());
                    server.Plugin.Connection.Tick(DateTime.UtcNow.AddSeconds(wait + 1));
                    server.Until(() => handshakes() == before + 1);
                    server.Frames(0.3);
                }
            }
        }

        [Fact]
        public void ConnectionProblemDropsTheHandshake()
        {
            using (var server = new Harness())
            {
                server.Ready();
                server.Store.Data.Keys.Clear();
                server.Join(Harness.Nelson, "Nelson");
                server.Until(() => !server.Plugin.Connection.IsReady);
                Assert.Contains("the API rejected the key", server.Plugin.Connection.Problem);
            }
        }
    }
}
