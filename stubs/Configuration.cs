// Stand-in for the configuration and settings libraries (LemonTree.Configuration.Automation,
// LemonTree.Settings): the shared licence settings and the folders searched for licences.
using System;
using System.IO;
using MelteBex.Components.Licensing.RLM;
using Microsoft.Extensions.Logging;

namespace LemonTree.Configuration.Automation
{
    /// <summary>
    /// The automation's configuration.
    /// </summary>
    public static class AutomationConfiguration
    {
        /// <summary>
        /// The logger factory kept by InitializeLogger.
        /// </summary>
        public static ILoggerFactory? LoggerFactory { get; private set; }

        /// <summary>
        /// Keeps the logger factory used by the configuration.
        /// </summary>
        public static void InitializeLogger(ILoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
        }

        public static class Licensing
        {
            /// <summary>
            /// The one licence setting shared by every licence check.
            /// </summary>
            public static LicenseControllerSettings LicenseSettingsAutomation { get; } = new();
        }

        public static class Paths
        {
            /// <summary>
            /// The folders searched for licence files: the current directory and its Licenses folder.
            /// </summary>
            public static string[] LicenseDirectoryPathsAutomation { get; } =
                { Environment.CurrentDirectory, Path.Combine(Environment.CurrentDirectory, "Licenses") };
        }
    }
}

namespace LemonTree.Settings
{
    /// <summary>
    /// The user's settings.
    /// </summary>
    public interface ISettingsService
    {
    }

    /// <summary>
    /// The settings when none are configured.
    /// </summary>
    public class DefaultSettingsService : ISettingsService
    {
    }
}
