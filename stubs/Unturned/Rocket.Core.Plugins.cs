/*
 * Stand-in for the game host's Rocket plugin loading, not the real one. PluginHost does Rocket's
 * part for one plugin assembly: it makes the plugin's folder under Rocket/Plugins, opens the
 * permission groups, registers the assembly's commands, creates the plugin, loads its
 * configuration and calls Load. Frame then calls the plugin's Update by name, as Unity does once a
 * frame, until Unload.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rocket.API;
using Rocket.API.Collections;
using Rocket.Core.Assets;
using Rocket.Core.Commands;
using Rocket.Core.Logging;
using Rocket.Core.Permissions;

namespace Rocket.Core.Plugins
{
    /// <summary>A plugin as Rocket runs it: its folder, its texts, Load and Unload.</summary>
    public abstract class RocketPlugin
    {
        TranslationList translations;

        public string Name { get; private set; }

        /// <summary>The plugin's own folder, Rocket/Plugins/&lt;assembly name&gt;.</summary>
        public string Directory { get; private set; }

        public virtual TranslationList DefaultTranslations
        {
            get { return new TranslationList(); }
        }

        /// <summary>The text of that key with its placeholders filled, or the key when there is none.</summary>
        public string Translate(string translationKey, params object[] placeholder)
        {
            string text;
            return translations.TryGetValue(translationKey, out text) ? string.Format(text, placeholder) : translationKey;
        }

        protected virtual void Load()
        {
        }

        protected virtual void Unload()
        {
        }

        internal virtual void Open(string name, string directory)
        {
            Name = name;
            Directory = directory;
            translations = DefaultTranslations;
        }

        internal void Start()
        {
            Load();
        }

        internal void Stop()
        {
            Unload();
        }
    }

    /// <summary>A plugin with a configuration kept in &lt;name&gt;.configuration.xml in its folder.</summary>
    public abstract class RocketPlugin<TConfiguration> : RocketPlugin
        where TConfiguration : class, IRocketPluginConfiguration, new()
    {
        public XMLFileAsset<TConfiguration> Configuration { get; private set; }

        internal override void Open(string name, string directory)
        {
            base.Open(name, directory);
            Configuration = new XMLFileAsset<TConfiguration>(Path.Combine(directory, name + ".configuration.xml"));
        }
    }

    /// <summary>Rocket's and Unity's part in running one plugin on a server folder.</summary>
    public sealed class PluginHost
    {
        readonly MethodInfo update;
        bool loaded;

        public PluginHost(string serverFolder, Assembly assembly)
        {
            string rocket = Path.Combine(serverFolder, "Rocket");
            string name = assembly.GetName().Name;
            string directory = Path.Combine(rocket, "Plugins", name);
            System.IO.Directory.CreateDirectory(directory);

            R.Permissions = new RocketPermissionsManager(Path.Combine(rocket, "Permissions.config.xml"));
            R.Commands = new RocketCommandManager();
            Type[] types = assembly.GetTypes().Where(type => !type.IsAbstract).ToArray();
            foreach (Type type in types.Where(type => typeof(IRocketCommand).IsAssignableFrom(type)))
            {
                R.Commands.Register((IRocketCommand)Activator.CreateInstance(type));
            }

            Plugin = (RocketPlugin)Activator.CreateInstance(types.First(type => typeof(RocketPlugin).IsAssignableFrom(type)));
            update = Plugin.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            Plugin.Open(name, directory);
            Logger.Log("loading plugin " + name);
            Plugin.Start();
            loaded = true;
        }

        public RocketPlugin Plugin { get; private set; }

        /// <summary>One frame: the plugin's Update, whose failure is logged as Unity does.</summary>
        public void Frame()
        {
            if (!loaded || update == null)
            {
                return;
            }

            try
            {
                update.Invoke(Plugin, null);
            }
            catch (TargetInvocationException exception)
            {
                Logger.LogException(exception.InnerException, "Update of " + Plugin.Name + " failed");
            }
        }

        public void Unload()
        {
            if (!loaded)
            {
                return;
            }

            loaded = false;
            Plugin.Stop();
            Logger.Log("unloaded plugin " + Plugin.Name);
        }
    }
}
