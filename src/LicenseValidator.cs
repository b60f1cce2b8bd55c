using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;
using LemonTree.Automation;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using LemonTree.Configuration.Automation;

using MelteBex.Components.Licensing.RLM;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("test")] // for unit testing.

/// <summary>
/// Helper class for main class that incorporates several common tasks such as:
/// 
/// - license handling
/// - console output
/// - file path resolves
/// - output path checks
/// </summary>
/// 
class LicenseValidator
{
    private readonly ILogger mLogger;
    private readonly ILoggerFactory mLoggerFactory;
    public LicenseValidator(ILoggerFactory loggerFactory)
    {
        mLoggerFactory = loggerFactory;
        mLogger = loggerFactory.CreateLogger<LicenseValidator>();
        // The configuration logger uses the same factory, which is also kept for the
        // LicenseController created during validation.
        AutomationConfiguration.InitializeLogger( mLoggerFactory );
    }

    /// <summary>
    /// Checks if outfilename is inside an existing or non-existing folder. 
    /// An invalid path, path too long or any other Exception can lead to false.
    /// </summary>
    /// <param name="outfilename">Output path to check <see cref="string"/>.</param>
    /// <returns>[true] if everything is fine, [false] if file can get written or not <see cref="bool"/>.</returns>
    internal static bool EnsureOutputDirectory(string outfilename)
    {
        string outDir = string.Empty;

        // GetFullPath resolves relative names against the current directory first, so "out.xml"
        // yields the current directory.
        try
        {
            // for getting the directory only it is recommend to use GetDirectoryName 
            // instead of GetFullPath.
            // https://learn.microsoft.com/dotnet/api/system.io.path.getfullpath#remarks
            outDir = Path.GetDirectoryName(Path.GetFullPath(outfilename));
        }
        catch (ArgumentException e)
        {
            LogException(e, $"The path '{outfilename}' parameter contains invalid characters, is empty, or contains only white spaces.");
            return false;
        }
        catch (PathTooLongException e)
        {
            LogException(e, $"The path '{outfilename}' parameter is longer than the system-defined maximum length.");
            return false;
        }
        catch (Exception e)
        {
            LogMessage("Error: '" + e.Message + "'");
            return false;
        }
        if (!Directory.Exists(outDir))
        {
            try
            {
                // CreateDirectory also creates every missing parent folder.
                Directory.CreateDirectory(outDir);
            }
            catch (Exception e)
            {
                LogException(e, $"Error creating output directory '{outDir}'");
                return false;
            }
        }

        // true only means the folder exists; write access to the file itself is not checked.
        return true;
    }

    /// <summary>
    /// Checks whether a valid license can be found in the path.
    /// 
    /// license: license can be a file (license.lic), a directory where the Application Checker 
    ///          searches for all License files(recursively for *.lic), a Uri e.g. http://, 
    ///          a Uri string e.g. htt://, or Uri array e.g. [http://, http://]
    /// </summary>
    /// <param name="licenseSettings">The licensesettings for the </param>
    /// <param name="licenseDirectoryPaths"></param>
    internal void SetLicensePathFromDirectories(LicenseControllerSettings? licenseSettings, string[]? licenseDirectoryPaths)
    {
        // If either argument is null, nothing changes.
        if (licenseSettings is not null && licenseDirectoryPaths is not null)
        {
            foreach (string licenseDirectoryPath in licenseDirectoryPaths)
            {
                if (string.IsNullOrWhiteSpace(licenseDirectoryPath)) continue;
                // Blank entries and missing folders are skipped without logging.
                if (!Directory.Exists(licenseDirectoryPath)) continue;

                // A License Folder has been given.
                // This folder needs to be given to the license checker. 
                // The license checkers then reads all License files recursively.
                try
                {
                    // Without a SearchOption, only the folder's top level is searched, so .lic
                    // files kept only in subfolders do not select this folder.
                    FileInfo[] licenseFiles = new DirectoryInfo(licenseDirectoryPath).GetFiles("*.lic");
                    if (licenseFiles.Length > 0)
                    {
                        // There is/are license file(s) in the License-Folder. This is sufficient.
                        // We don't care about the file itself.
                        // We can add nothing to the licenseFile Variable
                        // The Licensing Controller will pick them up automatically
                        licenseSettings.LicensePath = licenseDirectoryPath;
                        mLogger.LogInformation($"License file found in directory '{licenseDirectoryPath}'. Updated the license settings accordingly.");
                        // The first folder that holds a license wins, so array order sets
                        // priority.
                        break; // no need to search any further.
                    }
                }
                catch (Exception ex)
                {
                    // catching all exceptions, as any errors here would lead to no licenses being used at all.
                    mLogger.LogWarning(ex, "");
                }
            }
        }
    }

    /// <summary>
    /// A license path containing any of these characters makes ValidateLicense return false.
    /// </summary>
    private static readonly char[] InvalidLicensePathCharacters = { '@' };

    /// <summary>
    /// Check if a correct license can be found.
    /// </summary>
    /// <param name="license">license can be a file (license.lic), a directory where the license controller 
    /// searches for all License files(recursively for *.lic), a Uri e.g. http://, 
    /// a Uri string e.g. htt://, or Uri array e.g. [http://, http://]</param>
    /// <param name="licenseType"></param>
    /// <returns>A boolean indicating if the check was valid or not.</returns>
    internal bool ValidateLicense(string license, LicenseType licenseType)
    {
        LicenseControllerSettings licenseControllerSettings = AutomationConfiguration.Licensing.LicenseSettingsAutomation;
        string licenseAsString = "";

        // With a null license, licenseType is ignored. If no configured directory holds a .lic
        // file, LicensePath keeps whatever value the settings already had.
        if (license is null)
        {
            // No Parameter was specified. Use the license directories from appsettings.json
            SetLicensePathFromDirectories(AutomationConfiguration.Licensing.LicenseSettingsAutomation, AutomationConfiguration.Paths.LicenseDirectoryPathsAutomation);
        }
        else
        {
            switch (licenseType)
            {
                case LicenseType.Path:
                    licenseAsString = license;
                    break;
                case LicenseType.String:
                    // A license given as text is written to a temporary file, and that file's path
                    // then passes the same existence check as a file license.
                    licenseAsString = TempLicenseFile.Create(license);
                    break;
                default:
                    LogMessage($"Error: Unknown license type given. {licenseType}");
                    return false;
            }

            if (File.Exists(licenseAsString) || Directory.Exists(licenseAsString))
            {
                // A directory is accepted too. The absolute path is stored so the later check
                // doesn't depend on the current directory.
                licenseControllerSettings.LicensePath = Path.GetFullPath(licenseAsString);
            }
            else
            {
                LogMessage("Error: Invalid license path given. " + licenseAsString);
                return false;
            }
        }

        // The character check covers the path however it was set: here, from the directories, or
        // already present in the settings.
        if (!string.IsNullOrWhiteSpace(licenseControllerSettings.LicensePath))
        {
            IEnumerable<char> invalidCharacters = licenseControllerSettings.LicensePath.ToCharArray()
                                                                                        .Where(c => InvalidLicensePathCharacters.Contains(c));
            // Any listed character stops validation before the controller is built. With two '@'
            // the message says "characters".
            if (invalidCharacters.Any())
            {
                LogMessage($"Warning: Invalid {((invalidCharacters.Count() == 1) ? "character" : "characters")} '{string.Join("', '", invalidCharacters)}' found in license path \"{licenseControllerSettings.LicensePath}\". Proceeding...");
                return false;
            }
        }

        // Activate the license
        LicenseController licenseController = new( AutomationConfiguration.Licensing.LicenseSettingsAutomation, mLoggerFactory );
        // The controller reads AutomationConfiguration.Licensing.LicenseSettingsAutomation, the
        // settings updated above.
        CheckLicenseResult checkLicenseResult = licenseController.CheckLicense(null);
        if (!checkLicenseResult.IsLicenseValid)
        {
            string message = "Error: no valid license found. "
                           + licenseController.LicenseResponse.LastErrorMessage;
            LogMessage(message);
            return false;
        }

        LogMessage("Valid license found.");
        return true;
    }

    /// <summary>
    /// Iterates through a list of string (paths) and yields all files matching.
    /// <para>As a result filepaths that contain wildcards (e.g. *) will e.g. give back several files</para>
    /// </summary>
    /// <param name="filePaths">List of filepaths or directories <see cref="IEnumerable{T}"/> (<see cref="string"/>).</param>
    /// <returns>Files found based on the filepaths / directories given <see cref="IEnumerable{T}"/> (<see cref="string"/>).</returns>
    internal static IEnumerable<string> ExpandGlobPaths(IEnumerable<string> filePaths)
    {
        // Results are yielded lazily, so paths are matched and exceptions are raised only when the
        // caller enumerates.
        foreach (string filePath in filePaths)
        {
            string fp = filePath.Replace("\\", "/");
            // Each path gets a new matcher, so a file matched by two patterns is yielded twice,
            // and a pattern matching nothing adds nothing.
            Matcher matcher = new();

            // Patterns without a drive or a leading '/' are resolved against the current working directory.
            string baseDir = Environment.CurrentDirectory;
            int driveIndex = fp.IndexOf(":/");
            if (driveIndex >= 0)
            {
                // globbing does not support absolute paths containing a drive, i.e. 
                // baseDir + pattern must be used instead
                int idx = driveIndex + 2;
                baseDir = fp.Substring(0, idx);
                fp = fp.Substring(idx);
            }
            else if (fp.StartsWith("/"))
            {
                baseDir = "/";
                fp = fp.Substring(1);
            }

            matcher.AddInclude(fp);

            foreach (string str in matcher.GetResultsInFullPath(baseDir))
            {
                yield return str;
            }
        }
    }

    /// <summary>
    /// Console.WriteLine Wrapper that includes the optional params.
    /// </summary>
    /// <param name="message">Message to Write as <see cref="string"/>.</param>
    /// <param name="para">Optional Parameters to include in the message <see cref="object[]"/>.</param>
    internal static void LogMessage(string message, params object?[]? para)
    {
        // With arguments, message is a composite format string, so literal braces must be doubled.
        // Without arguments it is written verbatim, e.g. LogMessage("{0} files", 3) prints "3
        // files".
        if ((para is not null) && (para.Length > 0))
        {
            Console.WriteLine(message, para);
        }
        else
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Console.WriteLine Wrapper that writes exception and message to console.
    /// </summary>
    /// <param name="ex">Exception whose message is written to the console <see cref="Exception"/>.</param>
    /// <param name="message">Message to Write as <see cref="string"/>.</param>
    /// <param name="para">Optional Parameters to include in the message <see cref="object[]"/>.</param>
    internal static void LogException(Exception ex, string message, params object?[]? para)
    {
        LogMessage(message, para);
        // The exception text is written without arguments, so braces in it print as they are.
        LogMessage(" -> " + ex.Message);
    }

    /// <summary>
    /// Removes all " characters.
    /// If ending or beginning bracket are missing they will be appended.
    /// </summary>
    /// <param name="guid">GUID to convert <see cref="string"/>.</param>
    /// <returns>Converted GUID <see cref="string"/>.</returns>
    internal static string WrapInBraces(string guid)
    {
        // Every double quote is removed, inner ones included, and no GUID format is checked:
        // "\"abc\"" becomes "{abc}", "{abc" becomes "{abc}".
        string returnValue = guid.Replace("\"", string.Empty);

        if (!returnValue.StartsWith("{"))
        {
            returnValue = "{" + returnValue;
        }
        if (!returnValue.EndsWith("}"))
        {
            returnValue += "}";
        }

        return returnValue;
    }

}
