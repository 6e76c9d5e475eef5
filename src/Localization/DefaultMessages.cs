/*
 * Supplies the plugin's built-in English chat texts as a Rocket TranslationList keyed by message
 * name. The keys are what the plugin passes to Translate, for instance claim_group_until and
 * privilege_expired, and their {0}, {1} placeholders are filled with its arguments in order.
 * Entries are grouped by use: errors, help, the waiting-purchases list, privileges, claiming, and
 * durations.
 */
using Rocket.API.Collections;

namespace dorraTro.Localization
{
    /// <summary>
    /// English messages, used when the installation ships no .translation
    /// file. Every entry can be changed in plain text: placeholders are
    /// written as {0}, {1}, ... and replaced in this order.
    /// </summary>
    internal static class DefaultMessages
    {
        /// <summary>
        /// Returns a new list on every call. The keys must stay exactly as the callers spell them.
        /// The time_ entries format a remaining duration at three sizes: days with hours, hours
        /// with minutes, or minutes alone.
        /// </summary>
        public static TranslationList Create()
        {
            return new TranslationList
            {
                { "storage_unavailable", "Purchases are unavailable right now. Please contact an administrator." },
                { "error_unknown", "Something went wrong. Please try again later." },

                { "help_header", "Store commands:" },
                { "help_list", "{0} - purchases waiting for you" },
                { "help_receive", "{0} - receive a purchase" },

                { "purchases_header", "Purchases waiting for you ({0}):" },
                { "purchases_line", "{0}. {1}" },
                { "purchases_more", "...and {0} more. Claim some to see the rest." },
                { "purchases_hint", "Type {0} or {1} to receive them." },
                { "purchases_none", "You have no purchases waiting." },
                { "purchases_new", "New purchases: {0}. Type {1} to see them." },
                { "purchases_reminder", "Purchases waiting for you: {0}. Type {1} to claim them." },

                { "privilege_line", "{0} is active until {1} ({2} left)." },
                { "privilege_expired", "Your {0} privilege has expired." },

                { "claim_no_number", "There is no purchase number {0}. Type {1} to see your purchases." },
                { "claim_dead", "You cannot claim purchases while dead." },
                { "claim_received", "You received {0}." },
                { "claim_rewards", "Roulette rewards: {0}" },
                { "claim_group_until", "{0} is active until {1}." },
                { "claim_group_permanent", "{0} is now active permanently." },
                { "claim_group_kept", "You already have {0} permanently." },
                { "claim_not_configured", "{0} cannot be delivered yet. Please contact an administrator." },
                { "claim_partial", "Part of {0} could not be delivered. Please contact an administrator." },

                { "time_days", "{0}d {1}h" },
                { "time_hours", "{0}h {1}m" },
                { "time_minutes", "{0}m" },
            };
        }
    }
}
