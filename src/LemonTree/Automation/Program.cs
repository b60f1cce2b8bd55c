/*
 * Parses the command line into one of seven verb option types and configures logging and services
 * from the chosen verbosity. It then prints the product banner and dispatches to one handler per
 * verb, whose ExitCode becomes the process exit code. Main sets the static license and
 * commandInterface fields before dispatch, and the handlers rely on them, so a handler can only
 * run from that dispatch. Each handler checks the license first, then the model file or the
 * session, and only after that calls AutomationCommands. An exception that escapes Main gives the
 * exit code -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using LemonTree.Automation.CommandLine;
using LemonTree.Configuration.Automation;
using LemonTree.ModelSourceConnector.Contract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LemonTree.Backend.Implementation;
using LemonTree.ModelSourceConnector;
using LemonTree.Settings;

namespace LemonTree.Automation;

public static class Program
{
    // Map LoggingVerbosityEnum values to log levels
    private static readonly Dictionary<LoggingVerbosityEnum, LogLevel> verbosity_mapping =
        new()
        {
            { LoggingVerbosityEnum.Quiet, LogLevel.None },
            { LoggingVerbosityEnum.Minimal, LogLevel.Warning },
            { LoggingVerbosityEnum.Normal, LogLevel.Information },
            { LoggingVerbosityEnum.Detailed, LogLevel.Debug },
            { LoggingVerbosityEnum.Diagnostic, LogLevel.Trace }
        };

    private static LogLevel loggingLevel;
    /// <summary>
    /// Both fields are null until Main assigns them after parsing.
    /// </summary>
    private static AutomationCommands commandInterface;
    private static LicenseValidator license;

    public static int Main(string[] args)
    {
        try
        {
            // This is set before the service provider is built, so it is already in place when any
            // later code reads it.
            Environment.SetEnvironmentVariable("SQLite_NoConfigure", "1");

            // Option names and enum values match case-insensitively, so "--Verbosity detailed"
            // parses. With HelpWriter null the parser prints nothing itself, which leaves the help
            // built in WithNotParsed as the only help output. AutoVersion false removes the
            // built-in version handling.
            var parser = new Parser(settings =>
            {
                settings.CaseSensitive = false;
                settings.HelpWriter = null;
                settings.AutoVersion = false;
                settings.CaseInsensitiveEnumValues = true;
            });

            var results = parser.ParseArguments<DiffOptions, MergeOptions, ImportOptions,
                ConsistencyCheckOptions, PublishOptions, SvgExportOptions, TransferOptions>(args);

            // If parsing fails, results.Value is null and Normal (Information) stays in effect.
            // The option default would be Quiet, so this keeps failure messages visible.
            LoggingVerbosityEnum verbosity = LoggingVerbosityEnum.Normal;
            if (results.Value is not null)
            {
                // Any verb type is read through BaseOptions; a type that does not derive from it
                // would throw InvalidCastException here, which the catch turns into -1.
                verbosity = ((BaseOptions)results.Value).Verbosity;
            }

            // For example, Minimal gives LogLevel.Warning and Diagnostic gives LogLevel.Trace.
            loggingLevel = verbosity_mapping[verbosity];
            using ServiceProvider? serviceProvider = BuildServiceProvider(loggingLevel);
            // ValidateLicense in the handlers goes through this instance.
            license = new LicenseValidator(serviceProvider.GetRequiredService<ILoggerFactory>());
            commandInterface = new AutomationCommands(serviceProvider);

            var executingAssembly = Assembly.GetExecutingAssembly();
            // A missing assembly attribute yields an empty string, so a banner line can be blank
            // instead of failing.
            var copyright = executingAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
            var product = executingAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "";
            var fileVersion = executingAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";

            Console.WriteLine(copyright);
            Console.WriteLine(product + " " + fileVersion);

            results.WithNotParsed(_ =>
            {
                var helpText = HelpText.AutoBuild(results, h =>
                {
                    h.AutoVersion = false;
                    h.AddDashesToOption = true;
                    h.Heading = "";
                    h.Copyright = "";
                    return h;
                });
                Console.WriteLine(helpText);
            });

            // Override settings file loaded with base allowed model sources for CLI commands
            serviceProvider.GetRequiredService<IAllowedModelSourceResolver>().OverrideBaselineAllowedModelSourcesWrite(
                ModelSources.File |
                ModelSources.Folder |
                ModelSources.StarUml |
                ModelSources.Database);
            // The allowed-source override above runs before dispatch, so every verb sees it. Parse
            // failures fall through to InvalidArguments. Transfer takes only its options
            // and reaches the backend through commandInterface.
            return (int)results.MapResult<
                DiffOptions,
                MergeOptions,
                ImportOptions,
                ConsistencyCheckOptions,
                PublishOptions,
                SvgExportOptions,
                TransferOptions,
                ExitCode>(
                diffOptions => DiffReport(diffOptions, serviceProvider),
                mergeOptions => Merge(mergeOptions, serviceProvider),
                importOptions => Import(importOptions, serviceProvider),
                checkOptions => ConsistencyCheck(checkOptions, serviceProvider),
                publishOptions => Publish(publishOptions, serviceProvider),
                exportOptions => SvgExport(exportOptions, serviceProvider),
                Transfer,
                _ => ExitCode.InvalidArguments);
        }
        catch (Exception exception)
        {
            // The full exception text, including the stack trace, is logged; -1 is returned
            // directly rather than through an ExitCode member.
            LogMessage($"Unexpected Exception: {exception}");
            return -1;
        }
    }

    /// <summary>
    /// Logging goes to the console only, at the minimum level derived from verbosity, so
    /// LogLevel.None suppresses all logger output. The settings service is registered as a
    /// singleton before the connector and backend services are added.
    /// </summary>
    private static ServiceProvider BuildServiceProvider(LogLevel logLevel)
    {
        var services = new ServiceCollection().AddLogging(builder =>
        {
            builder.ClearProviders();
            builder.AddConsole();
            builder.SetMinimumLevel(logLevel);
        });
        services.AddSingleton<ISettingsService, DefaultSettingsService>();
        services.AddModelSourceConnectorServices();
        services.AddBackendServices(useLegacyModelSourceConnector: true);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Runs the shared precondition checks for verbs that act on a single model file and returns
    /// the first failing code. The license is checked first, so an unlicensed run reports
    /// LicenseError even when the model file is missing. The first parameter receives the License
    /// option text.
    /// </summary>
    private static ExitCode PerformCommon(string licenseType, LicenseType licenseTypeEnum, string model,
        IAllowedModelSourceResolver modelSourceConfiguration, ILoggerFactory loggerFactory)
    {
        if (!license.ValidateLicense(licenseType, licenseTypeEnum))
        {
            LogMessage("No valid license found! Please contact support@vendor.example");
            return ExitCode.LicenseError;
        }

        // File.Exists returns false for a null path and for a directory, and both cases end up
        // here as InvalidArguments.
        if (!File.Exists(model))
        {
            LogMessage("Error: File 'model' (" + model + ") doesn't exist.");
            return ExitCode.InvalidArguments;
        }

        ModelSourceFactory msf = new ModelSourceFactory(modelSourceConfiguration, loggerFactory);

        if (!msf.IsModelSourceAllowed(model, true))
        {
            LogMessage("Model Source is not allowed!");
            return ExitCode.NonAllowedModelSource;
        }

        return ExitCode.Success;
    }

    private static ExitCode SvgExport(SvgExportOptions options, IServiceProvider serviceProvider)
    {
        LogMessage("SvgExport");

        var ret = PerformCommon(options.License, options.LicenseType, options.Model,
            serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), serviceProvider.GetRequiredService<ILoggerFactory>());
        if (ret != ExitCode.Success)
        {
            return ret;
        }

        // The output directory is not created; it must already exist.
        if (!Directory.Exists(options.DiagramDirectory))
        {
            LogMessage(options.DiagramDirectory + " doesn't exist!");
            return ExitCode.InvalidArguments;
        }

        var diagramExport = new Uml2Svg.SvgExport.DiagramExport(serviceProvider.GetRequiredService<ILoggerFactory>());

        try
        {
            // A FilenamePattern value that is not defined in the enum, such as one past its last
            // member, is reported on the console and replaced by HexGuidSingleFile.
            Uml2Svg.SvgExport.FilenamePattern pattern = Uml2Svg.SvgExport.FilenamePattern.HexGuidSingleFile;
            if (Enum.IsDefined(typeof(Uml2Svg.SvgExport.FilenamePattern), options.FilenamePattern))
            {
                pattern = (Uml2Svg.SvgExport.FilenamePattern)options.FilenamePattern;
            }
            else
            {
                Console.WriteLine($"Invalid filenname pattern '{options.FilenamePattern}'. Using default value '0'.");
            }

            LogMessage("Model: " + options.Model);
            LogMessage("Output: " + options.DiagramDirectory);
            LogMessage($"Filename pattern: {pattern}");

            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            var result = diagramExport.ExportAllDiagrams(options.DiagramDirectory, options.Model, pattern);

            stopwatch.Stop();
            LogMessage("Elapsed time:" + stopwatch.Elapsed.ToString());

            // A non-Ok export result is only logged together with its code; the method still
            // returns Success.
            if (result != Uml2Svg.SvgExport.ErrorCode.Ok)
            {
                LogMessage($"Issues occurred creating the diagrams. Supportcode: {result}");
            }
        }
        catch (Exception exception)
        {
            LogMessage(exception.ToString());
            return ExitCode.UnknownError;
        }

        return ExitCode.Success;
    }

    private static ExitCode ConsistencyCheck(ConsistencyCheckOptions options, IServiceProvider serviceProvider)
    {
        LogMessage("Starting Consistency Check");
        LogMessage(options.ToString());

        var ret = PerformCommon(options.License, options.LicenseType, options.Model,
            serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), serviceProvider.GetRequiredService<ILoggerFactory>());
        if (ret != ExitCode.Success)
        {
            return ret;
        }

        try
        {
            // The ExitCode from the validation is passed through unchanged as the result of the
            // verb.
            ExitCode result = commandInterface.ValidateModel(options.Model);
            LogMessage("Finished Consistency Check");
            return result;
        }
        catch (Exception exception)
        {
            LogMessage("Error: " + exception.Message);
            return ExitCode.UnknownError;
        }
    }

    private static ExitCode Import(ImportOptions options, IServiceProvider serviceProvider)
    {
        LogMessage("Starting Import");
        LogMessage(options.ToString());

        var ret = PerformCommon(options.License, options.LicenseType, options.Model,
            serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), serviceProvider.GetRequiredService<ILoggerFactory>());
        if (ret != ExitCode.Success)
        {
            return ret;
        }

        foreach (var component in options.Components)
        {
            var fileExists = true;

            if (!File.Exists(component))
            {
                fileExists = false;
                try
                {
                    var files = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(component))!,
                        Path.GetFileName(component), SearchOption.TopDirectoryOnly);
                    if (files.Length != 0)
                    {
                        LogMessage($"Found {files.Length} files via {component}");
                        fileExists = true;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            if (!fileExists)
            {
                LogMessage("No file(s) found with " + component);
                return ExitCode.InvalidArguments;
            }
        }

        LogMessage("Installing...");
        try
        {
            // Patterns are expanded into concrete paths here, because the check above only
            // confirmed that at least one match exists.
            ExitCode result =
                commandInterface.ImportPackages(LicenseValidator.ExpandGlobPaths(options.Components),
                    options.Model, options.AbortOnError, options.AsReadOnly);
            LogMessage("Finished Import");
            return result;
        }
        catch (Exception ex)
        {
            LogMessage("Error: " + ex.Message);
            return ExitCode.UnknownError;
        }
    }

    /// <summary>
    /// Diff skips PerformCommon because it works on the Base, Mine and Theirs models rather than on
    /// one model file. Session validation takes the place of the file and source checks, and every
    /// validation failure is reported as NonAllowedModelSource.
    /// </summary>
    private static ExitCode DiffReport(DiffOptions options, IServiceProvider serviceProvider)
    {
        LogMessage("Starting Diff");
        LogMessage(options.ToString());

        if (!license.ValidateLicense(options.License, options.LicenseType))
        {
            LogMessage("No valid license found! Please contact support@vendor.example");
            return ExitCode.LicenseError;
        }

        var sessionService = new Backend.Implementation.Services.LemonTreeSessionService(serviceProvider);

        var session = sessionService.CreateLemonTreeSession(options.Base, options.Mine, options.Theirs);
        var validationResult = sessionService.ValidateLemonTreeSession(session);
        if (!validationResult.Success)
        {
            WriteConsoleMessages(validationResult.ErrorMessages);
            return ExitCode.NonAllowedModelSource;
        }

        // This uses the same entry point as Merge, with fixed arguments in place of Merge's output
        // path, conflict-abort and dry-run options, and it adds the report file name and the
        // diagram flag.
        var ret = commandInterface.RunDiffMerge(session, true, "", true,
            options.SingleFileSession, false, options.DiffReportFilename, options.ReportIncludeDiagrams);

        LogMessage("Finished Diff");
        return ret;
    }

    private static ExitCode Merge(MergeOptions options, IServiceProvider serviceProvider)
    {
        LogMessage("Starting Merge");
        LogMessage(options.ToString());

        if (!license.ValidateLicense(options.License, options.LicenseType))
        {
            LogMessage("No valid license found! Please contact support@vendor.example");
            return ExitCode.LicenseError;
        }

        var sessionService = new Backend.Implementation.Services.LemonTreeSessionService(serviceProvider);

        // Session creation receives an empty string when no output path is given.
        var session = sessionService.CreateLemonTreeSession(options.Base, options.Mine, options.Theirs, options.Out ?? "");
        var validationResult = sessionService.ValidateLemonTreeSession(session);
        if (!validationResult.Success)
        {
            WriteConsoleMessages(validationResult.ErrorMessages);
            return ExitCode.NonAllowedModelSource;
        }

        // ExitCode from the run, including conflict outcomes, is returned unchanged after being
        // logged.
        ExitCode ret = commandInterface.RunDiffMerge(session, false, options.Out, options.AbortOnConflict,
            options.SingleFileSession, options.DryRun, options.DiffReportFilename, options.ReportIncludeDiagrams);

        LogMessage($"Finished Merge with: {ret}");
        return ret;
    }

    private static ExitCode Publish(PublishOptions options, IServiceProvider serviceProvider)
    {
        LogMessage("Starting Publish");
        LogMessage(options.ToString());

        var ret = PerformCommon(options.License, options.LicenseType, options.Model,
            serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), serviceProvider.GetRequiredService<ILoggerFactory>());
        if (ret != ExitCode.Success)
        {
            return ret;
        }

        if (!Directory.Exists(options.PackageDirectory))
        {
            LogMessage(options.PackageDirectory + " doesn't exist!");
            return ExitCode.InvalidArguments;
        }

        // When All is set, the list stays empty and the per-GUID checks are skipped. Otherwise
        // each value goes through LicenseValidator.WrapInBraces and must then parse as a Guid. The
        // wrapped text, not the raw input, is what gets passed on, and the first value that does
        // not parse stops the run with InvalidArguments.
        var guids = new List<string>();
        if (!options.All)
        {
            foreach (var guid in options.ComponentGuids)
            {
                var value = LicenseValidator.WrapInBraces(guid);

                if (!Guid.TryParse(value, out _))
                {
                    LogMessage("Invalid Guid \"" + guid + "\"");
                    return ExitCode.InvalidArguments;
                }

                guids.Add(value);
            }
        }

        LogMessage("Publishing...");

        ret = commandInterface.PublishComponents(
            options.Model,
            options.PackageDirectory!,
            guids,
            options.All,
            options.ReleaseNotes,
            options.Salt);

        LogMessage($"Finished Publish with {ret}");

        return ret;
    }

    /// <summary>
    /// Takes only its options, so MapResult can pass it as a method group. It performs no
    /// model-file or allowed-source check of its own; only the license is checked before the
    /// backend call.
    /// </summary>
    private static ExitCode Transfer(TransferOptions options)
    {
        LogMessage("Starting Transfer");
        LogMessage(options.ToString());

        if (!license.ValidateLicense(options.License, options.LicenseType))
        {
            LogMessage("No valid license found! Please contact support@vendor.example");
            return ExitCode.LicenseError;
        }

        LogMessage("Transfering...");
        ExitCode ret = commandInterface.TransferModel(options.Source, options.Target);

        LogMessage($"Finished Transfer with {ret}");

        return ret;
    }

    #region Helper methods

    /// <summary>
    /// Each session validation error is logged as its own message, in list order.
    /// </summary>
    private static void WriteConsoleMessages(List<string> errorMessages)
    {
        foreach (var errorMessage in errorMessages)
        {
            LicenseValidator.LogMessage(errorMessage);
        }
    }

    private static void LogMessage(string message)
    {
        LicenseValidator.LogMessage(message);
    }

    #endregion
}
