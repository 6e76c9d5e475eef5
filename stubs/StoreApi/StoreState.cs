/*
 * Stand-in for the store's plugin API, not the real service: the state it serves and the rules it
 * keeps. Read takes the store, its servers, keys, limits, polling pace and deliveries from a JSON
 * file; from then on the state changes in memory only. Claim hands waiting deliveries out under a
 * claim token with a lease, complete and fail settle them under that token, and a heartbeat keeps
 * the server's last status. Each method answers the body to send and a line for the console, or
 * throws Refusal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StoreApi
{
    /// <summary>The store as the data file describes it, and as it changes while the API runs.</summary>
    public sealed class StoreState
    {
        const string ScopeDeliveries = "deliveries:write";
        const string ScopeServers = "servers:write";

        StoreState(StoreFile data)
        {
            Data = data;
            DateTime now = DateTime.UtcNow;
            foreach (DeliveryEntry delivery in data.Deliveries.Where(item => item.CreatedAt == default))
            {
                delivery.CreatedAt = now;
            }
        }

        public StoreFile Data { get; }

        public static StoreState Read(string path)
        {
            return new StoreState(JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        }

        /// <summary>The key with that full key string, or null.</summary>
        public KeyEntry KeyFor(string key)
        {
            return Data.Keys.FirstOrDefault(item => item.Key == key);
        }

        public (object, string) Handshake(KeyEntry key)
        {
            lock (this)
            {
                return (new
                {
                    apiVersion = Data.ApiVersion,
                    serverTime = DateTime.UtcNow,
                    store = Data.Store,
                    key = new { id = key.Id, name = key.Name, server = Ref(key.Server), scopes = key.Scopes },
                    servers = Data.Servers.Select(server => new { id = server.Id, name = server.Name }),
                    limits = Data.Limits,
                    polling = Data.Polling
                }, "handshake answered, contract " + Data.ApiVersion);
            }
        }

        /// <summary>
        /// Hands out the oldest waiting deliveries of the server for the listed players under one
        /// new claim token; deliveries whose lease ran out wait again first.
        /// </summary>
        public (object, string) Claim(KeyEntry key, ClaimBody body)
        {
            lock (this)
            {
                ServerEntry server = ServerOf(key, body.Server);
                Need(key, ScopeDeliveries);
                DateTime now = DateTime.UtcNow;
                foreach (DeliveryEntry lapsed in Data.Deliveries.Where(item => item.Status == "claimed" && item.LeaseExpiresAt <= now))
                {
                    lapsed.Status = "pending";
                }

                int limit = Math.Max(1, Math.Min(body.Limit ?? Data.Limits.ClaimBatch, Data.Limits.ClaimBatch));
                List<DeliveryEntry> items = Data.Deliveries
                    .Where(item => item.Status == "pending" && item.Server == server.Id && (body.Players == null || body.Players.Contains(item.Player)))
                    .OrderBy(item => item.CreatedAt)
                    .Take(limit)
                    .ToList();
                if (items.Count == 0)
                {
                    return (new { items = new object[0] }, "nothing waiting for server " + server.Id);
                }

                LeaseRange range = Data.Limits.LeaseSeconds;
                int lease = body.LeaseSeconds >= range.Min && body.LeaseSeconds <= range.Max ? body.LeaseSeconds.Value : range.Default;
                string token = "clm_" + Guid.NewGuid().ToString("N");
                DateTime until = now.AddSeconds(lease);
                foreach (DeliveryEntry item in items)
                {
                    item.Status = "claimed";
                    item.ClaimToken = token;
                    item.LeaseExpiresAt = until;
                }

                return (new { claimToken = token, leaseExpiresAt = until, items = items.Select(View) },
                    "claimed " + string.Join(", ", items.Select(item => item.Id)) + " under " + token + " for " + lease + " s");
            }
        }

        public (object, string) Complete(string id, string claimToken)
        {
            return Settle(id, claimToken, "delivered", delivery =>
            {
                delivery.Status = "delivered";
                delivery.DeliveredAt = DateTime.UtcNow;
            });
        }

        /// <summary>
        /// With retry the delivery waits again, until its attempts reach the limit; without, it
        /// has failed for good.
        /// </summary>
        public (object, string) Fail(string id, SettleBody body)
        {
            return Settle(id, body.ClaimToken, "failed", delivery =>
            {
                delivery.LastError = body.Reason;
                if (body.Retry)
                {
                    delivery.Attempts++;
                }

                delivery.Status = body.Retry && delivery.Attempts < Data.Limits.DeliveryAttempts ? "pending" : "failed";
            });
        }

        public (object, string) Heartbeat(KeyEntry key, HeartbeatBody body)
        {
            lock (this)
            {
                ServerEntry server = ServerOf(key, body.Server);
                Need(key, ScopeServers);
                server.Status = body;
                return (new { serverTime = DateTime.UtcNow, server = Ref(server.Id), nextHeartbeatSeconds = Data.Polling.HeartbeatSeconds },
                    "server " + server.Id + " online " + body.Online + "/" + body.MaxPlayers + ", map " + body.Map + ", game " + body.GameVersion + ", plugin " + body.PluginVersion);
            }
        }

        /// <summary>
        /// The same token settles a delivery once and answers the same again; another token or a
        /// lapsed lease has lost the claim, and a delivery settled otherwise is closed.
        /// </summary>
        (object, string) Settle(string id, string claimToken, string settled, Action<DeliveryEntry> change)
        {
            lock (this)
            {
                DeliveryEntry delivery = Data.Deliveries.FirstOrDefault(item => item.Id == id)
                    ?? throw new Refusal(404, "not_found", "There is no delivery " + id + ".");
                if (delivery.Status == "delivered" || delivery.Status == "failed")
                {
                    if (delivery.Status == settled && delivery.ClaimToken == claimToken)
                    {
                        return (View(delivery), id + " was already " + settled + " under this token");
                    }

                    throw new Refusal(409, "delivery_closed", "Delivery " + id + " is already " + delivery.Status + ".");
                }

                if (delivery.Status != "claimed" || delivery.ClaimToken != claimToken || delivery.LeaseExpiresAt <= DateTime.UtcNow)
                {
                    throw new Refusal(409, "claim_lost", "The claim on delivery " + id + " is not held by this token.");
                }

                change(delivery);
                return (View(delivery), id + " is " + delivery.Status + (delivery.LastError == null ? "" : ", attempts " + delivery.Attempts + ", \"" + delivery.LastError + "\""));
            }
        }

        /// <summary>The server the key may act for: its own, or the one asked for by a store-wide key.</summary>
        ServerEntry ServerOf(KeyEntry key, string requested)
        {
            if (key.Server != null && requested != null && requested != key.Server)
            {
                throw new Refusal(403, "forbidden", "The key serves server " + key.Server + " only.");
            }

            string id = key.Server ?? requested;
            return Data.Servers.FirstOrDefault(server => server.Id == id)
                ?? throw new Refusal(404, "server_not_found", "The store has no server \"" + id + "\".");
        }

        static void Need(KeyEntry key, string scope)
        {
            if (!key.Scopes.Contains(scope))
            {
                throw new Refusal(403, "missing_scope", "The key lacks the scope " + scope + ".", new JsonObject { ["scope"] = scope });
            }
        }

        object Ref(string serverId)
        {
            ServerEntry server = Data.Servers.FirstOrDefault(item => item.Id == serverId);
            return server == null ? null : new { id = server.Id, name = server.Name };
        }

        object View(DeliveryEntry delivery)
        {
            return new
            {
                id = delivery.Id,
                orderId = delivery.OrderId,
                status = delivery.Status,
                server = Ref(delivery.Server),
                player = delivery.Player,
                product = delivery.Product,
                variant = delivery.Variant,
                quantity = delivery.Quantity,
                attempts = delivery.Attempts,
                lastError = delivery.LastError,
                createdAt = delivery.CreatedAt,
                deliveredAt = delivery.DeliveredAt,
                rewards = delivery.Rewards,
                commands = delivery.Commands
            };
        }
    }

    /// <summary>A request the API turns down: its status, code, message and details.</summary>
    public sealed class Refusal : Exception
    {
        public Refusal(int status, string code, string message, JsonObject details = null)
            : base(message)
        {
            Status = status;
            Code = code;
            Details = details;
        }

        public int Status { get; }
        public string Code { get; }
        public JsonObject Details { get; }
    }
}
