/*
 * Runs the purchase poll from the game tick. Tick decides when to poll and takes a snapshot of the
 * online players, ClaimAsync claims their purchases in chunks off the main thread, and Accept
 * takes the result in. Accept writes every new purchase to the stash together with its received
 * record in one commit, and queues its confirmation only after that commit succeeds; purchases
 * that could not be stored, or that have no commands, are released instead. Report then sends the
 * confirmations and releases in one background task. The polling flag keeps a single poll in
 * flight, and lastPollError makes both the start and the end of a run of failures log once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Rocket.Core.Plugins;
using Rocket.Unturned.Player;
using SDG.Unturned;
using dorraTro.Api;
using dorraTro.Storage;
using dorraTro.Utils;
using Steamworks;

namespace dorraTro.Services
{
    /// <summary>
    /// Polls the API for purchases and hands them in. Every request runs off the main thread; the result is picked up once the
    /// game loop is back, and the stash is written there before anything is confirmed back, so a crash in between only makes
    /// the purchase come again after the lease ends instead of arriving twice.
    /// </summary>
    internal sealed class DeliveryService
    {
        /// <summary>A player with more offered purchases than one claim may take is claimed again, but only a few times a poll.</summary>
        private const int MaxRoundsPerChunk = 5;

        /// <summary>A batch of claimed purchases, with the API's answer on the request that failed.</summary>
        private sealed class ClaimBatch
        {
            /// <summary>
            /// Set when an ApiException ended claiming; the results gathered before it are still
            /// kept and accepted.
            /// </summary>
            public ApiException Error;
            /// <summary>
            /// One entry for each claim round that returned items, each with its own claim token.
            /// </summary>
            public readonly List<ClaimResult> Results = new List<ClaimResult>();
        }

        /// <summary>
        /// One claimed purchase. <see cref="Entry"/> is set when the purchase is new to this server, so it is stored, given and
        /// confirmed from there; otherwise only the receive is settled with the API.
        /// </summary>
        private sealed class Handover
        {
            public Handover(string deliveryId, string claimToken, StashEntry entry)
            {
                DeliveryId = deliveryId;
                ClaimToken = claimToken;
                Entry = entry;
            }

            public string DeliveryId { get; }
            public string ClaimToken { get; }
            /// <summary>
            /// Null for a confirm-only handover and for a release.
            /// </summary>
            public StashEntry Entry { get; }
            /// <summary>
            /// Passed to FailAsync; it is set to false only for a purchase released because it has
            /// no commands.
            /// </summary>
            public bool Retry { get; set; } = true;
            /// <summary>
            /// Sent with a release and not used for confirmations.
            /// </summary>
            public string Reason { get; set; }
        }

        private readonly Plugin plugin;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first Tick polls at once.
        /// </summary>
        private DateTime nextPollAt;
        /// <summary>
        /// True from the start of a background claim until Accept or the error handler clears it,
        /// so the ticks in between do nothing.
        /// </summary>
        private bool polling;
        /// <summary>
        /// Non-null while polls keep failing, holding the text of the latest failure.
        /// </summary>
        private string lastPollError;

        public DeliveryService(Plugin plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>Looks for purchases soon instead of waiting for the next scheduled poll, e.g. after a player joins or the link is restored.</summary>
        public void PollSoon()
        {
            // Only brings the poll forward: a poll that is already due sooner, or overdue, is left
            // as it is.
            DateTime soon = DateTime.UtcNow.AddSeconds(3);
            if (nextPollAt > soon)
                nextPollAt = soon;
        }

        public void Tick(DateTime now)
        {
            if (polling || now < nextPollAt)
                return;

            StoreConnection connection = plugin.Connection;
            if (!connection.IsReady || !connection.Can("deliveries:write"))
            {
                // Re-checked soon instead of after a full poll interval.
                nextPollAt = now.AddSeconds(5);
                return;
            }
            // Without working storage nothing claimed could be kept, so no claim is even
            // requested.
            if (!plugin.Storage.IsAvailable)
            {
                nextPollAt = now.AddSeconds(5);
                return;
            }
            PollingSettings settings = connection.Handshake.Polling;
            // The next poll is set before claiming starts. With no polling settings the interval
            // is 15 seconds, and any value under 5, such as 2, becomes 5.
            nextPollAt = now.AddSeconds(Math.Max(5, settings == null ? 15 : settings.DeliveriesSeconds));

            // Only ask about the players who are here. The list is read on the main thread, where the game keeps it.
            List<string> players = Provider.clients.Select(client => client.playerID.steamID.m_SteamID.ToString(CultureInfo.InvariantCulture)).Distinct().ToList();
            // With nobody online no request is made, and the next try waits for the full interval.
            if (players.Count == 0)
                return;

            polling = true;
            ApiClient api = connection.Api;
            string server = connection.ServerId;
            // Clamped to 1 to 200 players per request and 1 to 50 purchases per round; for
            // example, a limit of 0 becomes 1 and a limit of 80 becomes 50.
            int chunkSize = Math.Max(1, Math.Min(200, connection.Limits.ClaimPlayers));
            int limit = Math.Max(1, Math.Min(50, connection.Limits.ClaimBatch));
            // The api, server id and player list are captured here for the background work. Accept
            // receives the result, and the error handler clears polling for any exception that
            // ClaimAsync does not catch.
            Background.Run(
                plugin.Lifetime,
                cancellation => ClaimAsync(api, server, players, chunkSize, limit, cancellation),
                Accept,
                error =>
                {
                    polling = false;
                    lastPollError = error.Message;
                    Log.Exception(error, "checking for purchases failed");
                });
        }

        /// <summary>
        /// Claims for every chunk of players off the main thread. A player with more offered purchases than one response may hold
        /// is claimed again; a failing chunk is kept for the poll that follows.
        /// </summary>
        private static async Task<ClaimBatch> ClaimAsync(ApiClient api, string server, List<string> players, int chunkSize, int limit, CancellationToken cancellation)
        {
            ClaimBatch batch = new ClaimBatch();
            try
            {
                // Example: 450 players in chunks of 200 give requests for 200, 200 and 50 players.
                for (int offset = 0; offset < players.Count; offset += chunkSize)
                {
                    List<string> chunk = players.GetRange(offset, Math.Min(chunkSize, players.Count - offset));
                    // At most five rounds per chunk, so with a limit of 50 a chunk yields at most
                    // 250 purchases in one poll.
                    for (int round = 0; round < MaxRoundsPerChunk; round++)
                    {
                        ClaimResult result = await api.ClaimAsync(new ClaimRequest
                        {
                            Server = server,
                            Players = chunk,
                            Limit = limit
                        }, cancellation).ConfigureAwait(false);
                        // No token or no items means that nothing more is waiting for this chunk.
                        if (string.IsNullOrEmpty(result.ClaimToken) || result.Items == null || result.Items.Count == 0)
                            break;
                        batch.Results.Add(result);
                        // A round shorter than the limit means the queue is drained; a full round
                        // may have more behind it.
                        if (result.Items.Count < limit)
                            break;
                    }
                }
            }
            catch (ApiException error)
            {
                // The catch sits outside both loops, so an API failure ends all remaining chunks
                // and rounds, while what was already claimed is still returned.
                batch.Error = error;
            }
            return batch;
        }

        /// <summary>
        /// Takes the claimed purchases into the stash on the main thread, in one write, then hands back what could not be stored,
        /// tells the players, and settles what was taken with the API. A purchase that cannot be taken in goes back at once
        /// instead of waiting out the lease.
        /// </summary>
        private void Accept(ClaimBatch batch)
        {
            // Cleared first, so the next due Tick can poll again.
            polling = false;
            DateTime now = DateTime.UtcNow;
            List<Handover> confirmations = new List<Handover>();
            List<Handover> fresh = new List<Handover>();
            List<Handover> releases = new List<Handover>();
            // Drops a purchase that appears in more than one round or twice in one round.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (ClaimResult result in batch.Results)
            {
                foreach (Delivery delivery in result.Items)
                {
                    if (delivery == null || string.IsNullOrEmpty(delivery.Id) || !seen.Add(delivery.Id))
                        continue;
                    if (plugin.Storage.WasReceived(delivery.Id))
                    {
                        // Taken in by an earlier poll; only the confirmation was left out, and a repeated one is safe.
                        confirmations.Add(new Handover(delivery.Id, result.ClaimToken, null));
                        continue;
                    }
                    StashEntry entry = StashEntry.FromDelivery(delivery, now);
                    if (entry.Commands.Count == 0)
                    {
                        // Nothing here runs a command, so leaving it in the stash would only make the buyer wait. The API is told
                        // that the purchase was not delivered and is not to be offered again.
                        releases.Add(new Handover(delivery.Id, result.ClaimToken, null)
                        {
                            Reason = "The product has no delivery commands. Set them in the product's Delivery tab and give the product to the player again.",
                            Retry = false
                        });
                        Log.Warning("purchase " + delivery.Id + " (" + entry.ProductId + ") of player " + entry.PlayerId + " went back to dorraTro as not delivered: \"" + entry.ProductName + "\" has no delivery commands. Set them in the dorraTro dashboard and give the product again.");
                        // The buyer is told only when online; either way, the purchase is not
                        // stashed.
                        UnturnedPlayer waiting = Caller.Online(entry.PlayerId);
                        if (waiting != null)
                            Chat.Say(waiting.CSteamID, plugin.Translate("claim_not_configured", plugin.Claims.Label(entry)), plugin.Style.Error);
                        continue;
                    }
                    fresh.Add(new Handover(delivery.Id, result.ClaimToken, entry));
                }
            }

            if (fresh.Count > 0)
            {
                try
                {
                    // All new purchases and their received records go in one write, so either all
                    // of them are kept or none are.
                    plugin.Storage.Commit(data =>
                    {
                        foreach (Handover item in fresh)
                        {
                            data.Stash.Add(item.Entry);
                            data.Received.Add(new ReceivedDelivery { Id = item.DeliveryId, ReceivedAt = now });
                        }
                    });
                    // Queued for confirmation only after the commit has returned.
                    confirmations.AddRange(fresh);
                    // Only purchases that were stored are announced.
                    Announce(fresh.Select(item => item.Entry).ToList());
                }
                catch (StorageException error)
                {
                    // Nothing here stored, so nothing here may be confirmed: the purchases go back to the API and are offered again.
                    Log.Error(error.Message + " " + fresh.Count + " purchase(s) go back to the API and are offered again later.");
                    // Released with Retry left true, so the API offers them again.
                    foreach (Handover item in fresh)
                        releases.Add(new Handover(item.DeliveryId, item.ClaimToken, null)
                        {
                            Reason = "The game server could not save the purchase: " + error.Message
                        });
                }
            }

            // Report runs before the error handling below, so purchases claimed before a failure
            // are still settled.
            Report(confirmations, releases);

            if (batch.Error != null)
            {
                plugin.Connection.Observe(batch.Error);
                // Logged only on the first failure of a run; later failures only update the stored
                // text.
                if (lastPollError == null)
                    Log.Warning("checking for purchases failed: " + batch.Error.Describe().TrimEnd('.') + ". The plugin keeps trying and says when it works again.");
                lastPollError = batch.Error.Describe();
                return;
            }
            // Recovery is logged once, on the first successful poll after failures.
            if (lastPollError != null)
            {
                lastPollError = null;
                Log.Info("checking for purchases works again.");
            }
        }

        /// <summary>Gives the new purchases out when they can be given, and tells the buyer about the rest.</summary>
        private void Announce(List<StashEntry> entries)
        {
            foreach (StashEntry entry in entries)
            {
                // Problems are only logged here. Such entries stay in the stash and still go to
                // ClaimAll, where Hand skips them and tells the player.
                string problem = plugin.Claims.Diagnose(entry);
                if (problem != null)
                    Log.Warning("purchase " + entry.DeliveryId + " (" + entry.ProductId + ") of player " + entry.PlayerId + " is waiting to be claimed, but cannot be delivered yet: " + problem + ".");
            }

            // Grouped by buyer, so each online player gets one message or one ClaimAll run; buyers
            // who are not online are skipped, and their purchases wait in the stash.
            foreach (IGrouping<string, StashEntry> group in entries.GroupBy(entry => entry.PlayerId))
            {
                UnturnedPlayer player = Caller.Online(group.Key);
                if (player == null)
                    continue;

                // The player's pending join reminder is cancelled before they are told or given
                // their purchases.
                plugin.CancelJoinReminder(group.Key);
                if (plugin.Configuration.Instance.AutoClaim)
                {
                    plugin.Claims.ClaimAll(player, group.ToList());
                    continue;
                }

                Chat.Say(
                    player.CSteamID,
                    plugin.Translate("purchases_new", plugin.Style.Accent(group.Count()), plugin.Style.Accent("/store")),
                    plugin.Style.Success);
            }
        }

        /// <summary>
        /// Confirms handed-over purchases and gives back the ones that were not, in one request off the main thread. A failed
        /// confirm or release is logged, and the API settles it when the lease runs out.
        /// </summary>
        private void Report(List<Handover> confirmations, List<Handover> releases)
        {
            // With nothing to settle, no background work is started.
            if (confirmations.Count == 0 && releases.Count == 0)
                return;
            ApiClient api = plugin.Connection.Api;

            Background.Run(
                plugin.Lifetime,
                async cancellation =>
                {
                    List<string> problems = new List<string>();
                    // Confirmations are sent one at a time and all before any release, within this
                    // single task.
                    foreach (Handover item in confirmations)
                    {
                        try
                        {
                            await api.CompleteAsync(item.DeliveryId, item.ClaimToken, cancellation).ConfigureAwait(false);
                        }
                        catch (ApiException error) when (error.Code == "claim_lost")
                        {
                            // The lease ran out and the purchase went back to the queue.
                        }
                        catch (ApiException error)
                        {
                            problems.Add("confirm purchase " + item.DeliveryId + ": " + error.Describe());
                        }
                    }
                    foreach (Handover item in releases)
                    {
                        try
                        {
                            await api.FailAsync(item.DeliveryId, item.ClaimToken, item.Reason, item.Retry, cancellation).ConfigureAwait(false);
                        }
                        catch (ApiException error) when (error.Code == "claim_lost" || error.Code == "delivery_closed")
                        {
                            // Already back in the queue, or already settled.
                        }
                        catch (ApiException error)
                        {
                            problems.Add("hand back purchase " + item.DeliveryId + ": " + error.Describe());
                        }
                    }
                    // Only ApiExceptions are collected; any other exception goes to the error
                    // handler, and the requests after it are not sent.
                    return problems;
                },
                problems =>
                {
                    foreach (string problem in problems)
                        Log.Warning("could not " + problem + ". The API offers it again when the lease ends, and it is settled then.");
                },
                error => Log.Exception(error, "settling purchases with the API failed"));
        }
    }
}
