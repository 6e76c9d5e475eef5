/*
 * The rules of the local store, which every purchase passes through, and of the time left that
 * /store shows.
 */
using System;
using System.IO;
using dorraTro.Storage;
using dorraTro.Utils;
using Xunit;
using static dorraTro.Tests.Harness;

namespace dorraTro.Tests
{
    /// <summary>
    /// Each test works directly on the LocalStore or on Format, with the harness supplying the
    /// plugin folder.
    /// </summary>
    public sealed class StorageTests
    {
        [Fact]
        public void FailedWriteLeavesTheDataAsItWas()
        {
            using (var server = new Harness())
            {
                LocalStore storage = server.Plugin.Storage;
                storage.Commit(data => data.Received.Add(new ReceivedDelivery { Id = "dl_1" }));
                // A directory placed at the temporary file's path makes the next write fail.
                Directory.CreateDirectory(Path.Combine(server.PluginFolder, "dorraTro.store.json.tmp"));

                // The failed commit throws a StorageException instead of changing the data that
                // stays in memory.
                var error = Assert.Throws<StorageException>(() => storage.Commit(data => data.Received.Add(new ReceivedDelivery { Id = "dl_2" })));
                Assert.Contains("cannot be written", error.Message);
                // dl_1 is still there and dl_2 is not, so a failed write rolls back the change the
                // commit made.
                Assert.True(storage.WasReceived("dl_1"));
                Assert.False(storage.WasReceived("dl_2"));
            }
        }

        [Fact]
        public void UnreadableFileLeavesTheStoreUnavailableAndTheFileUntouched()
        {
            using (var server = new Harness(load: false))
            {
                string file = Path.Combine(server.PluginFolder, "dorraTro.store.json");
                // This JSON is cut off after an open bracket, so reading the store fails when the
                // plugin loads.
                File.WriteAllText(file, "{\"Stash\": [");
                server.Load();
                server.Join(Nelson, "Nelson");
                server.Chat(Nelson, "store");

                Assert.False(server.Plugin.Storage.IsAvailable);
                Assert.Contains("cannot be read", server.Output);
                Assert.Contains("[chat to Nelson] Purchases are unavailable right now.", server.Output);
                // Once the store is unavailable, every commit throws. The last check shows the bad
                // file is left byte for byte as it was.
                Assert.Throws<StorageException>(() => server.Plugin.Storage.Commit(data => data.Stash.Clear()));
                Assert.Equal("{\"Stash\": [", File.ReadAllText(file));
            }
        }

        [Fact]
        public void RemainingTimeAtItsThreeSizes()
        {
            using (var server = new Harness())
            {
                // Days and hours are shown, and the 30 minutes are dropped. One hour exactly gives
                // "1h 0m". 59m 59s gives "59m", which shows that seconds are cut off, not rounded.
                Assert.Equal("2d 5h", Format.Remaining(new TimeSpan(2, 5, 30, 0)));
                Assert.Equal("1h 0m", Format.Remaining(TimeSpan.FromHours(1)));
                Assert.Equal("59m", Format.Remaining(new TimeSpan(0, 59, 59)));
            }
        }
    }
}
