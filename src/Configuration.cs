/*
 * The plugin's settings as Rocket keeps them in dorraTro.configuration.xml: where the store's API
 * is, the store key, the server this installation delivers for, and whether purchases are given at
 * once. ConnectionSettings checks them before anything connects.
 */
using Rocket.API;

namespace dorraTro
{
    /// <summary>
    /// What the operator sets. LoadDefaults fills a new file: the platform address, no key and no
    /// server yet, and purchases that wait for /store.
    /// </summary>
    public sealed class Configuration : IRocketPluginConfiguration
    {
        public string ApiUrl { get; set; }
        public string Key { get; set; }
        /// <summary>Empty when the key is bound to one server.</summary>
        public string ServerId { get; set; }
        /// <summary>Gives new purchases to an online buyer at once instead of announcing them.</summary>
        public bool AutoClaim { get; set; }

        public void LoadDefaults()
        {
            ApiUrl = "https://platform.example";
            Key = "";
            ServerId = "";
            AutoClaim = false;
        }
    }
}
