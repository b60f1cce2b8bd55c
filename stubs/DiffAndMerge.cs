// Stand-in for the diff and merge backend (LemonTree.Backend.*, LemonTree.DiffAndMerge.*): sessions,
// loading three models, diffing them against base, merging mine into theirs and the session file.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using LemonTree.Backend.DataContracts;
using LemonTree.Backend.DataContracts.Interfaces;
using LemonTree.Backend.DataContracts.Models.Database;
using LemonTree.Backend.DataContracts.Models.ViewModels;
using LemonTree.Backend.Implementation.Manager;
using LemonTree.DiffAndMerge.DataContracts;
using LemonTree.DiffAndMerge.DataContracts.Context;
using LemonTree.DiffAndMerge.DataContracts.Model;
using LemonTree.DiffAndMerge.DataContracts.Model.Branches;
using LemonTree.ModelSourceConnector;
using LemonTree.ModelSourceConnector.Contract;
using LieberLieber.DataModels.EaDb;
using LieberLieber.DataModels.UniqueMint.MetaData;
using LieberLieber.UniqueMint;
using LieberLieber.UniqueMint.Adapter.ReadEaDB;
using LieberLieber.UniqueMint.Adapter.ReadEaDB.Configuration;
using LieberLieber.UniqueMint.Adapter.ReadEaProfile;
using LieberLieber.UniqueMint.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LemonTree.DiffAndMerge.DataContracts.Model.Branches
{
    /// <summary>
    /// The three models of a session. Mine is merged into theirs: Source is Mine, Target is Theirs.
    /// </summary>
    public enum Branch
    {
        Base,
        Mine,
        Theirs,
        Source = Mine,
        Target = Theirs
    }
}

namespace LemonTree.DiffAndMerge.DataContracts.Model
{
    /// <summary>
    /// How an element or a column of a branch stands against base. A diff item is equal, EqualInt
    /// (equal but for its own id), New, Deleted or Modified; a merge vertex NoChange, New, Deleted or
    /// Modified.
    /// </summary>
    public enum DiffState
    {
        equal,
        EqualInt,
        NoChange,
        New,
        Deleted,
        Modified
    }

    public class DiffItem
    {
        public DiffState DiffState { get; init; }
    }

    /// <summary>
    /// An element that is not identical in all three models.
    /// </summary>
    public class DiffEntry
    {
        /// <summary>
        /// The element in Base, Mine and Theirs; null where absent.
        /// </summary>
        public Dictionary<Branch, ModelElement?> Elements { get; } = new();

        /// <summary>
        /// Mine and Theirs against base.
        /// </summary>
        public Dictionary<Branch, DiffItem> Items { get; } = new();
    }

    public class PropertyMergeEntry
    {
        public Dictionary<Branch, DiffState> DiffState { get; } = new();
    }

    /// <summary>
    /// An entry of the diff as the merge sees it.
    /// </summary>
    public class MergeVertex
    {
        public MergeVertex(Dictionary<Branch, ModelElement?> elements)
        {
            Elements = elements;
        }

        public Dictionary<Branch, ModelElement?> Elements { get; }

        public Dictionary<Branch, DiffState> DiffState { get; } = new();

        /// <summary>
        /// A changed column's state in Mine and Theirs, by column name.
        /// </summary>
        public Dictionary<string, PropertyMergeEntry> PropertyMergeEntries { get; } = new();

        public List<string> Conflicts { get; } = new();

        /// <summary>
        /// The element as the merge writes it; null when it is deleted.
        /// </summary>
        public ModelElement? Merged { get; set; }
    }

    public class MergeGraph
    {
        public List<MergeVertex> Vertices { get; } = new();
    }
}

namespace LemonTree.DiffAndMerge.DataContracts.Context
{
    public class DiffContext
    {
        public List<DiffEntry> DiffEntries { get; } = new();

        /// <summary>
        /// A line per model read.
        /// </summary>
        public List<string> Information { get; } = new();
    }

    /// <summary>
    /// The diff context left when loading the models failed.
    /// </summary>
    public class FailedDiffContext : DiffContext
    {
    }

    public interface IPreMergeContext
    {
        MergeGraph MergeGraph { get; }
    }

    public class PreMergeContext : IPreMergeContext
    {
        public MergeGraph MergeGraph { get; } = new();
    }
}

namespace LemonTree.DiffAndMerge.DataContracts
{
    public class DiffAndMergeProgress
    {
        public bool HasError { get; init; }
    }

    /// <summary>
    /// An integrity violation found in a model of a session.
    /// </summary>
    public record Violation
    {
        public string Branch { get; init; } = "";

        public string Description { get; init; } = "";

        public string ElementGuid { get; init; } = "";

        public string Category { get; init; } = "";

        public string ErrorCode { get; init; } = "";

        public override string ToString()
        {
            return $"{Category}: {ElementGuid} ({ErrorCode}) {Description}";
        }
    }
}

namespace LemonTree.DiffAndMerge.Implementation.Internal.Diff
{
    /// <summary>
    /// The diff rules; the stand-in's diff has them built in.
    /// </summary>
    public class DiffRuleManager
    {
        private static DiffRuleManager? mInstance;

        /// <param name="loggerFactory">Accepted and ignored.</param>
        public static DiffRuleManager GetInstance(ILoggerFactory loggerFactory)
        {
            return mInstance ??= new DiffRuleManager();
        }
    }
}

namespace LemonTree.DiffAndMerge.Implementation.Internal.Merge
{
    /// <summary>
    /// The merge rules; the stand-in's merge has them built in.
    /// </summary>
    public class MergeRuleManager
    {
        public static MergeRuleManager Instance { get; } = new();
    }
}

namespace LemonTree.Backend.DataContracts
{
    public class StartupConfiguration
    {
    }

    public record LemonTreeSession(string Base, string Mine, string Theirs, string Output) : ILemonTreeSession;
}

namespace LemonTree.Backend.DataContracts.Interfaces
{
    /// <summary>
    /// The models of a diff or merge: base, mine, theirs and the output ("" for none).
    /// </summary>
    public interface ILemonTreeSession
    {
        string Base { get; }

        string Mine { get; }

        string Theirs { get; }

        string Output { get; }
    }

    public interface IConfigurationItem
    {
        string ConnectionString { get; }
    }
}

namespace LemonTree.Backend.DataContracts.Models.Database
{
    public record ConfigurationItem(string ConnectionString) : IConfigurationItem;
}

namespace LemonTree.Backend.DataContracts.Models.ViewModels
{
    public class SessionValidationResult
    {
        public bool Success => ErrorMessages.Count == 0;

        public List<string> ErrorMessages { get; } = new();
    }
}

namespace LemonTree.Backend.Implementation
{
    public static class BackendServiceCollectionExtensions
    {
        /// <summary>
        /// Registers what one run shares: the active session.
        /// </summary>
        /// <param name="useLegacyModelSourceConnector">Accepted and ignored.</param>
        public static IServiceCollection AddBackendServices(this IServiceCollection services, bool useLegacyModelSourceConnector)
        {
            return services.AddSingleton<ActiveSession>();
        }
    }
}

namespace LemonTree.Backend.Implementation.Services
{
    public class LemonTreeSessionService
    {
        private readonly IServiceProvider mServiceProvider;

        public LemonTreeSessionService(IServiceProvider serviceProvider)
        {
            mServiceProvider = serviceProvider;
        }

        /// <summary>
        /// A session of the three models; without base, theirs serves as base.
        /// </summary>
        public ILemonTreeSession CreateLemonTreeSession(string? baseModel, string mine, string theirs, string output = "")
        {
            return new LemonTreeSession(string.IsNullOrEmpty(baseModel) ? theirs : baseModel, mine, theirs, output);
        }

        /// <summary>
        /// Each model must exist and may be read; the output, when given, may be written.
        /// </summary>
        public SessionValidationResult ValidateLemonTreeSession(ILemonTreeSession session)
        {
            var result = new SessionValidationResult();
            var modelSourceFactory = new ModelSourceFactory(mServiceProvider.GetRequiredService<IAllowedModelSourceResolver>(),
                mServiceProvider.GetRequiredService<ILoggerFactory>());
            foreach (var (_, role, model) in DiffAndMergeManager.GetModels(session))
            {
                if (!modelSourceFactory.IsModelSourceAllowed(model, true))
                {
                    result.ErrorMessages.Add($"Error: Model '{role}' ({model}) is not a model source that may be read.");
                }
                else if (EaDbConnectionProvider.ResolveConnectionString(model).IsFile && !File.Exists(model))
                {
                    result.ErrorMessages.Add($"Error: File '{role}' ({model}) doesn't exist.");
                }
            }

            if (!string.IsNullOrEmpty(session.Output) && !modelSourceFactory.IsModelSourceAllowed(session.Output))
            {
                result.ErrorMessages.Add($"Error: Output ({session.Output}) is not a model source that may be written.");
            }

            return result;
        }
    }
}

namespace LemonTree.Backend.Implementation.Manager
{
    internal class ActiveSession
    {
        public ILemonTreeSession? Session { get; set; }
    }

    /// <summary>
    /// What a run shares: violations, the active diff context, the error flag, the models read and the
    /// repository they are read into.
    /// </summary>
    public class Context
    {
        private readonly List<Violation> mViolations = new();
        private readonly Dictionary<Branch, UmlFactory> mModelData = new();
        private DiffContext? mActiveDiffContext;
        private bool mHasError;

        /// <param name="startupConfiguration">Accepted and ignored.</param>
        public Context(IServiceProvider serviceProvider, StartupConfiguration? startupConfiguration)
        {
        }

        public IIntermediateRepository GlobalRepository { get; } = IntermediateRepositoryFactory.CreateIntermediateRepository("MyUml");

        public List<Violation> GetModelViolations() => mViolations;

        public DiffContext? GetActiveDiffContext() => mActiveDiffContext;

        public void SetActiveDiffContext(DiffContext diffContext) => mActiveDiffContext = diffContext;

        public bool HasError() => mHasError;

        public void SetHasError(bool hasError) => mHasError = hasError;

        /// <summary>
        /// The model read for each branch.
        /// </summary>
        public Dictionary<Branch, UmlFactory> GetModelData() => mModelData;
    }

    public static class LogUtils
    {
        public static void LogSystemInfo(ILoggerFactory loggerFactory)
        {
            loggerFactory.CreateLogger(nameof(LogUtils)).LogInformation("OS: {OS}; runtime: {Runtime}",
                RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription);
        }
    }

    public class UniqueMintFactoryHelper
    {
        /// <param name="allowedModelSourceResolver">Accepted and ignored.</param>
        /// <param name="loggerFactory">Accepted and ignored.</param>
        public UniqueMintFactoryHelper(IAllowedModelSourceResolver allowedModelSourceResolver, ILoggerFactory loggerFactory)
        {
        }

        /// <summary>
        /// A factory for that connection and root.
        /// </summary>
        /// <param name="connectionMode">Accepted and ignored.</param>
        public UmlFactory UpdateUmlFactory(UmlFactory factory, ObjectId rootId, string connectionString, ConnectionMode connectionMode)
        {
            return factory with { RootId = rootId, ConnectionString = connectionString };
        }

        public static EaProfileReader InitializeProfileReader(IIntermediateRepository repository)
        {
            return new EaProfileReader();
        }
    }

    public class SessionFileManager
    {
        private readonly ActiveSession mActiveSession;
        private readonly ILogger mLogger;

        public SessionFileManager(IServiceProvider serviceProvider)
        {
            mActiveSession = serviceProvider.GetRequiredService<ActiveSession>();
            mLogger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<SessionFileManager>();
        }

        public void SetActiveSessionContext(ILemonTreeSession session) => mActiveSession.Session = session;

        public ILemonTreeSession GetActiveSessionContext() =>
            mActiveSession.Session ?? throw new InvalidOperationException("No session is active.");

        /// <summary>
        /// Writes a zip holding the three models and session.xml naming their roles; false when it can't.
        /// </summary>
        public bool SaveSingleFileSession(ILemonTreeSession session, string file)
        {
            try
            {
                File.Delete(file);
                using ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create);
                var roles = new XElement("Session");
                foreach (var (_, role, model) in DiffAndMergeManager.GetModels(session))
                {
                    string entry = role + Path.GetExtension(model);
                    zip.CreateEntryFromFile(model, entry);
                    roles.Add(new XElement("Model", new XAttribute("role", role), new XAttribute("entry", entry), new XAttribute("source", model)));
                }

                using Stream stream = zip.CreateEntry("session.xml").Open();
                new XDocument(roles).Save(stream);
                return true;
            }
            catch (Exception exception)
            {
                mLogger.LogError(exception, "Writing the session file {File} failed.", file);
                return false;
            }
        }
    }

    /// <summary>
    /// Loads, diffs and merges the models of the active session.
    /// </summary>
    public class DiffAndMergeManager
    {
        private readonly Context mContext;
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;

        public DiffAndMergeManager(Context context, IServiceProvider serviceProvider)
        {
            mContext = context;
            mServiceProvider = serviceProvider;
            mLogger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger<DiffAndMergeManager>();
        }

        internal static (Branch Branch, string Role, string Model)[] GetModels(ILemonTreeSession session)
        {
            return new[] { (Branch.Base, "base", session.Base), (Branch.Mine, "mine", session.Mine), (Branch.Theirs, "theirs", session.Theirs) };
        }

        /// <summary>
        /// Reads base, mine and theirs and adds their integrity violations. A failure leaves a
        /// FailedDiffContext and the error flag.
        /// </summary>
        public void LoadModels(IProgress<DiffAndMergeProgress> progress, CancellationToken cancellationToken)
        {
            var service = new EaFileConnectionService(mServiceProvider.GetRequiredService<IAllowedModelSourceResolver>());
            try
            {
                foreach (var (branch, role, model) in GetModels(new SessionFileManager(mServiceProvider).GetActiveSessionContext()))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    IUniqueMintFacade facade = service.GetUniqueMintFacade(EaDbConnectionProvider.ResolveConnectionString(model),
                        ReadOptions.Default, mContext.GlobalRepository);
                    mContext.GetModelData()[branch] = new UmlFactory(facade.ModelView.CurrentRevision, model);
                    mContext.GetModelViolations().AddRange(facade.GetModelIntegrityViolations().Select(ei => new Violation
                    {
                        Branch = role,
                        Description = ei.Error.ErrorMessage,
                        ElementGuid = ei.Identifier.Id,
                        Category = ei.Error.Category.ToString(),
                        ErrorCode = ((ulong)ei.Error.ErrorCode).ToString("x8")
                    }));
                }
            }
            catch (Exception exception)
            {
                mLogger.LogError(exception, "Loading the models failed.");
                mContext.SetActiveDiffContext(new FailedDiffContext());
                mContext.SetHasError(true);
                progress.Report(new DiffAndMergeProgress { HasError = true });
            }
        }

        /// <summary>
        /// A DiffEntry for each element that is not identical in all three models. It becomes the
        /// active diff context.
        /// </summary>
        public DiffContext Diff(IProgress<DiffAndMergeProgress> progress)
        {
            var diffContext = new DiffContext();
            var models = new Dictionary<Branch, Dictionary<(EaTable, string), ModelElement>>();
            foreach (var (branch, factory) in mContext.GetModelData())
            {
                models[branch] = mContext.GlobalRepository.GetElements(factory.RootId).GroupBy(e => (e.Table, e.Key)).ToDictionary(g => g.Key, g => g.First());
                diffContext.Information.Add($"Read {models[branch].Count} elements from {factory.ConnectionString}");
            }

            foreach (var key in models.Values.SelectMany(m => m.Keys).Distinct())
            {
                var entry = new DiffEntry();
                foreach (var (branch, elements) in models)
                {
                    entry.Elements[branch] = elements.GetValueOrDefault(key);
                }

                ModelElement? baseElement = entry.Elements[Branch.Base];
                foreach (Branch branch in new[] { Branch.Mine, Branch.Theirs })
                {
                    ModelElement? element = entry.Elements[branch];
                    entry.Items[branch] = new DiffItem
                    {
                        DiffState = baseElement is null ? (element is null ? DiffState.equal : DiffState.New)
                            : element is null ? DiffState.Deleted
                            : element.HasSameValues(baseElement, true) ? DiffState.equal
                            : element.HasSameValues(baseElement, false) ? DiffState.EqualInt
                            : DiffState.Modified
                    };
                }

                if (baseElement is null || entry.Items.Values.Any(item => item.DiffState != DiffState.equal))
                {
                    diffContext.DiffEntries.Add(entry);
                }
            }

            mContext.SetActiveDiffContext(diffContext);
            return diffContext;
        }

        /// <summary>
        /// A vertex per diff entry with its states, changed columns, conflicts and merged element. A
        /// change made on one side is taken and column changes from both sides combine; in a conflict a
        /// change beats a deletion, else theirs wins.
        /// </summary>
        public IPreMergeContext PreMerge(DiffContext diffContext, IProgress<DiffAndMergeProgress> progress)
        {
            var preMergeContext = new PreMergeContext();
            foreach (DiffEntry entry in diffContext.DiffEntries)
            {
                var vertex = new MergeVertex(entry.Elements);
                ModelElement? baseElement = entry.Elements[Branch.Base];
                ModelElement? mine = entry.Elements[Branch.Mine];
                ModelElement? theirs = entry.Elements[Branch.Theirs];
                foreach (var (branch, item) in entry.Items)
                {
                    vertex.DiffState[branch] = item.DiffState is DiffState.equal or DiffState.EqualInt ? DiffState.NoChange : item.DiffState;
                }

                string[] columns = EaSchema.Columns[(mine ?? theirs ?? baseElement)!.Table].Skip(1).ToArray();
                foreach (string column in columns)
                {
                    var propertyMergeEntry = new PropertyMergeEntry();
                    foreach (var (branch, element) in new[] { (Branch.Mine, mine), (Branch.Theirs, theirs) })
                    {
                        propertyMergeEntry.DiffState[branch] = element is null ? DiffState.NoChange
                            : baseElement is null ? DiffState.New
                            : element[column] != baseElement[column] ? DiffState.Modified
                            : DiffState.NoChange;
                    }

                    if (propertyMergeEntry.DiffState.Values.Any(state => state != DiffState.NoChange))
                    {
                        vertex.PropertyMergeEntries[column] = propertyMergeEntry;
                    }

                    if (propertyMergeEntry.DiffState.Values.All(state => state == DiffState.Modified) && mine![column] != theirs![column])
                    {
                        vertex.Conflicts.Add($"{column} changed in mine and in theirs to different values.");
                    }
                }

                var (mineState, theirsState) = (vertex.DiffState[Branch.Mine], vertex.DiffState[Branch.Theirs]);
                if (mineState == DiffState.New && theirsState == DiffState.New && !mine!.HasSameValues(theirs!, false))
                {
                    vertex.Conflicts.Add("New in mine and in theirs with different values.");
                }

                if ((mineState, theirsState) is (DiffState.Deleted, DiffState.Modified) or (DiffState.Modified, DiffState.Deleted))
                {
                    vertex.Conflicts.Add("Deleted on one side and modified on the other.");
                }

                vertex.Merged = baseElement is null ? theirs ?? mine
                    : mine is null ? (theirsState == DiffState.Modified ? theirs : null)
                    : theirs is null ? (mineState == DiffState.Modified ? mine : null)
                    : columns.Aggregate(theirs, (merged, column) =>
                        mine[column] != baseElement[column] && theirs[column] == baseElement[column] ? merged.With(column, mine[column]) : merged);
                preMergeContext.MergeGraph.Vertices.Add(vertex);
            }

            return preMergeContext;
        }

        /// <summary>
        /// The output's connection string; root stays as it is.
        /// </summary>
        public IConfigurationItem PrepareOutputItem(ILemonTreeSession session, string outputPath, ref ObjectId root)
        {
            return new ConfigurationItem(outputPath);
        }

        /// <summary>
        /// Writes base with each vertex's merged element applied to the factory's connection.
        /// </summary>
        public void WriteMergedModel(IPreMergeContext preMergeContext, UmlFactory target, IProgress<DiffAndMergeProgress> progress)
        {
            IIntermediateRepository repository = mContext.GlobalRepository;
            ObjectId baseRevision = mContext.GetModelData()[Branch.Base].RootId;
            var vertices = preMergeContext.MergeGraph.Vertices;
            var changedKeys = vertices.SelectMany(v => v.Elements.Values).OfType<ModelElement>().Select(e => (e.Table, e.Key)).ToHashSet();
            ObjectId merged = repository.Read(repository.GetElements(baseRevision)
                .Where(e => !changedKeys.Contains((e.Table, e.Key)))
                .Concat(vertices.Select(v => v.Merged).OfType<ModelElement>()));

            var service = new EaFileConnectionService(mServiceProvider.GetRequiredService<IAllowedModelSourceResolver>());
            ConnectionInfo connectionInfo = EaDbConnectionProvider.ResolveConnectionString(target.ConnectionString);
            using DbConnection connection = EaDbConnectionProvider.OpenNewDbConnection(connectionInfo);
            service.GetEaDbWriter(connectionInfo.ProviderName, connection).Save(repository, baseRevision, merged, LieberLieber.UniqueMint.SaveOptions.Default);
        }
    }
}
