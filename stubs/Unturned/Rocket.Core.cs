/*
 * Stand-in for the game host's Rocket.Core library, not the real one: the registered commands,
 * the permission groups kept in Permissions.config.xml, a configuration kept in an XML file, and
 * the log, which goes to standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Rocket.API;
using Rocket.API.Serialisation;
using Rocket.Core.Commands;
using Rocket.Core.Logging;
using Rocket.Core.Permissions;

namespace Rocket.Core
{
    /// <summary>Rocket's services, set when PluginHost loads a plugin.</summary>
    public static class R
    {
        public static RocketCommandManager Commands { get; internal set; }
        public static RocketPermissionsManager Permissions { get; internal set; }
    }
}

namespace Rocket.Core.Logging
{
    /// <summary>The server log: one line each on standard output.</summary>
    public static class Logger
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(string message)
        {
            Console.WriteLine("[warning] " + message);
        }

        public static void LogError(string message)
        {
            Console.WriteLine("[error] " + message);
        }

        public static void LogException(Exception exception, string message)
        {
            Console.WriteLine("[error] " + message + ": " + exception);
        }
    }
}

namespace Rocket.Core.Commands
{
    /// <summary>The commands that plugins registered, run by name from a typed line.</summary>
    public sealed class RocketCommandManager
    {
        readonly List<RegisteredRocketCommand> commands = new List<RegisteredRocketCommand>();

        internal void Register(IRocketCommand command)
        {
            commands.Add(new RegisteredRocketCommand(command));
        }

        /// <summary>The command of that name or alias, ignoring case, or null.</summary>
        public IRocketCommand GetCommand(string name)
        {
            return commands.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)
                || item.Aliases.Any(alias => string.Equals(alias, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Runs the command that the line's first word names with the other words as arguments.
        /// False when there is no such command; a caller the command does not allow is told so.
        /// </summary>
        public bool Execute(IRocketPlayer caller, string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            IRocketCommand command = words.Length == 0 ? null : GetCommand(words[0]);
            if (command == null)
            {
                return false;
            }

            bool console = caller is ConsolePlayer;
            if (command.AllowedCaller == (console ? AllowedCaller.Player : AllowedCaller.Console))
            {
                Logger.LogWarning(command.Name + " cannot be run " + (console ? "from the console" : "by a player"));
                return true;
            }

            command.Execute(caller, words.Skip(1).ToArray());
            return true;
        }

        /// <summary>A plugin's command as Rocket keeps it.</summary>
        public sealed class RegisteredRocketCommand : IRocketCommand
        {
            public RegisteredRocketCommand(IRocketCommand command)
            {
                Command = command;
            }

            public IRocketCommand Command { get; private set; }
            public AllowedCaller AllowedCaller { get { return Command.AllowedCaller; } }
            public string Name { get { return Command.Name; } }
            public string Help { get { return Command.Help; } }
            public string Syntax { get { return Command.Syntax; } }
            public List<string> Aliases { get { return Command.Aliases; } }
            public List<string> Permissions { get { return Command.Permissions; } }

            public void Execute(IRocketPlayer caller, string[] command)
            {
                Command.Execute(caller, command);
            }
        }
    }
}

namespace Rocket.Core.Permissions
{
    /// <summary>Permissions.config.xml: the groups, written back whenever a member changes.</summary>
    [XmlRoot("RocketPermissions")]
    public sealed class RocketPermissions
    {
        public List<RocketPermissionsGroup> Groups { get; set; } = new List<RocketPermissionsGroup>();
    }

    /// <summary>The permission groups and their members, read from and kept in one file.</summary>
    public sealed class RocketPermissionsManager
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RocketPermissions));

        readonly string path;
        readonly RocketPermissions permissions;

        public RocketPermissionsManager(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                permissions = new RocketPermissions();
                return;
            }

            using (var reader = File.OpenRead(path))
            {
                permissions = (RocketPermissions)Serializer.Deserialize(reader);
            }
        }

        /// <summary>The group with that id, ignoring case, or null.</summary>
        public RocketPermissionsGroup GetGroup(string groupId)
        {
            return permissions.Groups.FirstOrDefault(group => string.Equals(group.Id, groupId, StringComparison.OrdinalIgnoreCase));
        }

        public RocketPermissionsProviderResult AddPlayerToGroup(string groupId, IRocketPlayer player)
        {
            RocketPermissionsGroup group = GetGroup(groupId);
            if (group == null)
            {
                return RocketPermissionsProviderResult.GroupNotFound;
            }

            if (group.Members.Contains(player.Id))
            {
                return RocketPermissionsProviderResult.DuplicateEntry;
            }

            group.Members.Add(player.Id);
            Save();
            return RocketPermissionsProviderResult.Success;
        }

        public RocketPermissionsProviderResult RemovePlayerFromGroup(string groupId, IRocketPlayer player)
        {
            RocketPermissionsGroup group = GetGroup(groupId);
            if (group == null)
            {
                return RocketPermissionsProviderResult.GroupNotFound;
            }

            if (!group.Members.Remove(player.Id))
            {
                return RocketPermissionsProviderResult.PlayerNotFound;
            }

            Save();
            return RocketPermissionsProviderResult.Success;
        }

        void Save()
        {
            using (var writer = File.Create(path))
            {
                Serializer.Serialize(writer, permissions);
            }
        }
    }
}

namespace Rocket.Core.Assets
{
    /// <summary>
    /// An object kept in an XML file: read when the file exists, otherwise filled with its
    /// defaults and written.
    /// </summary>
    public sealed class XMLFileAsset<T> where T : class, IRocketPluginConfiguration, new()
    {
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        readonly string path;

        public XMLFileAsset(string path)
        {
            this.path = path;
            if (File.Exists(path))
            {
                using (var reader = File.OpenRead(path))
                {
                    Instance = (T)Serializer.Deserialize(reader);
                }
                return;
            }

            Instance = new T();
            Instance.LoadDefaults();
            Save();
        }

        public T Instance { get; private set; }

        public void Save()
        {
            using (var writer = File.Create(path))
            {
                Serializer.Serialize(writer, Instance);
            }
        }
    }
}
