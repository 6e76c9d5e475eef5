/*
 * Data shapes exchanged with the plugin API, plus the one set of JSON settings used in both
 * directions. Response classes give their lists and limit objects default values, so a property
 * the server leaves out reads as an empty list or the defaults written here instead of null.
 * Request classes are serialised with null properties left out, which is how optional fields such
 * as ClaimRequest.Players or Limit are omitted. Names map to camelCase, so ClaimToken travels as
 * claimToken.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace dorraTro.Api
{
    /// JSON settings of the plugin's API: camelCase, missing properties are not
    /// errors and absent values are simply omitted.
    internal static class ApiJson
    {
        /// <summary>
        /// SendAsync uses these settings for both request bodies and answers. With
        /// DateTimeZoneHandling.Utc, dates that are read come out with UTC kind.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };
    }

    public sealed class ServerRef
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// GET /api/v1/plugin/handshake
    public sealed class HandshakeResponse
    {
        public string ApiVersion { get; set; }
        public DateTime? ServerTime { get; set; }
        public StoreInfo Store { get; set; }
        public KeyInfo Key { get; set; }
        public PlayerFormat Player { get; set; }
        /// <summary>
        /// The defaults below stay in place when the handshake omits these properties.
        /// </summary>
        public List<ServerRef> Servers { get; set; } = new List<ServerRef>();
        public ApiLimits Limits { get; set; } = new ApiLimits();
        public PollingSettings Polling { get; set; } = new PollingSettings();
    }

    public sealed class StoreInfo
    {
        public string Id { get; set; }
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Game { get; set; }
        public string Currency { get; set; }
        public string Url { get; set; }
    }

    public sealed class KeyInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// Null: every shop server.
        public ServerRef Server { get; set; }
        public List<string> Scopes { get; set; } = new List<string>();
    }

    public sealed class PlayerFormat
    {
        public string Format { get; set; }
        public string Example { get; set; }
    }

    public sealed class ApiLimits
    {
        /// <summary>
        /// Fallback values that are kept whenever the handshake leaves a field out.
        /// </summary>
        public int RequestsPerMinute { get; set; } = 300;
        public int ClaimBatch { get; set; } = 50;
        public int ClaimPlayers { get; set; } = 200;
        public LeaseRange LeaseSeconds { get; set; } = new LeaseRange();
        public int DeliveryAttempts { get; set; } = 10;
    }

    public sealed class LeaseRange
    {
        /// <summary>
        /// Lease lengths in seconds: the lowest, the usual and the highest.
        /// </summary>
        public int Min { get; set; } = 30;
        public int Default { get; set; } = 120;
        public int Max { get; set; } = 600;
    }

    public sealed class PollingSettings
    {
        /// <summary>
        /// Both values are intervals in seconds.
        /// </summary>
        public int DeliveriesSeconds { get; set; } = 15;
        public int HeartbeatSeconds { get; set; } = 60;
    }

    /// POST /api/v1/plugin/deliveries/claim
    public sealed class ClaimResult
    {
        public string ClaimToken { get; set; }
        /// <summary>
        /// Nullable, so an absent lease time reads as null rather than a default date.
        /// </summary>
        public DateTime? LeaseExpiresAt { get; set; }
        public List<Delivery> Items { get; set; } = new List<Delivery>();
    }

    /// The delivered item (claim answers and replay answers alike).
    public sealed class Delivery
    {
        public string Id { get; set; }
        public string OrderId { get; set; }
        public string Status { get; set; }
        public ServerRef Server { get; set; }
        public string Player { get; set; }
        public DeliveryProduct Product { get; set; }
        public DeliveryVariant Variant { get; set; }
        /// <summary>
        /// Quantity, Attempts and CreatedAt are not nullable, so an absent value reads as 0 or
        /// DateTime.MinValue.
        /// </summary>
        public int Quantity { get; set; }
        /// <summary>
        /// Null when the server sends no value.
        /// </summary>
        public int? DurationDays { get; set; }
        public int? Openings { get; set; }
        public int Attempts { get; set; }
        public string LastError { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public List<DeliveryReward> Rewards { get; set; } = new List<DeliveryReward>();
        public List<string> Commands { get; set; } = new List<string>();
    }

    public sealed class DeliveryProduct
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
    }

    public sealed class DeliveryVariant
    {
        public string Id { get; set; }
        public string Label { get; set; }
    }

    /// One piece of the reward package (one item variant row).
    public sealed class DeliveryReward
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public int Quantity { get; set; }
    }

    /// POST /api/v1/plugin/heartbeat
    public sealed class HeartbeatResponse
    {
        public DateTime? ServerTime { get; set; }
        public ServerRef Server { get; set; }
        /// <summary>
        /// Reads as 0 when the answer leaves it out.
        /// </summary>
        public int NextHeartbeatSeconds { get; set; }
    }

    // -- Request bodies ---------------------------------------------------

    public sealed class ClaimRequest
    {
        /// The server this instance delivers for.
        public string Server { get; set; }

        /// The roster, so only these players' deliveries are returned.
        /// Omitted: every delivery for this server.
        public List<string> Players { get; set; }

        /// <summary>
        /// Null leaves the field out of the JSON body entirely.
        /// </summary>
        public int? Limit { get; set; }
        public int? LeaseSeconds { get; set; }
    }

    public sealed class CompleteRequest
    {
        public string ClaimToken { get; set; }
    }

    public sealed class FailRequest
    {
        public string ClaimToken { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// A plain bool, so false is still written; NullValueHandling drops only nulls.
        /// </summary>
        public bool Retry { get; set; }
    }

    public sealed class HeartbeatRequest
    {
        /// <summary>
        /// A null server is omitted from the body.
        /// </summary>
        public string Server { get; set; }
        public int Online { get; set; }
        public int MaxPlayers { get; set; }
        public string Map { get; set; }
        public string GameVersion { get; set; }
        public string PluginVersion { get; set; }
    }
}
