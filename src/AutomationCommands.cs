/*
 * Implements the command-line automation commands: a diff-and-merge session run, importing package
 * files into a model, publishing configured components, checking a model's integrity and copying
 * one EA model store into another. Every command reports its outcome as an ExitCode, and several
 * of them catch exceptions and map them to a code. User-facing text goes through WriteHost and
 * LogError, which forward to LicenseValidator. The instance's single backend Context holds the
 * loaded models, the active diff context and the error flag of a diff-and-merge run, and
 * HandleProgressChanged feeds errors from progress reports into that flag.
 */
using CommandLine;
using LemonTree.Configuration.Automation;
using LemonTree.Packager;
using System;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using LemonTree.Backend.DataContracts;
using LemonTree.Backend.DataContracts.Interfaces;
using LemonTree.Backend.DataContracts.Models.Database;
using LemonTree.Backend.DataContracts.Models.ViewModels;
using LemonTree.Backend.Implementation.Manager;
using LemonTree.DiffAndMerge.DataContracts;
using LemonTree.DiffAndMerge.DataContracts.Context;
using LemonTree.DiffAndMerge.DataContracts.Model;
using LemonTree.DiffAndMerge.DataContracts.Model.Branches;
using LemonTree.DiffAndMerge.Implementation.Internal.Diff;
using LemonTree.DiffAndMerge.Implementation.Internal.Merge;
using LemonTree.ModelSourceConnector;
using LemonTree.ModelSourceConnector.Contract;
using LemonTree.Packager.Configuration;
using LemonTree.Packager.DTO;
using LemonTree.Packager.Exceptions;
using LemonTree.Packager.ModelLocation;
using LemonTree.Packager.PackageFormats;
using LemonTree.Packager.Repositories.Model;
using LemonTree.Packager.Test;
using LemonTree.Packager.Versioning;
using LemonTree.Settings;
using LieberLieber.DataModels.EaDb;
using LieberLieber.DataModels.UniqueMint.MetaData;
using LieberLieber.UniqueMint;
using LieberLieber.UniqueMint.Adapter.ReadEaDB;
using LieberLieber.UniqueMint.Adapter.ReadEaDB.Configuration;
using LieberLieber.UniqueMint.Adapter.ReadEaProfile;
using LieberLieber.UniqueMint.Adapters;
using LieberLieber.UniqueMint.Contracts;
using LieberLieber.UniqueMint.Facade;
using LieberLieber.UniqueMint.Raw;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Executes the automation commands
/// </summary>
internal class AutomationCommands
{
    private readonly ILogger _logger;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// Shared state for RunDiffMerge: it holds the model violations, the active diff context, the
    /// per-branch model data and the error flag that both the progress handler and the exit-code
    /// checks use.
    /// </summary>
    private readonly LemonTree.Backend.Implementation.Manager.Context _context;
    private readonly IServiceProvider _serviceProvider;

    public AutomationCommands(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;

        _loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
        _logger = _loggerFactory.CreateLogger<AutomationCommands>();
        // No startup configuration is passed, and one Context is shared by every command on this
        // instance.
        _context = new LemonTree.Backend.Implementation.Manager.Context(serviceProvider, null);
    }
    #region Session tool 
    /// <summary>
    /// Session executor
    /// </summary>
    internal ExitCode RunDiffMerge(ILemonTreeSession session, bool diffOnly, string outputPath = "", bool failOnConflict = true, string sessionFile = "", bool dryRun = false, string exportFile = "", bool includeDiagrams = false)
    {
        try
        {
            LogUtils.LogSystemInfo(_loggerFactory);
            SessionFileManager sessionManager = new SessionFileManager(_serviceProvider);
            // The returned instances are discarded, and only the accesses themselves are kept, so
            // they happen before the DiffAndMergeManager is created.
            _ = DiffRuleManager.GetInstance(_loggerFactory);
            _ = MergeRuleManager.Instance;
            DiffAndMergeManager diffAndMergeManager = new DiffAndMergeManager(_context, _serviceProvider);
            try
            {
                // A session that cannot be applied stops the run here, before any model is loaded.
                sessionManager.SetActiveSessionContext(session);
            }
            catch (Exception e)
            {
                LogError(e, "Exception while loading session configuration");
                return ExitCode.UnknownError;
            }

            // Each progress report passes through HandleProgressChanged, which only raises the
            // Context error flag that the HasError checks below read.
            Progress<DiffAndMergeProgress> progress = new Progress<DiffAndMergeProgress>(HandleProgressChanged);
            // -------------------------
            // Load
            // -------------------------
            WriteHost("Loading models...");

            // A default CancellationToken can never be cancelled, so loading always runs to
            // completion or to an exception.
            diffAndMergeManager.LoadModels(progress, new System.Threading.CancellationToken());

            // -------------------------
            // Error Handling
            // -------------------------
            var modelViolations = _context.GetModelViolations();
            // Only Fatal violations stop the run, and only those are printed. Warnings are kept
            // and loading goes on.
            if (modelViolations.Any(x => x.Category == "Fatal"))
            {
                foreach (var modelViolation in modelViolations)
                    if (modelViolation.Category == "Fatal")
                        WriteHost(modelViolation.ToString());
                return ExitCode.CorruptedModel;
            }
            
            if (_context.GetActiveDiffContext() is FailedDiffContext)
            {
                WriteHost("Active Diff Context is broken. This indicates an exception while loading the models. Stopping. Please check the log files " +
                    "for details.");
                return ExitCode.Error;
            }

            // -------------------------
            // Diffing
            // -------------------------
            
            WriteHost("Diffing models...");
            
            var diffContext = diffAndMergeManager.Diff(progress); // no call to context.SetDiffContext necessary as diff already does that
            // Diagnostic information from the diff is logged at debug level only, not written to
            // the host.
            foreach (var entry in _context.GetActiveDiffContext().Information)
            {
                _logger.LogDebug(entry.ToString());
            }

            // The flag is set if any progress report during loading or diffing carried an error.
            if (_context.HasError()) 
            {
                return ExitCode.Error;
            }

            // -------------------------
            // Merging
            // -------------------------

            WriteHost("Merging models...");

            var myPreMerge = diffAndMergeManager.PreMerge(diffContext, progress);

            // This counts merge-graph vertices that have at least one conflict, not the conflicts
            // themselves. For example, three vertices with 2, 0 and 1 conflicts give 2.
            var conflicts = myPreMerge.MergeGraph.Vertices.Count(x => x.Conflicts.Count > 0);
            // An entry counts once if any of its branch items is in a state other than equal or
            // EqualInt. So an entry with one equal item and one changed item counts as one
            // difference.
            var totalDiffs = diffContext.DiffEntries.Count(x => x.Items.Values.Any(x => x.DiffState != DiffState.equal && x.DiffState != DiffState.EqualInt));
            WriteHost($"Found {diffContext.DiffEntries.Count} potentially different elements.");
            WriteHost($"Found {totalDiffs} different elements.");
            WriteHost("If the number of potentially different elements is much higher than the number of different elements, it indicates that some properties without semantic significance (for example database IDs) have changed. LemonTree still works, but such changes slow down LemonTree significantly.");
            WriteHost($"Found conflicts: {conflicts}");

            // The report is written before the diffOnly and conflict exits, so it is produced even
            // when nothing is merged.
            if (!string.IsNullOrEmpty(exportFile))
            {
                var reportCreator = new ChangeReportWriter();
                reportCreator.WriteReport(_context, myPreMerge, exportFile, includeDiagrams, _loggerFactory);
            }

            if (!string.IsNullOrEmpty(sessionFile))
            {
                WriteHost("Writing session file '{0}'...", sessionFile);
                // A failed save ends the run with SessionWriteError, and nothing is merged.
                if (!sessionManager.SaveSingleFileSession(session, sessionFile))
                    return ExitCode.SessionWriteError;
            }

            if (diffOnly) // dry run without writing anything
                return ExitCode.Ok;

            // When failOnConflict is false, a conflicting merge still goes on to be written.
            if (failOnConflict && conflicts > 0)
            {
                WriteHost($"Found {conflicts} conflicts. Aborting.");
                return ExitCode.Conflicts;
            }

            // Unlike diffOnly, a dry run still passes the conflict check above and only skips the
            // write.
            if (!dryRun)
            {
                var modelData = _context.GetModelData();

                // The merged output is rooted at the source model's root unless PrepareOutputItem
                // returns a different root through outputRoot.
                ObjectId targetAssemblyGuid = modelData[Branch.Source].RootId;
                // A missing output directory is reported as FileNotAllowedExit before any output
                // item is prepared.
                if (!LicenseValidator.EnsureOutputDirectory(outputPath))
                {
                    WriteHost($"Directory for Output as specified in \"{outputPath}\" doesn't exist!");
                    return ExitCode.FileNotAllowedExit;
                }

                ObjectId outputRoot = default;
                IConfigurationItem configurationItem = diffAndMergeManager.PrepareOutputItem(
                    sessionManager.GetActiveSessionContext(), outputPath, ref outputRoot);
                if (outputRoot != ObjectId.Empty)
                {
                    WriteHost("Output file has changed. Re-Adjusting.");
                    targetAssemblyGuid = outputRoot;
                }
            
                // The target branch's model data is replaced by a factory opened read-write on the
                // prepared output item's connection string and rooted at targetAssemblyGuid. The
                // merged model is then written through that factory.
                modelData[Branch.Target] = new UniqueMintFactoryHelper(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), _loggerFactory).UpdateUmlFactory(modelData[Branch.Target], targetAssemblyGuid, configurationItem.ConnectionString, ConnectionMode.ReadWrite);

                WriteHost("Writing merged model...");
                diffAndMergeManager.WriteMergedModel(myPreMerge, modelData[Branch.Target], progress);
            }
            else
            {
                WriteHost("DryRun not writing merged model.");
            }

            // An error reported by progress during the merge write makes the run return Conflicts,
            // even though the write completed.
            return _context.HasError() ? ExitCode.Conflicts : ExitCode.Ok;
        }
        catch (Exception ex)
        {
            // Any exception not handled above, including failures while loading, diffing or
            // writing, ends the run as UnknownError.
            LogError(ex, "Merge failure!");
            return ExitCode.UnknownError;
        }
    }
    #endregion

    #region ExportModelTool

    /// <summary>
    /// Builds an intermediate repository that starts from the target model when the target is an
    /// allowed model source, and from an empty model otherwise. It imports each package file into
    /// that repository and then saves the result to targetFile. A failed package is rolled back and
    /// skipped. With failOnError, any failure returns before anything is saved.
    /// </summary>
    internal ExitCode ImportPackages(IEnumerable<string> files, string targetFile, bool failOnError, bool readOnly)
    {
        IIntermediateRepository intermediateModel = new IntermediateRepository("MyUml");
        // EmptyModel is the base revision for a target that is not an allowed model source, so the
        // import starts from an empty model.
        ObjectId dataRevision = intermediateModel.EmptyModel;
        EaFileConnectionService service = new EaFileConnectionService(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>());

        //open exisiting file if any
        if (new ModelSourceFactory(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), _loggerFactory).IsModelSourceAllowed(targetFile))
        {
            ConnectionInfo connectionInfo = EaDbConnectionProvider.ResolveConnectionString(targetFile);

            using (DbConnection dbConnection = EaDbConnectionProvider.OpenNewDbConnection(connectionInfo))
            {
                using (IEaDbReader eaModelReader = service.GetEaDbReader(connectionInfo?.ProviderName, dbConnection))
                {
                    //Read Model
                    dataRevision = intermediateModel.Read(service.GetReadConverter(eaModelReader));
                }
            }
        }

        StringVersionStrategy versionStrategy = new StringVersionStrategy();
        // The one versionStrategy instance is shared by the repository configuration and the
        // packager configuration below. The original-location strategy falls back to
        // fixedLocationStrategy.
        FixedModelLocationStrategy fixedLocationStrategy = new FixedModelLocationStrategy(_loggerFactory, "Referenced Components", "MPMS Specification and Configuration", SpecNamingStrategy.UseSpecNameProperty, true);
        OriginalModelLocationStrategy originalModelLocationStrategy = new OriginalModelLocationStrategy(_loggerFactory, "MPMS Specification and Configuration", OriginalLocationStrategyMatching.StartOfPath, true, SpecNamingStrategy.UseSpecNameProperty, fixedLocationStrategy);
        MpmsPackageFormatStrategy mpmsPackageFormatStrategy = new MpmsPackageFormatStrategy(_loggerFactory, true, false);
        ModelRepositoryConfiguration modelRepositoryConfiguration = new ModelRepositoryConfiguration(versionStrategy, originalModelLocationStrategy);
        PackagerConfiguration packagerConfiguration = new PackagerConfiguration(versionStrategy, mpmsPackageFormatStrategy);

        IUniqueMintFacade facade = UniqueMintFacadeFactory.CreateFacade(intermediateModel.GetView(dataRevision));
        ModelRepository modelRepositoryConnection = new ModelRepository(_loggerFactory, intermediateModel, facade,
            modelRepositoryConfiguration);
        // The repository must be initialized before packages are imported into it.
        modelRepositoryConnection.Initialize();

        // files is enumerated here and again by the loop, so it should yield the same items both
        // times.
        int allCount = files.Count();
        int successCount = 0;
        foreach (var packageFile in files)
        {
            WriteHost("Importing '{0}'...", packageFile);
            FileInfo fileInfo = new FileInfo(packageFile);
            // Reading the metadata and loading the package sit outside the try, so an exception
            // from either one leaves this method instead of skipping the package.
            var metadata = packagerConfiguration.ExportPackageStrategy.ReadMetadata(fileInfo);
            var inputModelId = packagerConfiguration.ExportPackageStrategy.LoadPackageIntoRepository(modelRepositoryConnection.IntermediateRepository, fileInfo);
            // The revision before this package is recorded so that a failed import can be rolled
            // back to it.
            var versionBeforeImport = modelRepositoryConnection.UniqueMintFacade.ModelView.CurrentRevision;
            try
            {
                // A package is imported read-only if its own metadata says so or if the caller
                // asked for read-only.
                modelRepositoryConnection.Import(inputModelId, metadata, metadata.ReadOnly || readOnly);
                WriteHost("Successfully imported '{0}'.", packageFile);
                successCount++;
            }
            catch
            {
                // Rolling back to the revision recorded before the import keeps a partly imported
                // package out of the repository. The next package then starts from the last
                // successful state.
                modelRepositoryConnection.ResetToData(versionBeforeImport);
                WriteHost("Importing '{0}' failed, skipping package.", packageFile);
            }
        }

        // For example, with 5 files and 4 imported this prints "Imported 4/5 with some errors!".
        // With failOnError it returns without saving, and otherwise the 4 packages are saved.
        if (successCount != allCount)
        {
            WriteHost($"Imported {successCount}/{allCount} with some errors!");

            if (failOnError)
            {
                WriteHost("Abort on failed Import nothing will be written to " + targetFile);
                return ExitCode.ExportModelFailedExportException;
            }
        }

        else
            WriteHost($"Imported {successCount}/{allCount} succesfully!");

        //write to new model
        WriteHost("Saving model to '{0}'...", targetFile);

        if (new ModelSourceFactory(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), _loggerFactory).IsModelSourceAllowed(targetFile))
        {
            // The target is opened again and read into a new revision, so the save below writes
            // only the difference between the target's stored state and the repository's current
            // revision.
            ConnectionInfo connectionInfo = EaDbConnectionProvider.ResolveConnectionString(targetFile, true);
            using (DbConnection dbConnection = EaDbConnectionProvider.OpenNewDbConnection(connectionInfo))
            {
                using (IEaDbReader eaModelReader = service.GetEaDbReader(connectionInfo?.ProviderName, dbConnection))
                {
                    dataRevision = intermediateModel.Read(service.GetReadConverter(eaModelReader));
                    EaDbWriterBase writeAdapter = service.GetEaDbWriter(connectionInfo.ProviderName, dbConnection);

                    var saveOptions = new SaveOptions
                    {
                        OnSaveProgress = ExportModelSaveProgressHandler
                    };

                    intermediateModel.Save(dataRevision, modelRepositoryConnection.UniqueMintFacade.ModelView.CurrentRevision, writeAdapter, saveOptions);
                }
            }
        }

        else
        {
            // Targets that are not allowed model sources are written as a whole export of the
            // current revision instead of a revision difference.
            ReadRawWriter writer = new ReadRawWriter(targetFile);
            writer.Export(intermediateModel, modelRepositoryConnection.UniqueMintFacade.ModelView.CurrentRevision);
        }

        WriteHost("Saved model.");


        return ExitCode.Ok;
    }

    #endregion

    #region PublishPackages

    /// <summary>
    /// Publishes either every configured component of the target model (wildcard) or the components
    /// whose Guids are listed. Only the first matching component gets the pathToResolve override.
    /// In wildcard mode the caller's interestingGuidList is extended with every component Guid.
    /// </summary>
    internal ExitCode PublishComponents(string targetModel, string pathToResolve, List<string> interestingGuidList, bool wildcard, string parameter, string prefix)
    {
        LemonTree.Packager.Packager packager = new LemonTree.Packager.Packager(_serviceProvider, targetModel, _context.GlobalRepository);

        Dictionary<string, RepositoryPath> overrideMap = new Dictionary<string, RepositoryPath>();
        RepositoryPath repositoryPath = new RepositoryPath { Location = pathToResolve, Alias = "tempOverride" };
        int foundCounter = 0;
        List<ComponentMetadataDTO> listedComponentMetadata = packager.GetAllComponents();
        WriteHost($"Found {listedComponentMetadata.Count} configured components in the model!");

        foreach (ComponentMetadataDTO item in listedComponentMetadata)
        {
            if(wildcard)
            {
                // This adds to the caller's list, so after a wildcard call it also holds every
                // component Guid found in the model.
                interestingGuidList.Add(item.Guid);
                CreateRepositoryPath(overrideMap, repositoryPath, item);
            }
            else if(interestingGuidList.Contains(item.Guid))
            {
                // Matches are counted for each component. A Guid listed twice but present once
                // gives a count of 1 against a list size of 2, which the check below reports as
                // not found.
                CreateRepositoryPath(overrideMap, repositoryPath, item);
                foundCounter++;
            }
        }


        // A Publish call that returns without throwing and with a result other than
        // MergeSuccessful leaves this value as the exit code.
        ExitCode result = ExitCode.PackageElementNotFound; //hard coded!


        // The check is skipped in wildcard mode, because the list there was filled from the
        // components themselves.
        if (!wildcard && foundCounter != interestingGuidList.Count)
        {
            WriteHost("One or more of the Guids are not valid components! " + string.Join(",", interestingGuidList));
            result = ExitCode.PackageElementNotFound;
        }
        else
        {
            PackagerLemonTreeInteractionMock packagerLemonTreeInteractionMock = new PackagerLemonTreeInteractionMock();

            try
            {
                // The override map, selector and prefix are passed through unchanged, and
                // automatic merging is not forced.
                MergeResult pubResult = packager.Publish(
                    interestingGuidList.ToArray(),
                    packagerLemonTreeInteractionMock,
                    mergeModelRepoConfOverrides: overrideMap,
                    selector: parameter,
                    forceAutomaticMerge: false,
                    suppressDefaultNamingStrategy: true,
                    repositoryPathPrefix : prefix
                    );
                if(pubResult == MergeResult.MergeSuccessful)
                    result = ExitCode.Ok;
                WriteHost($"Publish returns with {pubResult}");
            }
            catch (UnauthorizedAccessException accessException)
            {
                // Every caught exception type maps to UnknownError. Only the logged message
                // differs, plus a hint for access errors.
                LogError(accessException, "Error: " + accessException.Message);
                WriteHost("Hint: Please make sure that the publish targets of your components are writable.");
                result = ExitCode.UnknownError;
            }
            catch (PackageNotFoundException packageNotFoundException)
            {
                LogError(packageNotFoundException, GetPackageExceptionMessage(packageNotFoundException, targetModel));
                result = ExitCode.UnknownError;
            }
            catch (PackagerException packagerException)
            {
                LogError(packagerException, "Error: " + packagerException.Message);
                result = ExitCode.UnknownError;
            }
            catch (Exception e)
            {
                LogError(e, "Error: " + e.Message);
                result = ExitCode.UnknownError;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the log text for a missing package, adding the component and model only when they are
    /// known. For example: "Error: Couldn't find Package with Guid X in Component N G of Model M."
    /// </summary>
    private string GetPackageExceptionMessage(PackageNotFoundException ex, string model)
    {
        string result = "Error: Couldn't find Package with Guid " + ex.PackageElementId;
        if (ex.Package != null)
        {
            result = result + " in Component " + ex.Package.Name + " " + ex.Package.Guid;
        }
        if (!string.IsNullOrWhiteSpace(model))
        {
            result = result + " of Model " + model;
        }
        result += ".";
        return result;
    }

    /// <summary>
    /// Adds an entry only while the map is empty, so just the first component passed in gets the
    /// override, keyed by its Guid. Later components are ignored, and all entries share the one
    /// RepositoryPath instance.
    /// </summary>
    private static void CreateRepositoryPath(Dictionary<string, RepositoryPath> overrideMap, RepositoryPath repositoryPath, ComponentMetadataDTO item)
    {
        if (overrideMap.Count == 0)
        {
            overrideMap.Add(item.Guid, repositoryPath);
        }
    }

    #endregion

    #region CheckModelIntegrity

    /// <summary>
    /// Reads the model's integrity violations and prints each one. The exit code is CorruptedModel
    /// if any is Fatal, NotCorrupted if there are only non-Fatal ones, and Ok if there are none.
    /// Sources that are not allowed for read-only use return FileNotAllowedExit.
    /// </summary>
    internal ExitCode ValidateModel(string mSource)
    {
        bool hasFatal = false;
        bool hasWarning = false;
        if (new ModelSourceFactory(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>(), _loggerFactory).IsModelSourceAllowed(mSource, readOnly: true))
        {
            var integrityViolations = GetReadFacade(mSource).GetModelIntegrityViolations();
            // Violations are projected into Violation objects and deduplicated by Distinct under
            // that type's equality. The error code is formatted as at least eight lowercase hex
            // digits, so 255 becomes "000000ff".
            var violations = integrityViolations.Select(ei =>
                    new Violation()
                    {
                        Branch = "default",
                        Description = ei.Error.ErrorMessage,
                        ElementGuid = ei.Identifier.Id,
                        Category = ei.Error.Category.ToString(),
                        ErrorCode = ((ulong)ei.Error.ErrorCode).ToString("x8")
                    })
                .Distinct()
                .ToList();

            foreach (var violation in violations)
            {
                if (violation.Category == "Fatal")
                {
                    hasFatal = true;
                }
                else
                {
                    hasWarning = true;
                }

                WriteHost(violation.ToString());
            }
        }
        else
        {
            WriteHost($"{mSource} is not a supported Model type!");
            return ExitCode.FileNotAllowedExit;
        }

        if (hasFatal)
            return ExitCode.CorruptedModel;
        if (hasWarning)
            return ExitCode.NotCorrupted;
        return ExitCode.Ok;
    }
    
    /// <summary>
    /// Each call builds a new intermediate repository and returns a facade over the model read from
    /// the connection string with default read options.
    /// </summary>
    private IUniqueMintFacade GetReadFacade(string ConnectionString)
    {
        ConnectionInfo connectionInfo = EaDbConnectionProvider.ResolveConnectionString(ConnectionString);
        IIntermediateRepository intermediateModel = IntermediateRepositoryFactory.CreateIntermediateRepository(associationMethod: "MyUml");
        var service = new EaFileConnectionService(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>());
        return service.GetUniqueMintFacade(connectionInfo, ReadOptions.Default, intermediateModel);
    }

    #endregion

    #region CopyFromEaDbToEaDb
    /// <summary>
    /// Copies the source model into the target. A database or shortcut target is truncated first.
    /// Profiles and the source are read into one intermediate repository, the target is read as a
    /// second revision, and the difference from target to source is saved into the target. Any
    /// exception ends the transfer as TransferException.
    /// </summary>
    internal ExitCode TransferModel(string sourceStorage, string targetName)
    {
        EaFileConnectionService service = new EaFileConnectionService(_serviceProvider.GetRequiredService<IAllowedModelSourceResolver>());

        try
        {
            // If the target is not a plain file (a database or a shortcut) --> truncate
            targetName = TryToTruncateDatabaseTable(targetName);

            IIntermediateRepository intermediateModel = IntermediateRepositoryFactory.CreateIntermediateRepository(associationMethod: "MyUml");

            ConnectionInfo connectionInfoInput = EaDbConnectionProvider.ResolveConnectionString(sourceStorage);
            ConnectionInfo connectionInfoOutput = EaDbConnectionProvider.ResolveConnectionString(targetName);


            ObjectId sourceRevision;
            ObjectId targetRevision;

            using (DbConnection inputDbConnection = EaDbConnectionProvider.OpenNewDbConnection(connectionInfoInput))
            using (DbConnection outputDbConnection = EaDbConnectionProvider.OpenNewDbConnection(connectionInfoOutput))
            {
                using IEaDbReader readInput = service.GetEaDbReader(connectionInfoInput.ProviderName, inputDbConnection);

                // Profiles are loaded into the repository before the source model is read, with
                // the EA-internal profiles taken from the source reader.
                EaProfileReader profileReader = UniqueMintFactoryHelper.InitializeProfileReader(intermediateModel);
                profileReader.AddEAInternalProfiles(readInput);
                profileReader.LoadProfilesIntoStore();

                sourceRevision = intermediateModel.Read(service.GetReadConverter(readInput));

                //Hier OutputConnection
                using IEaDbReader readOutput = service.GetEaDbReader(connectionInfoOutput.ProviderName, outputDbConnection);

                // After truncation, a database target reads back as empty tables, while a file
                // target keeps its existing contents as the base revision.
                targetRevision = intermediateModel.Read(service.GetReadConverter(readOutput));

                AbstractWriteAdapter<EaDbTaskTransaction> writer = service.GetEaDbWriter(connectionInfoOutput.ProviderName, outputDbConnection);

                // This writes the changes that turn targetRevision into sourceRevision through the
                // open output connection.
                writer.Save(intermediateModel, targetRevision, sourceRevision, SaveOptions.Default);
            }
            WriteHost($"Transfer returns with {ExitCode.Ok}");
            return ExitCode.Ok;
        }
        catch (Exception ex)
        {
            LogError(ex, "Error: " + ex.Message);
            return ExitCode.TransferException;
        }
    }

    /// <summary>
    /// This method will avoid duplicate key exceptions on the primary keys 
    /// by truncating the target database tables if the target is not a plain file
    /// </summary>
    /// <param name="targetName"></param>
    /// <returns></returns>
    private string TryToTruncateDatabaseTable(string targetName)
    {
        ConnectionInfo target = EaDbConnectionProvider.ResolveConnectionString(targetName);

        if (!target.IsFile || target.IsShortcut)
        {
            WriteHost("Preparing target database...");

            using (DbConnection connection = EaDbConnectionProvider.OpenNewDbConnection(target))
            {
                var tables = Enum.GetNames(typeof(EaTable));
                foreach (var tableName in tables)
                {
                    if(tableName == EaTable.Unknown.ToString())
                        continue;
                    // This progress line goes straight to the console instead of through
                    // WriteHost.
                    Console.WriteLine("Truncating table " + tableName);
                    using var command = connection.CreateCommand();
                    command.CommandText = "truncate table " + tableName;
                    command.CommandType = System.Data.CommandType.Text;
                    command.ExecuteNonQuery();
                }
            }

            WriteHost("Finished preparing target database");
        }

        return targetName;
    }
    #endregion




    #region Helpers

    /// <summary>
    /// The flag is only ever raised here and never cleared, so one error report marks the whole run
    /// as failed.
    /// </summary>
    private void HandleProgressChanged(DiffAndMergeProgress progressInfo)
    {
        if (progressInfo.HasError)
        {
            _context.SetHasError(true);
        }
    }

    /// <summary>
    /// The message and parameters are passed on as a format string with arguments, as in "Importing
    /// '{0}'...".
    /// </summary>
    private void WriteHost(string message, params object?[] parameters)
    {
        LicenseValidator.LogMessage(message, parameters);
    }

    private void LogError(Exception exception, string message, params object?[] parameters)
    {
        LicenseValidator.LogException(exception, message, parameters);
    }

    /// <summary>
    /// The handle is ignored. Each save step prints a line such as "Step: 3/10".
    /// </summary>
    private void ExportModelSaveProgressHandler(string handle, long currentstep, long totalsteps)
    {
        WriteHost($"Step: {currentstep}/{totalsteps}");
    }

    #endregion
}
