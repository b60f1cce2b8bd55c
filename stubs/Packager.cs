// Stand-in for the component packager (LemonTree.Packager.*): publishes a model's components as
// .mpms packages (SQLite files holding the component's rows and its metadata) and imports them.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using LemonTree.ModelSourceConnector.Contract;
using LemonTree.Packager.Configuration;
using LemonTree.Packager.DTO;
using LemonTree.Packager.Exceptions;
using LemonTree.Packager.ModelLocation;
using LemonTree.Packager.PackageFormats;
using LemonTree.Packager.Test;
using LemonTree.Packager.Versioning;
using LieberLieber.DataModels.EaDb;
using LieberLieber.UniqueMint;
using LieberLieber.UniqueMint.Adapter.ReadEaDB;
using LieberLieber.UniqueMint.Adapter.ReadEaDB.Configuration;
using LieberLieber.UniqueMint.Contracts;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LemonTree.Packager
{
    public enum MergeResult
    {
        MergeSuccessful
    }

    /// <summary>
    /// Publishes the components of a model. A component is a package with IsControlled = 1.
    /// </summary>
    public class Packager
    {
        private readonly ILoggerFactory mLoggerFactory;
        private readonly IIntermediateRepository mRepository;
        private readonly ObjectId mRevision;

        /// <summary>
        /// Reads the model into the repository.
        /// </summary>
        public Packager(IServiceProvider serviceProvider, string model, IIntermediateRepository repository)
        {
            mLoggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();
            mRepository = repository;
            var service = new EaFileConnectionService(serviceProvider.GetRequiredService<IAllowedModelSourceResolver>());
            mRevision = service.GetUniqueMintFacade(EaDbConnectionProvider.ResolveConnectionString(model), ReadOptions.Default, repository)
                .ModelView.CurrentRevision;
        }

        public List<ComponentMetadataDTO> GetAllComponents()
        {
            return GetComponents(mRepository.GetElements(mRevision)).ToList();
        }

        /// <summary>
        /// Writes each component to &lt;Location of the override&gt;/&lt;repositoryPathPrefix&gt;/&lt;Name&gt;.mpms,
        /// with _&lt;Version&gt; before the extension unless suppressDefaultNamingStrategy.
        /// </summary>
        /// <param name="selector">The release notes.</param>
        /// <param name="interaction">Accepted and ignored.</param>
        /// <param name="forceAutomaticMerge">Accepted and ignored.</param>
        public MergeResult Publish(string[] componentGuids, PackagerLemonTreeInteractionMock interaction,
            Dictionary<string, RepositoryPath> mergeModelRepoConfOverrides, string selector, bool forceAutomaticMerge,
            bool suppressDefaultNamingStrategy, string repositoryPathPrefix)
        {
            RepositoryPath repositoryPath = mergeModelRepoConfOverrides.Values.FirstOrDefault()
                ?? throw new PackagerException("No repository path is given to publish to.");
            List<ComponentMetadataDTO> components = GetAllComponents();
            var selected = componentGuids
                .Select(guid => components.FirstOrDefault(c => c.Guid == guid) ?? throw new PackageNotFoundException(guid, null))
                .ToList();

            string directory = Path.Combine(repositoryPath.Location, repositoryPathPrefix ?? "");
            Directory.CreateDirectory(directory);
            foreach (ComponentMetadataDTO component in selected)
            {
                string fileName = component.Name + (suppressDefaultNamingStrategy ? "" : "_" + component.Version) + ".mpms";
                new MpmsPackageFormatStrategy(mLoggerFactory, true, false).WritePackage(new FileInfo(Path.Combine(directory, fileName)),
                    mRepository, GetComponentElements(mRepository.GetElements(mRevision), component.Guid), component, selector);
            }

            return MergeResult.MergeSuccessful;
        }

        internal static IEnumerable<ComponentMetadataDTO> GetComponents(IEnumerable<ModelElement> elements)
        {
            return elements.Where(e => e.Table == EaTable.t_package && e["IsControlled"] == "1").Select(e => new ComponentMetadataDTO
            {
                Guid = e.Key,
                Name = e["Name"] ?? "",
                Version = e["Version"],
                ParentGuid = e["Parent_ID"],
                ReadOnly = e["Protected"] == "1"
            });
        }

        /// <summary>
        /// The package and all below it: its packages, their objects and diagrams, and the diagrams'
        /// diagram objects.
        /// </summary>
        internal static List<ModelElement> GetComponentElements(IReadOnlyList<ModelElement> elements, string packageKey)
        {
            var packages = new HashSet<string> { packageKey };
            int count;
            do
            {
                count = packages.Count;
                packages.UnionWith(elements.Where(e => e.Table == EaTable.t_package && packages.Contains(e["Parent_ID"]!)).Select(e => e.Key));
            }
            while (packages.Count > count);

            var diagrams = elements.Where(e => e.Table == EaTable.t_diagram && packages.Contains(e["Package_ID"]!)).Select(e => e.Key).ToHashSet();
            return elements.Where(e => e.Table switch
            {
                EaTable.t_package => packages.Contains(e.Key),
                EaTable.t_diagramobjects => diagrams.Contains(e["Diagram_ID"]!),
                _ => packages.Contains(e["Package_ID"]!)
            }).ToList();
        }
    }
}

namespace LemonTree.Packager.DTO
{
    public class ComponentMetadataDTO
    {
        public string Guid { get; init; } = "";

        public string Name { get; init; } = "";

        public string? Version { get; init; }

        /// <summary>
        /// The key of the package that the component was published from.
        /// </summary>
        public string? ParentGuid { get; init; }

        public bool ReadOnly { get; init; }
    }

    public class RepositoryPath
    {
        public string Location { get; set; } = "";

        public string Alias { get; set; } = "";
    }
}

namespace LemonTree.Packager.Exceptions
{
    public class PackagerException : Exception
    {
        public PackagerException(string message) : base(message)
        {
        }
    }

    public class PackageNotFoundException : PackagerException
    {
        public PackageNotFoundException(string packageElementId, ComponentMetadataDTO? package)
            : base($"Couldn't find package {packageElementId}.")
        {
            PackageElementId = packageElementId;
            Package = package;
        }

        public string PackageElementId { get; }

        /// <summary>
        /// The component searched in, if any.
        /// </summary>
        public ComponentMetadataDTO? Package { get; }
    }
}

namespace LemonTree.Packager.Test
{
    /// <summary>
    /// Answers the packager's questions to the user; the stand-in's packager asks none.
    /// </summary>
    public class PackagerLemonTreeInteractionMock
    {
    }
}

namespace LemonTree.Packager.Versioning
{
    /// <summary>
    /// Versions compared as text; the stand-in's packager compares none.
    /// </summary>
    public class StringVersionStrategy
    {
    }
}

namespace LemonTree.Packager.ModelLocation
{
    public enum SpecNamingStrategy
    {
        UseSpecNameProperty
    }

    public enum OriginalLocationStrategyMatching
    {
        StartOfPath
    }

    /// <summary>
    /// Where an imported component goes.
    /// </summary>
    public abstract class ModelLocationStrategy
    {
        /// <summary>
        /// The key of the package that the component goes into. Packages that it makes are added to
        /// elements.
        /// </summary>
        public abstract string GetParentKey(List<ModelElement> elements, ComponentMetadataDTO component);
    }

    /// <summary>
    /// The package named packageName inside the package named specificationName, both made when missing.
    /// </summary>
    public class FixedModelLocationStrategy : ModelLocationStrategy
    {
        private readonly string mPackageName;
        private readonly string mSpecificationName;

        /// <param name="loggerFactory">Accepted and ignored.</param>
        /// <param name="specNamingStrategy">Accepted and ignored.</param>
        /// <param name="createMissing">Accepted and ignored.</param>
        public FixedModelLocationStrategy(ILoggerFactory loggerFactory, string packageName, string specificationName,
            SpecNamingStrategy specNamingStrategy, bool createMissing)
        {
            mPackageName = packageName;
            mSpecificationName = specificationName;
        }

        public override string GetParentKey(List<ModelElement> elements, ComponentMetadataDTO component)
        {
            return GetPackage(elements, mPackageName, GetPackage(elements, mSpecificationName, null));
        }

        private static string GetPackage(List<ModelElement> elements, string name, string? parentKey)
        {
            ModelElement? package = elements.FirstOrDefault(e =>
                e.Table == EaTable.t_package && e["Name"] == name && (parentKey is null || e["Parent_ID"] == parentKey));
            if (package is null)
            {
                string key = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                package = new ModelElement(EaTable.t_package, key, new Dictionary<string, string?>
                {
                    ["Package_ID"] = null,
                    ["Name"] = name,
                    ["Parent_ID"] = parentKey,
                    ["ea_guid"] = key,
                    ["IsControlled"] = "0",
                    ["Version"] = null,
                    ["Protected"] = "0"
                });
                elements.Add(package);
            }

            return package.Key;
        }
    }

    /// <summary>
    /// The component's original parent when the model holds it, else where the fallback puts it.
    /// </summary>
    public class OriginalModelLocationStrategy : ModelLocationStrategy
    {
        private readonly FixedModelLocationStrategy mFallback;

        /// <param name="loggerFactory">Accepted and ignored.</param>
        /// <param name="specificationName">Accepted and ignored.</param>
        /// <param name="matching">Accepted and ignored.</param>
        /// <param name="createMissing">Accepted and ignored.</param>
        /// <param name="specNamingStrategy">Accepted and ignored.</param>
        public OriginalModelLocationStrategy(ILoggerFactory loggerFactory, string specificationName, OriginalLocationStrategyMatching matching,
            bool createMissing, SpecNamingStrategy specNamingStrategy, FixedModelLocationStrategy fallback)
        {
            mFallback = fallback;
        }

        public override string GetParentKey(List<ModelElement> elements, ComponentMetadataDTO component)
        {
            return elements.Any(e => e.Table == EaTable.t_package && e.Key == component.ParentGuid)
                ? component.ParentGuid!
                : mFallback.GetParentKey(elements, component);
        }
    }
}

namespace LemonTree.Packager.PackageFormats
{
    /// <summary>
    /// The .mpms format: an SQLite file holding the component's rows in the model's tables and a
    /// table mpms_metadata with one row (Guid, Name, Version, ParentGuid, ReadOnly, ReleaseNotes).
    /// </summary>
    public class MpmsPackageFormatStrategy
    {
        /// <param name="loggerFactory">Accepted and ignored.</param>
        /// <param name="compress">Accepted and ignored.</param>
        /// <param name="encrypt">Accepted and ignored.</param>
        public MpmsPackageFormatStrategy(ILoggerFactory loggerFactory, bool compress, bool encrypt)
        {
        }

        public ComponentMetadataDTO ReadMetadata(FileInfo file)
        {
            using DbConnection connection = EaDbConnectionProvider.OpenNewDbConnection(GetConnectionInfo(file, SqliteOpenMode.ReadOnly));
            using DbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT Guid, Name, Version, ParentGuid, ReadOnly FROM mpms_metadata";
            using DbDataReader reader = command.ExecuteReader();
            if (!reader.Read())
            {
                throw new PackagerException($"{file.FullName} holds no component.");
            }

            return new ComponentMetadataDTO
            {
                Guid = reader.GetString(0),
                Name = reader.GetString(1),
                Version = reader.IsDBNull(2) ? null : reader.GetString(2),
                ParentGuid = reader.IsDBNull(3) ? null : reader.GetString(3),
                ReadOnly = reader.GetInt64(4) == 1
            };
        }

        /// <summary>
        /// Reads the package's rows into a new revision of the repository.
        /// </summary>
        public ObjectId LoadPackageIntoRepository(IIntermediateRepository repository, FileInfo file)
        {
            return new EaFileConnectionService(null)
                .GetUniqueMintFacade(GetConnectionInfo(file, SqliteOpenMode.ReadOnly), ReadOptions.Default, repository)
                .ModelView.CurrentRevision;
        }

        /// <summary>
        /// Writes the component's elements and its metadata to a new package file.
        /// </summary>
        public void WritePackage(FileInfo file, IIntermediateRepository repository, List<ModelElement> elements,
            ComponentMetadataDTO component, string releaseNotes)
        {
            file.Delete();
            using DbConnection connection = EaDbConnectionProvider.OpenNewDbConnection(GetConnectionInfo(file, SqliteOpenMode.ReadWriteCreate));
            // The component's parent is not in the package; its key travels in the metadata.
            ObjectId revision = repository.Read(elements.Select(e =>
                e.Table == EaTable.t_package && e.Key == component.Guid ? e.With("Parent_ID", null) : e));
            new EaDbWriterBase(connection).Save(repository, repository.EmptyModel, revision, SaveOptions.Default);

            using DbCommand command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE mpms_metadata (Guid VARCHAR(40), Name VARCHAR(255), Version VARCHAR(50), ParentGuid VARCHAR(40), ReadOnly INTEGER, ReleaseNotes TEXT);"
                + " INSERT INTO mpms_metadata VALUES (@guid, @name, @version, @parentGuid, @readOnly, @releaseNotes)";
            EaDbConnectionProvider.AddParameter(command, "@guid", component.Guid);
            EaDbConnectionProvider.AddParameter(command, "@name", component.Name);
            EaDbConnectionProvider.AddParameter(command, "@version", component.Version);
            EaDbConnectionProvider.AddParameter(command, "@parentGuid", component.ParentGuid);
            EaDbConnectionProvider.AddParameter(command, "@readOnly", component.ReadOnly ? 1 : 0);
            EaDbConnectionProvider.AddParameter(command, "@releaseNotes", releaseNotes);
            command.ExecuteNonQuery();
        }

        private static ConnectionInfo GetConnectionInfo(FileInfo file, SqliteOpenMode mode)
        {
            return new ConnectionInfo
            {
                ConnectionString = new SqliteConnectionStringBuilder { DataSource = file.FullName, Mode = mode, Pooling = false }.ToString(),
                ProviderName = EaDbConnectionProvider.SqliteProvider,
                IsFile = true
            };
        }
    }
}

namespace LemonTree.Packager.Configuration
{
    public class PackagerConfiguration
    {
        /// <param name="versionStrategy">Accepted and ignored.</param>
        public PackagerConfiguration(StringVersionStrategy versionStrategy, MpmsPackageFormatStrategy exportPackageStrategy)
        {
            ExportPackageStrategy = exportPackageStrategy;
        }

        public MpmsPackageFormatStrategy ExportPackageStrategy { get; }
    }

    public class ModelRepositoryConfiguration
    {
        /// <param name="versionStrategy">Accepted and ignored.</param>
        public ModelRepositoryConfiguration(StringVersionStrategy versionStrategy, ModelLocationStrategy locationStrategy)
        {
            LocationStrategy = locationStrategy;
        }

        public ModelLocationStrategy LocationStrategy { get; }
    }
}

namespace LemonTree.Packager.Repositories.Model
{
    /// <summary>
    /// A model that components are imported into, revision by revision.
    /// </summary>
    public class ModelRepository
    {
        private readonly ModelRepositoryConfiguration mConfiguration;
        private readonly HashSet<string> mComponents = new();

        /// <param name="loggerFactory">Accepted and ignored.</param>
        public ModelRepository(ILoggerFactory loggerFactory, IIntermediateRepository intermediateRepository, IUniqueMintFacade uniqueMintFacade,
            ModelRepositoryConfiguration configuration)
        {
            IntermediateRepository = intermediateRepository;
            UniqueMintFacade = uniqueMintFacade;
            mConfiguration = configuration;
        }

        public IIntermediateRepository IntermediateRepository { get; }

        public IUniqueMintFacade UniqueMintFacade { get; }

        /// <summary>
        /// Finds the components already in the model.
        /// </summary>
        public void Initialize()
        {
            mComponents.UnionWith(Packager.GetComponents(CurrentElements()).Select(c => c.Guid));
        }

        /// <summary>
        /// Puts the package's elements into a new current revision. An older copy of the component is
        /// replaced; an element key that the model holds elsewhere throws PackagerException and changes
        /// nothing. readOnly protects the component's package.
        /// </summary>
        public void Import(ObjectId packageRevision, ComponentMetadataDTO component, bool readOnly)
        {
            var elements = CurrentElements().ToList();
            if (mComponents.Contains(component.Guid))
            {
                var olderCopy = Packager.GetComponentElements(elements, component.Guid).ToHashSet();
                elements.RemoveAll(olderCopy.Contains);
            }

            var package = IntermediateRepository.GetElements(packageRevision);
            var keys = elements.Select(e => (e.Table, e.Key)).ToHashSet();
            ModelElement? clash = package.FirstOrDefault(e => keys.Contains((e.Table, e.Key)));
            if (clash is not null)
            {
                throw new PackagerException($"{clash.Table} {clash.Key} of component {component.Name} is already in the model.");
            }

            string parentKey = mConfiguration.LocationStrategy.GetParentKey(elements, component);
            elements.AddRange(package.Select(e => e.Table == EaTable.t_package && e.Key == component.Guid
                ? e.With("Parent_ID", parentKey).With("Protected", readOnly ? "1" : e["Protected"])
                : e));
            UniqueMintFacade.ModelView.CurrentRevision = IntermediateRepository.Read(elements);
            mComponents.Add(component.Guid);
        }

        /// <summary>
        /// Moves the current revision back.
        /// </summary>
        public void ResetToData(ObjectId revision)
        {
            UniqueMintFacade.ModelView.CurrentRevision = revision;
        }

        private IReadOnlyList<ModelElement> CurrentElements()
        {
            return IntermediateRepository.GetElements(UniqueMintFacade.ModelView.CurrentRevision);
        }
    }
}
