/*
 * Keeps the plugin's link to the store API usable. Start builds the client from the configuration,
 * and Tick, called repeatedly with the current time, starts a handshake or a heartbeat in the
 * background when one is due and none is running. Accept checks each handshake answer for the
 * contract version, the game and the server the key serves, and only then stores Handshake and
 * ServerId. IsReady holds until a rejection, a connection failure or Observe clears them. Failed
 * handshakes back off from 5 up to 60 seconds, successful ones are renewed after ten minutes, and
 * LogOnce keeps repeated failures from flooding the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorraTro.Api;
using dorraTro.Utils;
using SDG.Unturned;

namespace dorraTro.Services
{
    /// <summary>
    /// Holds the one connection to the dorraTro API: the verified handshake
    /// with the store, the API key's scopes and this server's limits. The
    /// delivery and the presence service depend on its answer and do nothing
    /// until the handshake succeeded. It retries every few seconds and keeps
    /// the handshake fresh, so a key revocation in the dashboard is noticed
    /// while the server is running.
    /// </summary>
    internal sealed class StoreConnection
    {
        /// <summary>The scope that delivery needs.</summary>
        public const string ScopeDeliveries = "deliveries:write";
        /// <summary>
        /// The scope the heartbeat needs; without it Tick never sends one.
        /// </summary>
        public const string ScopeServers = "servers:write";

        /// <summary>How long a successful handshake is trusted.</summary>
        private static readonly TimeSpan HandshakeLifetime = TimeSpan.FromMinutes(10);

        private readonly Plugin plugin;

        /// <summary>
        /// Time of the last accepted handshake; Tick renews the handshake once it is older than
        /// HandshakeLifetime.
        /// </summary>
        private DateTime handshakeAt;
        private DateTime nextHandshakeAt;
        /// <summary>
        /// Counts consecutive failed or rejected handshakes and sets the backoff in
        /// ScheduleHandshake; a first success and Observe reset it.
        /// </summary>
        private int handshakeFailures;
        /// <summary>
        /// Set while a request is in flight, so Tick never starts a second one before the callback
        /// clears it.
        /// </summary>
        private bool handshakeRunning;

        private DateTime nextHeartbeatAt;
        private bool heartbeatRunning;

        /// <summary>
        /// The last message LogOnce wrote, so that the same failure is not logged again on every
        /// retry.
        /// </summary>
        private string lastLogged;

        public StoreConnection(Plugin plugin)
        {
            this.plugin = plugin;
        }

        /// <summary>The configured key, URL and server.</summary>
        public ConnectionSettings Settings { get; private set; }

        /// <summary>The client used by the plugin, null before Start ran.</summary>
        public ApiClient Api { get; private set; }

        /// <summary>The last successful handshake, null while it fails.</summary>
        public HandshakeResponse Handshake { get; private set; }

        /// <summary>The id of the store server this copy of the plugin serves.</summary>
        public string ServerId { get; private set; }

        /// <summary>Why the API is not usable right now, null when it is.</summary>
        public string Problem { get; private set; }

        /// <summary>Purchases may be delivered.</summary>
        public bool IsReady
        {
            // Start sets Problem to a "connecting" text, so the plugin is not ready until
            // OnHandshake clears it.
            get { return Api != null && Handshake != null && ServerId != null && Problem == null; }
        }

        /// <summary>The limits of the verified key; empty until the first answer.</summary>
        public ApiLimits Limits
        {
            // Returns a new empty ApiLimits when nothing is verified, so callers never get null.
            get { return Handshake != null && Handshake.Limits != null ? Handshake.Limits : new ApiLimits(); }
        }

        /// <summary>Whether the verified key carries a scope.</summary>
        public bool Can(string scope)
        {
            // Accept never stores a handshake without a Key, so Key is not null here.
            return Handshake != null && Handshake.Key.Scopes != null && Handshake.Key.Scopes.Contains(scope);
        }

        public void Start()
        {
            string error;
            string warning;
            // A null Settings means the configuration is unusable; Api then stays null and Tick
            // does nothing.
            Settings = ConnectionSettings.From(plugin.Configuration.Instance, out error, out warning);

            if (warning != null)
            {
                Log.Warning(warning);
            }

            if (Settings == null)
            {
                Problem = error;
                Log.Error(error);
                return;
            }

            Api = new ApiClient(Settings.ApiUrl, Settings.Key, "dorraTro-Unturned/" + Plugin.Version);
            Problem = "connecting to " + Settings.ApiUrl;
            // The first handshake is due at once, on the next Tick.
            nextHandshakeAt = DateTime.UtcNow;
        }

        public void Stop()
        {
            if (Api != null)
            {
                Api.Dispose();
            }

            Api = null;
            // With Api null, Tick returns early and nothing more is sent.
            Handshake = null;
        }

        /// <summary>
        /// Runs on the Rocket thread and never blocks on the network: answers
        /// are collected by the background tasks.
        /// </summary>
        public void Tick(DateTime now)
        {
            if (Api == null)
            {
                return;
            }

            // While not ready, only the handshake runs, with no heartbeat, and only once its retry
            // time has come.
            if (!IsReady)
            {
                if (!handshakeRunning && now >= nextHandshakeAt)
                {
                    BeginHandshake();
                }

                return;
            }

            // While ready, the handshake is renewed after its lifetime, so a revoked key is
            // noticed within about ten minutes.
            if (!handshakeRunning && now - handshakeAt > HandshakeLifetime)
            {
                BeginHandshake();
            }

            if (!heartbeatRunning && now >= nextHeartbeatAt && Can(ScopeServers))
            {
                BeginHeartbeat(now);
            }
        }

        /// <summary>
        /// A connection problem during delivery or presence forgets the
        /// handshake right away, so that the plugin stops until a new
        /// handshake succeeds.
        /// </summary>
        public void Observe(ApiException error)
        {
            // Errors that are not connection problems leave the handshake alone, and without a
            // held handshake a retry is already scheduled, so nothing changes.
            if (!error.IsConnectionProblem || Handshake == null)
            {
                return;
            }

            Handshake = null;
            ServerId = null;
            Problem = Explain(error);
            // The failure count starts over, so after the retry in 5 seconds the backoff steps
            // begin again from the shortest.
            handshakeFailures = 0;
            nextHandshakeAt = DateTime.UtcNow.AddSeconds(5);
            LogOnce(Problem, true);
        }

        private void BeginHandshake()
        {
            handshakeRunning = true;
            Background.Run(plugin.Lifetime, Api.HandshakeAsync, OnHandshake, OnHandshakeFailed);
        }

        private void OnHandshake(HandshakeResponse handshake)
        {
            handshakeRunning = false;
            // Read before Accept replaces Handshake and ServerId, so a renewal can be told apart
            // from the first success.
            bool wasReady = IsReady;

            string rejection = Accept(handshake);
            if (rejection != null)
            {
                Handshake = null;
                ServerId = null;
                Problem = rejection;
                // A rejection counts as a failure for the backoff, with no Retry-After.
                ScheduleHandshake(null);
                LogOnce(rejection, true);
                return;
            }

            handshakeAt = DateTime.UtcNow;

            // A renewal only moves handshakeAt; Problem, the failure count and the delivery poll
            // stay as they were.
            if (wasReady)
            {
                return;
            }

            Problem = null;
            handshakeFailures = 0;
            lastLogged = null;
            // After the first success the first heartbeat goes out at once, and deliveries are
            // polled soon.
            nextHeartbeatAt = DateTime.UtcNow;
            plugin.Deliveries.PollSoon();
        }

        private void OnHandshakeFailed(Exception error)
        {
            handshakeRunning = false;
            ApiException apiError = error as ApiException;

            // While ready, a failure that is no connection problem keeps what
            // was verified before and tries again in a minute.
            if (IsReady && (apiError == null || !apiError.IsConnectionProblem))
            {
                // Makes the handshake look one minute short of its lifetime. With a ten-minute
                // lifetime, handshakeAt becomes nine minutes ago, so Tick tries again in about a
                // minute.
                handshakeAt = DateTime.UtcNow - HandshakeLifetime + TimeSpan.FromMinutes(1);
                return;
            }

            Handshake = null;
            ServerId = null;
            Problem = apiError != null ? Explain(apiError) : "the handshake failed: " + error.Message;
            ScheduleHandshake(apiError != null ? apiError.RetryAfterSeconds : null);
            // Transient API errors are logged as warnings, everything else as errors.
            LogOnce(Problem + " Retrying until it works.", apiError == null || !apiError.IsTransient);
        }

        /// <summary>
        /// A handshake is accepted only when the answer fits this plugin and
        /// this server, so that a key that controls a store does not get to
        /// be delivered into from somewhere else.
        /// </summary>
        private string Accept(HandshakeResponse handshake)
        {
            if (handshake.Key == null || handshake.Store == null)
            {
                return "the handshake answer has no store or key details.";
            }

            // Only the major part counts: "2.4" passes, while a missing version splits to an empty
            // string and is rejected.
            string[] apiVersion = (handshake.ApiVersion ?? "").Split('.');
            if (apiVersion[0] != "2")
            {
                return "the API speaks plugin contract " + handshake.ApiVersion + ", but this plugin supports 2.x. Update the plugin.";
            }

            if (!string.Equals(handshake.Store.Game, "unturned", StringComparison.OrdinalIgnoreCase))
            {
                return "the key belongs to a " + handshake.Store.Game + " store, not an Unturned one.";
            }

            List<ServerRef> servers = handshake.Servers ?? new List<ServerRef>();
            string found = string.Join(", ", servers.Select(server => server.Id).ToArray());
            string configured = Settings.Server;
            HandshakeResponse previous = Handshake;
            string serverId;

            // A key bound to one server wins over the configured ServerId. The warning is written
            // only when there was no previous handshake, so renewals stay quiet.
            if (handshake.Key.Server != null)
            {
                serverId = handshake.Key.Server.Id;
                if (configured != null && configured != serverId && previous == null)
                {
                    Log.Warning("the key is bound to server " + serverId + ", so the configured server " + configured + " is ignored.");
                }
            }
            else if (configured == null)
            {
                // A key for the whole store needs ServerId, and that id must be one of the servers
                // in the answer.
                return "the key serves every server of the store: set ServerId in dorraTro.configuration.xml. Servers of this store: " + found + ".";
            }
            else if (servers.All(server => server.Id != configured))
            {
                return "the store has no server \"" + configured + "\". Servers of this store: " + found + ".";
            }
            else
            {
                serverId = configured;
            }

            Handshake = handshake;
            ServerId = serverId;

            // Report runs only on the first accepted handshake, not on renewals.
            if (previous == null)
            {
                Report(handshake);
            }

            return null;
        }

        private void Report(HandshakeResponse handshake)
        {
            ServerRef server = handshake.Servers.FirstOrDefault(item => item.Id == ServerId);

            Log.Info("connected to store \"" + handshake.Store.Name + "\" (" + handshake.Store.Id + ") with key \""
                + handshake.Key.Name + "\" " + Settings.MaskedKey + ", server " + (server == null ? ServerId : server.Name) + ".");

            // Both scopes are checked against the handshake that Accept has just stored.
            List<string> missing = new[] { ScopeDeliveries, ScopeServers }.Where(scope => !Can(scope)).ToList();
            if (missing.Count > 0)
            {
                Log.Warning("the key lacks " + string.Join(", ", missing.ToArray()) + ": "
                    + string.Join("; ", missing.Select(ScopeEffect).ToArray()) + ".");
            }

            if (handshake.ServerTime != null)
            {
                // More than 60 seconds of skew in either direction gives a warning.
                double skew = Math.Abs((DateTime.UtcNow - handshake.ServerTime.Value).TotalSeconds);
                if (skew > 60)
                {
                    Log.Warning("this machine's clock is " + (int)skew + " seconds off the API's. Delivery leases are timed by the API: fix the clock.");
                }
            }
        }

        private static string ScopeEffect(string scope)
        {
            return scope == ScopeDeliveries ? "purchases are not delivered to this server" : "the server status is not reported";
        }

        private string Explain(ApiException error)
        {
            // Turns the API's error code into advice for the operator; unknown codes fall back to
            // the error's own description.
            switch (error.Code)
            {
                case "unauthorized":
                    return "the API rejected the key " + Settings.MaskedKey + ". Check the Key in dorraTro.configuration.xml or create a new key in the dorraTro dashboard (Store > Plugin & API).";
                case "domain_mismatch":
                    return "ApiUrl " + Settings.ApiUrl + " belongs to another store than the key. Use the platform address, https://platform.example.";
                case "store_not_found":
                    return "ApiUrl " + Settings.ApiUrl + " does not serve dorraTro stores. Check dorraTro.configuration.xml.";
                case "network_error":
                case "timeout":
                    return error.Message + ".";
                default:
                    return "the handshake failed: " + error.Describe();
            }
        }

        private void ScheduleHandshake(int? retryAfterSeconds)
        {
            handshakeFailures++;
            // The delay is 5 << (failures - 1), capped at 60: 5, 10, 20 and 40 seconds, then 60
            // from the fifth failure on, where 5 << 4 would be 80.
            int delay = Math.Min(60, 5 << Math.Min(handshakeFailures - 1, 4));
            if (retryAfterSeconds != null)
            {
                // A Retry-After from the API only lengthens the wait, never shortens it.
                delay = Math.Max(delay, retryAfterSeconds.Value);
            }

            nextHandshakeAt = DateTime.UtcNow.AddSeconds(delay);
        }

        private void BeginHeartbeat(DateTime now)
        {
            heartbeatRunning = true;
            // The next time is set before the request is sent: at least 15 seconds away, and 60
            // when the handshake has no polling details.
            nextHeartbeatAt = now.AddSeconds(Math.Max(15, Handshake.Polling == null ? 60 : Handshake.Polling.HeartbeatSeconds));

            // The map and the game version are clipped to 80 and 40 characters, and Optional sends
            // empty values as null.
            HeartbeatRequest request = new HeartbeatRequest
            {
                Server = ServerId,
                Online = Provider.clients.Count,
                MaxPlayers = Provider.maxPlayers,
                Map = Optional(Format.Clip(Provider.map, 80)),
                GameVersion = Optional(Format.Clip(Provider.APP_VERSION, 40)),
                PluginVersion = Plugin.Version
            };

            // The client is copied to a local, so the request uses the one Tick saw even if Stop
            // sets Api to null in the meantime.
            ApiClient api = Api;
            Background.Run(plugin.Lifetime, cancellation => api.HeartbeatAsync(request, cancellation), response =>
            {
                heartbeatRunning = false;
                lastLogged = null;

                // The API may move the next heartbeat, but never closer than 15 seconds.
                if (response.NextHeartbeatSeconds >= 15)
                {
                    nextHeartbeatAt = DateTime.UtcNow.AddSeconds(response.NextHeartbeatSeconds);
                }
            }, error =>
            {
                heartbeatRunning = false;
                ApiException apiError = error as ApiException;
                if (apiError != null)
                {
                    // A connection problem here drops the handshake through Observe, so the plugin
                    // stops until a new handshake succeeds.
                    Observe(apiError);
                }

                LogOnce("the heartbeat failed: " + (apiError != null ? apiError.Describe() : error.Message), false);
            });
        }

        private static string Optional(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private void LogOnce(string message, bool error)
        {
            // Only consecutive duplicates are dropped. Successful heartbeats and handshakes clear
            // lastLogged, so a failure that comes back later is logged again.
            if (message == lastLogged)
            {
                return;
            }

            lastLogged = message;
            if (error)
            {
                Log.Error(message);
            }
            else
            {
                Log.Warning(message);
            }
        }
    }
}
