/*
 * Stand-in for the store's plugin API, not the real service: the shapes of its JSON data file and
 * of the request bodies it takes. Limits and polling left out of the file read as the defaults
 * below; product, variant and rewards pass through as the file writes them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace StoreApi
{
    public sealed class StoreFile
    {
        public string ApiVersion { get; set; }
        public JsonObject Store { get; set; }
        public List<ServerEntry> Servers { get; set; } = new List<ServerEntry>();
        public List<KeyEntry> Keys { get; set; } = new List<KeyEntry>();
        public Limits Limits { get; set; } = new Limits();
        public Polling Polling { get; set; } = new Polling();
        public List<DeliveryEntry> Deliveries { get; set; } = new List<DeliveryEntry>();
    }

    public sealed class ServerEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The last heartbeat, null before the first.</summary>
        public HeartbeatBody Status { get; set; }
    }

    public sealed class KeyEntry
    {
        /// <summary>The whole key, adk_live_&lt;16 hex&gt;_&lt;48 hex&gt;.</summary>
        public string Key { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>The one server the key serves, or null for every server of the store.</summary>
        public string Server { get; set; }
        public List<string> Scopes { get; set; } = new List<string>();
    }

    public sealed class Limits
    {
        public int RequestsPerMinute { get; set; } = 300;
        public int ClaimBatch { get; set; } = 50;
        public int ClaimPlayers { get; set; } = 200;
        public LeaseRange LeaseSeconds { get; set; } = new LeaseRange();
        public int DeliveryAttempts { get; set; } = 10;
    }

    public sealed class LeaseRange
    {
        public int Min { get; set; } = 30;
        public int Default { get; set; } = 120;
        public int Max { get; set; } = 600;
    }

    public sealed class Polling
    {
        public int DeliveriesSeconds { get; set; } = 15;
        public int HeartbeatSeconds { get; set; } = 60;
    }

    /// <summary>A purchase to deliver to a player on a server: pending, claimed, delivered or failed.</summary>
    public sealed class DeliveryEntry
    {
        public string Id { get; set; }
        public string OrderId { get; set; }
        public string Server { get; set; }
        public string Player { get; set; }
        public JsonNode Product { get; set; }
        public JsonNode Variant { get; set; }
        public int Quantity { get; set; } = 1;
        public JsonNode Rewards { get; set; }
        public List<string> Commands { get; set; } = new List<string>();
        public string Status { get; set; } = "pending";
        public int Attempts { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public string ClaimToken { get; set; }
        public DateTime LeaseExpiresAt { get; set; }
    }

    public sealed class ClaimBody
    {
        public string Server { get; set; }
        public List<string> Players { get; set; }
        public int? Limit { get; set; }
        public int? LeaseSeconds { get; set; }
    }

    /// <summary>The body of complete (the token alone) and of fail.</summary>
    public sealed class SettleBody
    {
        public string ClaimToken { get; set; }
        public string Reason { get; set; }
        public bool Retry { get; set; }
    }

    public sealed class HeartbeatBody
    {
        public string Server { get; set; }
        public int Online { get; set; }
        public int MaxPlayers { get; set; }
        public string Map { get; set; }
        public string GameVersion { get; set; }
        public string PluginVersion { get; set; }
    }
}
