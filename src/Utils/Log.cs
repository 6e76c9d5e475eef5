/*
 * Writes the plugin's lines to the server log through Rocket's logger, each marked with the
 * plugin's name.
 */
using System;
using Rocket.Core.Logging;

namespace dorraTro.Utils
{
    /// <summary>The server log, for the operator.</summary>
    internal static class Log
    {
        private const string Prefix = "dorraTro: ";

        public static void Info(string message)
        {
            Logger.Log(Prefix + message);
        }

        public static void Warning(string message)
        {
            Logger.LogWarning(Prefix + message);
        }

        public static void Error(string message)
        {
            Logger.LogError(Prefix + message);
        }

        public static void Exception(Exception exception, string message)
        {
            Logger.LogException(exception, Prefix + message);
        }
    }
}
