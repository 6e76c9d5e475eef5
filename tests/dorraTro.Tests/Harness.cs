/*
 * Runs the plugin for one test the way the server stand-in does: a temporary server folder with
 * the plugin's configuration and Rocket's groups, the store API stand-in on a free 127.0.0.1 port
 * with the example data (which a test may change first), the plugin loaded through PluginHost,
 * frames run until a condition holds, and everything printed captured in Output.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Rocket.API;
using Rocket.Core;
using Rocket.Core.Plugins;
using Rocket.Unturned.Player;
using SDG.Unturned;
using StoreApi;
using Steamworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dorraTro.Tests
{
    internal sealed class Harness : IDisposable
    {
        public const string Nelson = "76561198000000001";
        public const string Alice = "76561198000000002";
        public const string Key = "adk_live_9924774a1ae12b55_5da16d71ffcc1de50b1ed5e4536c69dd23439b3371ca65f9";

        readonly StringWriter output = new StringWriter();
        readonly TextWriter synchronized;
        readonly TextWriter console = System.Console.Out;
        readonly WebApplication api;

        /// <summary>
        /// <paramref name="store"/> changes the example store data before the API reads it;
        /// <paramref name="load"/> false leaves the plugin for the test to load.
        /// </summary>
        public Harness(Action<JsonObject> store = null, string key = Key, string serverId = "washington", bool autoClaim = false, bool load = true)
        {
            synchronized = TextWriter.Synchronized(output);
            System.Console.SetOut(synchronized);
            Provider.clients.Clear();
            Provider.hasCheats = false;

            Folder = Path.Combine(Path.GetTempPath(), "dorratro-" + Guid.NewGuid().ToString("N"));
            PluginFolder = Path.Combine(Folder, "Rocket", "Plugins", "dorraTro");
            Directory.CreateDirectory(PluginFolder);
            File.Copy("Permissions.config.xml", Path.Combine(Folder, "Rocket", "Permissions.config.xml"));

            JsonObject data = JsonNode.Parse(File.ReadAllText("store.json")).AsObject();
            store?.Invoke(data);
            string dataFile = Path.Combine(Folder, "store.json");
            File.WriteAllText(dataFile, data.ToJsonString());
            Store = StoreState.Read(dataFile);
            ApiUrl = "http://127.0.0.1:" + FreePort();
            api = Program.Create(Store, ApiUrl);
            api.StartAsync().Wait();

            File.WriteAllText(Path.Combine(PluginFolder, "dorraTro.configuration.xml"),
                "<Configuration><ApiUrl>" + ApiUrl + "</ApiUrl><Key>" + key + "</Key><ServerId>" + serverId
                + "</ServerId><AutoClaim>" + (autoClaim ? "true" : "false") + "</AutoClaim></Configuration>");
            if (load)
            {
                Load();
            }
        }

        public string Folder { get; }
        public string PluginFolder { get; }
        public string ApiUrl { get; }
        public StoreState Store { get; }
        public PluginHost Host { get; private set; }

        public Plugin Plugin
        {
            get { return Plugin.Instance; }
        }

        public string Output
        {
            get
            {
                lock (synchronized)
                {
                    return output.ToString();
                }
            }
        }

        public void Load()
        {
            Host = new PluginHost(Folder, typeof(Plugin).Assembly);
        }

        /// <summary>Runs frames until <paramref name="done"/> holds, failing after a deadline.</summary>
        public void Until(Func<bool> done, double seconds = 10)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Host.Frame();
                if (done())
                {
                    return;
                }

                Assert.True(DateTime.UtcNow < deadline, "gave up waiting; the output was:\n" + Output);
                Thread.Sleep(20);
            }
        }

        /// <summary>Runs frames for a while, for what must not happen.</summary>
        public void Frames(double seconds)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                Host.Frame();
            }
        }

        public void Join(string playerId, string name)
        {
            Provider.Connect(new CSteamID(ulong.Parse(playerId)), name);
        }

        /// <summary>The player types a chat command, such as "store claim 1".</summary>
        public void Chat(string playerId, string line)
        {
            Assert.True(R.Commands.Execute(UnturnedPlayer.FromCSteamID(new CSteamID(ulong.Parse(playerId))), line));
        }

        public void Console(string line)
        {
            Assert.True(R.Commands.Execute(new ConsolePlayer(), line));
        }

        public DeliveryEntry Delivery(string id)
        {
            return Store.Data.Deliveries.Single(item => item.Id == id);
        }

        /// <summary>Runs frames until the handshake is accepted.</summary>
        public void Ready()
        {
            Until(() => Plugin.Connection.IsReady);
        }

        /// <summary>A purchase for the store data, on the example's server.</summary>
        public static JsonObject Purchase(string id, string player, string product, params string[] commands)
        {
            return new JsonObject
            {
                ["id"] = id,
                ["orderId"] = "ord_" + id,
                ["server"] = "washington",
                ["player"] = player,
                ["product"] = new JsonObject { ["id"] = "prd_" + id, ["name"] = product },
                ["commands"] = new JsonArray(commands.Select(command => (JsonNode)command).ToArray())
            };
        }

        /// <summary>Joins the example's players and waits until their purchases are stashed.</summary>
        public void JoinAndStash(int stashed)
        {
            Join(Nelson, "Nelson");
            Join(Alice, "Alice");
            Until(() => Plugin.Storage.Data.Stash.Count == stashed);
        }

        public void Dispose()
        {
            Host?.Unload();
            api.StopAsync().Wait();
            System.Console.SetOut(console);
            Directory.Delete(Folder, true);
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
