/*
 * Turns the plugin configuration into checked connection settings, and imports an older JSON
 * settings file into that configuration. From normalises the address, checks the key format and
 * the optional server id, and returns either a filled instance or null with a problem message. A
 * warning may accompany a success. TakeLegacyFile writes into the configuration object only when
 * it has no key yet, so it must run before From if the imported values are to be checked. Only
 * From can build an instance, through the private constructor.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using dorraTro.Utils;

namespace dorraTro.Api
{
    /// How the plugin reaches the store: address, key and server, all taken
    /// from the plugin's configuration.
    public sealed class ConnectionSettings
    {
        /// Where the settings live.
        public const string ConfigurationFile = "dorraTro.configuration.xml";

        /// <summary>
        /// Looked up in the directory passed to TakeLegacyFile.
        /// </summary>
        const string LegacyFile = "dorratro.json";

        /// <summary>
        /// Group 1, the 16 hex characters after the prefix and the optional live_ marker, becomes
        /// KeyId. MaskedKey leaves out the trailing 48.
        /// </summary>
        static readonly Regex KeyPattern = new Regex(@"^adk_(?:live_)?([a-f0-9]{16})_[a-f0-9]{48}$");
        /// <summary>
        /// Lowercase letters and digits in groups joined by single hyphens: washington and
        /// eu-west-2 pass, while -a, a--b and Upper fail.
        /// </summary>
        static readonly Regex ServerPattern = new Regex(@"^[a-z0-9]+(?:-[a-z0-9]+)*$");

        ConnectionSettings()
        {
        }

        public string ApiUrl { get; private set; }
        public string Key { get; private set; }
        public string Server { get; private set; }

        /// Public part of the key, shown in a console where the key itself
        /// must not appear.
        public string KeyId { get; private set; }

        public string MaskedKey
        {
            // With KeyId 0123456789abcdef, this reads adk_0123456789abcdef_...
            get { return "adk_" + KeyId + "_..."; }
        }

        /// Validated settings, or a reason to start idle. No I/O.
        public static ConnectionSettings From(Configuration config, out string problem, out string warning)
        {
            warning = null;
            var settings = new ConnectionSettings();

            string url = config.ApiUrl.TrimEnd('/');
            if (url.EndsWith("/v1/plugin", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(0, url.Length - "/v1/plugin".Length);
            }

            Uri address;
            // The address must be absolute http or https with no query or fragment. Otherwise the
            // half-built instance is dropped and null is returned.
            if (!Uri.TryCreate(url, UriKind.Absolute, out address)
                || (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp)
                || !String.IsNullOrEmpty(address.Query) || !String.IsNullOrEmpty(address.Fragment))
            {
                problem = "ApiUrl in " + ConfigurationFile + " must be an http(s) address such as https://donations.example.";
                return null;
            }
            settings.ApiUrl = url;

            // Loopback addresses such as localhost get no warning, and the warning never stops
            // startup.
            if (address.Scheme == Uri.UriSchemeHttp && !address.IsLoopback)
            {
                warning = "ApiUrl uses plain HTTP, so the store key travels unencrypted. Use HTTPS outside a local machine.";
            }

            settings.Key = config.Key;
            // An empty key is a problem, not a warning, so the plugin starts without a connection.
            if (settings.Key.Length == 0)
            {
                problem = "there is no store key in " + ConfigurationFile + ". Create a key in the dorraTro dashboard (Store > Plugin & API), put the archive or the " + ConfigurationFile + " it gives out into Rocket/Plugins and run /rocket reload dorraTro.";
                return null;
            }

            var match = KeyPattern.Match(settings.Key);
            if (!match.Success)
            {
                // Keys starting with adk_test_ never match the pattern, so they get their own
                // message.
                problem = settings.Key.StartsWith("adk_test_", StringComparison.Ordinal)
                    ? "the Key in " + ConfigurationFile + " is a test key, and dorraTro no longer accepts those. Create a key in the dorraTro dashboard (Store > Plugin & API)."
                    : "the Key in " + ConfigurationFile + " is not an dorraTro store key (adk_...).";
                return null;
            }
            settings.KeyId = match.Groups[1].Value;

            // An empty ServerId becomes null, which skips the checks below and leaves the server
            // unset.
            settings.Server = config.ServerId.Length == 0 ? null : config.ServerId;
            // A server id longer than 40 characters is refused even when it matches the pattern.
            if (settings.Server != null && (settings.Server.Length > 40 || !ServerPattern.IsMatch(settings.Server)))
            {
                problem = "ServerId in " + ConfigurationFile + " must be a server id such as washington, or empty.";
                return null;
            }

            problem = null;
            return settings;
        }

        /// One-way import of an older installation's dorratro.json into the
        /// configuration, when the configuration holds no key yet. Returns
        /// true when it wrote anything. The file is left where it is.
        public static bool TakeLegacyFile(Configuration config, string directory)
        {
            string path = Path.GetFullPath(Path.Combine(directory, LegacyFile));
            // Nothing happens once the configuration has a key, so an existing key is never
            // overwritten and the import takes effect at most once.
            if (config.Key.Length > 0 || !File.Exists(path))
            {
                return false;
            }

            JObject legacy;
            try
            {
                // Any read or parse failure only logs a warning and leaves the configuration
                // untouched.
                legacy = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception exception)
            {
                Log.Warning("cannot read " + path + ": " + exception.Message);
                return false;
            }

            // A legacy file without a key is ignored completely, even if it holds an address or a
            // server.
            string key = ((string)legacy["key"] ?? "").Trim();
            if (key.Length == 0)
            {
                return false;
            }

            string apiUrl = ((string)legacy["apiUrl"] ?? "").Trim();
            string server = ((string)legacy["server"] ?? "").Trim();

            config.Key = key;
            // Empty legacy values keep whatever the configuration already holds.
            if (apiUrl.Length > 0) config.ApiUrl = apiUrl;
            if (server.Length > 0) config.ServerId = server;

            Log.Info("the address, key and server moved from " + LegacyFile + " to " + ConfigurationFile + ". " + LegacyFile + " is not read any more and can be deleted.");
            // Only the in-memory configuration has changed; this method itself writes no file.
            return true;
        }
    }
}
