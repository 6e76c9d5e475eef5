/*
 * The plugin that Rocket starts. Load imports an older dorratro.json, opens the local store,
 * creates the services and starts the connection to the store's API; Unload stops them. Every
 * frame runs what the background requests handed back, then the connection, the delivery poll and
 * the expiry of timed groups, and the join reminders that are due. A player who joins is reminded
 * of his waiting purchases a few seconds later, unless new purchases were announced to him first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using dorraTro.Api;
using dorraTro.Localization;
using dorraTro.Services;
using dorraTro.Storage;
using dorraTro.Utils;
using Rocket.API.Collections;
using Rocket.Core.Plugins;
using Rocket.Unturned;
using Rocket.Unturned.Player;

namespace dorraTro
{
    /// <summary>
    /// The one instance that the commands and services reach through <see cref="Instance"/>
    /// while the plugin is loaded.
    /// </summary>
    public sealed class Plugin : RocketPlugin<Configuration>
    {
        /// <summary>Sent as the user agent and with every heartbeat.</summary>
        public const string Version = "1.0.0";

        /// <summary>Long enough for the join reminder to come after the game's join messages.</summary>
        private static readonly TimeSpan JoinReminderDelay = TimeSpan.FromSeconds(5);

        /// <summary>When each joined player is to be reminded, by SteamID64.</summary>
        private readonly Dictionary<string, DateTime> joinReminders = new Dictionary<string, DateTime>();
        private CancellationTokenSource lifetime;

        /// <summary>The loaded plugin, null before Load and after Unload.</summary>
        public static Plugin Instance { get; private set; }

        public override TranslationList DefaultTranslations
        {
            get { return DefaultMessages.Create(); }
        }

        public LocalStore Storage { get; private set; }
        internal StoreConnection Connection { get; private set; }
        internal DeliveryService Deliveries { get; private set; }
        internal ClaimService Claims { get; private set; }
        internal GroupService Groups { get; private set; }
        public ChatStyle Style { get; } = new ChatStyle();

        /// <summary>Cancelled at Unload, so background work ends and its answers are dropped.</summary>
        public CancellationToken Lifetime
        {
            get { return lifetime.Token; }
        }

        protected override void Load()
        {
            Instance = this;
            lifetime = new CancellationTokenSource();

            // The import must come before anything reads the settings.
            if (ConnectionSettings.TakeLegacyFile(Configuration.Instance, Directory))
            {
                Configuration.Save();
            }

            Storage = new LocalStore(Directory);
            if (!Storage.IsAvailable)
            {
                Log.Error(Storage.Problem);
            }

            Connection = new StoreConnection(this);
            Deliveries = new DeliveryService(this);
            Claims = new ClaimService(this);
            Groups = new GroupService(this);
            Connection.Start();

            U.Events.OnPlayerConnected += OnPlayerConnected;
            U.Events.OnPlayerDisconnected += OnPlayerDisconnected;
        }

        protected override void Unload()
        {
            U.Events.OnPlayerConnected -= OnPlayerConnected;
            U.Events.OnPlayerDisconnected -= OnPlayerDisconnected;
            lifetime.Cancel();
            Connection.Stop();
            Instance = null;
        }

        /// <summary>Drops the player's pending join reminder, as new purchases are about to be announced.</summary>
        public void CancelJoinReminder(string playerId)
        {
            joinReminders.Remove(playerId);
        }

        /// <summary>Unity's frame, on the main thread.</summary>
        private void Update()
        {
            Background.RunHandedBack();
            DateTime now = DateTime.UtcNow;
            Connection.Tick(now);
            Deliveries.Tick(now);
            Groups.ExpireDue(now);

            foreach (string playerId in joinReminders.Where(item => item.Value <= now).Select(item => item.Key).ToList())
            {
                joinReminders.Remove(playerId);
                Remind(playerId);
            }
        }

        private void OnPlayerConnected(UnturnedPlayer player)
        {
            Deliveries.PollSoon();
            joinReminders[Caller.From(player).PlayerId] = DateTime.UtcNow + JoinReminderDelay;
        }

        private void OnPlayerDisconnected(UnturnedPlayer player)
        {
            CancelJoinReminder(Caller.From(player).PlayerId);
        }

        private void Remind(string playerId)
        {
            UnturnedPlayer player = Caller.Online(playerId);
            int waiting = player != null && Storage.IsAvailable ? Storage.StashOf(playerId).Count : 0;
            if (waiting > 0)
            {
                Chat.Say(player.CSteamID, Translate("purchases_reminder", Style.Accent(waiting), Style.Accent("/store")), Style.Text);
            }
        }
    }
}
