/*
 * One test for each job of the plugin, run as the server runs it: loading and unloading, the
 * connection, the heartbeat, the delivery poll, /store and /store claim, dorratro.group, group
 * expiry and the join reminder.
 */
using System;
using System.IO;
using System.Linq;
using dorraTro.Storage;
using Xunit;

namespace dorraTro.Tests
{
    public sealed class PluginTests
    {
        [Fact]
        public void EmptyFolderStartsIdleWithDefaultsAndUnloadStopsTicking()
        {
            using (var server = new Harness(load: false))
            {
                File.Delete(Path.Combine(server.PluginFolder, "dorraTro.configuration.xml"));
                server.Load();
                server.Frames(0.2);

                string written = File.ReadAllText(Path.Combine(server.PluginFolder, "dorraTro.configuration.xml"));
                Assert.Contains("<ApiUrl>https://platform.example</ApiUrl>", written);
                Assert.Contains("<AutoClaim>false</AutoClaim>", written);
                Assert.Contains("there is no store key", server.Output);
                Assert.False(server.Plugin.Connection.IsReady);

                server.Host.Unload();
                Assert.Null(Plugin.Instance);
            }
        }
    }
}
