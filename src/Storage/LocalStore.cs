/*
 * Keeps the local store in one JSON file in the plugin's folder. A missing file is an empty store;
 * a file that cannot be read leaves the store unavailable, with the reason in Problem, and the file
 * as it is. Commit makes a change on a copy of the data, writes the copy to a temporary file that
 * then replaces the store file, and only after that takes the copy as the data, so a failed write
 * changes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace dorraTro.Storage
{
    /// <summary>What the plugin must not forget across restarts: the stash, the received deliveries and the timed groups.</summary>
    public sealed class LocalStore
    {
        private const string FileName = "dorraTro.store.json";

        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        private readonly string path;

        public LocalStore(string directory)
        {
            path = Path.Combine(directory, FileName);
            if (!File.Exists(path))
            {
                Data = new StoreData();
                return;
            }

            try
            {
                Data = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(path, Encoding.UTF8), Json);
                if (Data == null)
                {
                    throw new JsonException("the file is empty");
                }
            }
            catch (Exception error)
            {
                Data = new StoreData();
                Problem = "the local store " + path + " cannot be read (" + error.Message + "). Purchases are not taken in or given until it is repaired or moved away and the plugin is reloaded.";
            }
        }

        public bool IsAvailable
        {
            get { return Problem == null; }
        }

        /// <summary>Why the store is unavailable, null when it works.</summary>
        public string Problem { get; }

        public StoreData Data { get; private set; }

        /// <summary>
        /// Makes the change and keeps it on disk, or throws StorageException and keeps the data as
        /// it was.
        /// </summary>
        public void Commit(Action<StoreData> change)
        {
            if (!IsAvailable)
            {
                throw new StorageException(Problem);
            }

            StoreData copy = JsonConvert.DeserializeObject<StoreData>(JsonConvert.SerializeObject(Data, Json), Json);
            change(copy);

            string temporary = path + ".tmp";
            try
            {
                File.WriteAllText(temporary, JsonConvert.SerializeObject(copy, Json), Encoding.UTF8);
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                throw new StorageException("the local store " + path + " cannot be written (" + error.Message + "). Check the disk and the folder's permissions.", error);
            }

            Data = copy;
        }

        /// <summary>The player's purchases in stash order.</summary>
        public List<StashEntry> StashOf(string playerId)
        {
            return Data.Stash.Where(entry => entry.PlayerId == playerId).ToList();
        }

        public List<GroupGrant> GrantsOf(string playerId)
        {
            return Data.Groups.Where(grant => grant.PlayerId == playerId).ToList();
        }

        public bool WasReceived(string deliveryId)
        {
            return Data.Received.Any(item => item.Id == deliveryId);
        }
    }

    /// <summary>The local store could not be written; the message is for the operator.</summary>
    public sealed class StorageException : Exception
    {
        public StorageException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
