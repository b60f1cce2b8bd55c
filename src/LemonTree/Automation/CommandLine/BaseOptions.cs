/*
 * Holds the options that every command verb can take: a license, given either as a path or as the
 * license text itself, and the log verbosity. Program reads any parsed verb through this type to
 * get Verbosity.
 */
using CommandLine;
using LemonTree.Configuration.Automation;

namespace LemonTree.Automation.CommandLine
{
    public class BaseOptions
    {
        [Option("license", Required = false, HelpText = "Path to a folder or file with a license or license as string.")]
        public string? License { get; set; }

        /// <summary>
        /// Decides how License is read: as a folder or file path, or as the license content itself.
        /// </summary>
        [Option("licenseType", Required = false, Default = LicenseType.Path, HelpText = "Type of the license in option 'license'. Allowed values are 'path' and 'string'. Default is 'path'.")]
        public LicenseType LicenseType { get; set; }

        /// <summary>
        /// Program maps this to a log level; the default Quiet maps to LogLevel.None, which turns
        /// console logging off.
        /// </summary>
        [Option("verbosity", Required = false, Default = LoggingVerbosityEnum.Quiet, HelpText = "Sets the verbosity level of the command. Allowed values are 'quiet', 'minimal', 'normal', 'detailed' and 'diagnostic'. The default is 'quiet'.")]
        public LoggingVerbosityEnum Verbosity { get; set; }
    }
}
