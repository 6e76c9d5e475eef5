/*
 * Stand-in for the game host's Rocket.API library, not the real one: the command, player,
 * configuration, translation and permission group types that the plugin compiles and runs
 * against.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Rocket.API
{
    /// <summary>Who may run a command: a player in chat, the console, or both.</summary>
    public enum AllowedCaller
    {
        Both,
        Player,
        Console
    }

    /// <summary>A command that Rocket runs by its name for a player or the console.</summary>
    public interface IRocketCommand
    {
        AllowedCaller AllowedCaller { get; }
        string Name { get; }
        string Help { get; }
        string Syntax { get; }
        List<string> Aliases { get; }
        List<string> Permissions { get; }
        void Execute(IRocketPlayer caller, string[] command);
    }

    /// <summary>Whoever runs a command, known by an id.</summary>
    public interface IRocketPlayer
    {
        string Id { get; }
    }

    /// <summary>A player known only by his id, online or not.</summary>
    public class RocketPlayer : IRocketPlayer
    {
        public RocketPlayer(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    /// <summary>The server console as the caller of a command.</summary>
    public sealed class ConsolePlayer : RocketPlayer
    {
        public ConsolePlayer()
            : base("Console")
        {
        }
    }

    /// <summary>A plugin's configuration, filled with its defaults when there is no file yet.</summary>
    public interface IRocketPluginConfiguration
    {
        void LoadDefaults();
    }

    /// <summary>How a change of a permission group ended.</summary>
    public enum RocketPermissionsProviderResult
    {
        Success,
        UnspecifiedError,
        DuplicateEntry,
        GroupNotFound,
        PlayerNotFound
    }
}

namespace Rocket.API.Collections
{
    /// <summary>A plugin's texts by key, with {0}, {1} placeholders.</summary>
    public sealed class TranslationList : Dictionary<string, string>
    {
    }
}

namespace Rocket.API.Serialisation
{
    /// <summary>One group of Permissions.config.xml with the players in it.</summary>
    [XmlType("Group")]
    public sealed class RocketPermissionsGroup
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }

        [XmlArrayItem("Member")]
        public List<string> Members { get; set; } = new List<string>();
    }
}
