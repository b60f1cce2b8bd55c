// Stand-in for the model store (LieberLieber.UniqueMint and LieberLieber.DataModels.*): revisions of a
// model kept in memory, a view over them, the facade with its integrity rules and the raw XML export.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using LieberLieber.DataModels.EaDb;
using LieberLieber.UniqueMint.Adapters;
using LieberLieber.UniqueMint.Contracts;
using LieberLieber.UniqueMint.Facade;

namespace LieberLieber.DataModels.EaDb
{
    /// <summary>
    /// The tables of the repository database that the model store reads and writes.
    /// </summary>
    public enum EaTable
    {
        Unknown,
        t_package,
        t_object,
        t_diagram,
        t_diagramobjects
    }

    /// <summary>
    /// The columns of each table, its own id first, and the tables that they refer to.
    /// </summary>
    public static class EaSchema
    {
        /// <summary>
        /// The column definitions of each table, as CREATE TABLE takes them.
        /// </summary>
        public static IReadOnlyDictionary<EaTable, string> Definitions { get; } = new Dictionary<EaTable, string>
        {
            [EaTable.t_package] = "Package_ID INTEGER PRIMARY KEY, Name VARCHAR(255), Parent_ID INTEGER, ea_guid VARCHAR(40), IsControlled INTEGER, Version VARCHAR(50), Protected INTEGER",
            [EaTable.t_object] = "Object_ID INTEGER PRIMARY KEY, Object_Type VARCHAR(255), Name VARCHAR(255), Note TEXT, Package_ID INTEGER, ea_guid VARCHAR(40)",
            [EaTable.t_diagram] = "Diagram_ID INTEGER PRIMARY KEY, Name VARCHAR(255), Package_ID INTEGER, ea_guid VARCHAR(40)",
            [EaTable.t_diagramobjects] = "Instance_ID INTEGER PRIMARY KEY, Diagram_ID INTEGER, Object_ID INTEGER, RectLeft INTEGER, RectTop INTEGER, RectRight INTEGER, RectBottom INTEGER"
        };

        /// <summary>
        /// The column names of each table, its own id first.
        /// </summary>
        public static IReadOnlyDictionary<EaTable, string[]> Columns { get; } =
            Definitions.ToDictionary(d => d.Key, d => d.Value.Split(", ").Select(c => c.Split(' ')[0]).ToArray());

        /// <summary>
        /// The table whose row a column points at, or Unknown when the column holds a plain value.
        /// </summary>
        public static EaTable ReferencedTable(EaTable table, string column)
        {
            if (column == Columns[table][0])
            {
                return EaTable.Unknown;
            }

            return column switch
            {
                "Parent_ID" or "Package_ID" => EaTable.t_package,
                "Object_ID" => EaTable.t_object,
                "Diagram_ID" => EaTable.t_diagram,
                _ => EaTable.Unknown
            };
        }
    }
}

namespace LieberLieber.DataModels.UniqueMint.MetaData
{
    /// <summary>
    /// How a model's connection is opened.
    /// </summary>
    public enum ConnectionMode
    {
        ReadWrite
    }
}

namespace LieberLieber.UniqueMint
{
    /// <summary>
    /// Names a revision of a model. Empty, the default, names none.
    /// </summary>
    public readonly record struct ObjectId(int Value)
    {
        private static int mLastValue;

        public static ObjectId Empty => default;

        internal static ObjectId NewId() => new(Interlocked.Increment(ref mLastValue));
    }

    /// <summary>
    /// A row of the model: its table, its key (ea_guid; for a diagram object the diagram's and the
    /// object's keys) and its column values, each reference replaced by the key of the row it points at.
    /// </summary>
    public sealed class ModelElement
    {
        public ModelElement(EaTable table, string key, IReadOnlyDictionary<string, string?> values)
        {
            Table = table;
            Key = key;
            Values = values;
        }

        public EaTable Table { get; }

        public string Key { get; }

        public IReadOnlyDictionary<string, string?> Values { get; }

        public string? this[string column] => Values[column];

        /// <summary>
        /// The same element with one column set to value.
        /// </summary>
        public ModelElement With(string column, string? value)
        {
            return new ModelElement(Table, Key, new Dictionary<string, string?>(Values) { [column] = value });
        }

        /// <summary>
        /// True when both hold the same values, the own id column left out unless withOwnId.
        /// </summary>
        public bool HasSameValues(ModelElement other, bool withOwnId)
        {
            string ownId = EaSchema.Columns[Table][0];
            return Values.All(v => (!withOwnId && v.Key == ownId) || v.Value == other[v.Key]);
        }
    }

    /// <summary>
    /// Keeps revisions of models in memory, each an immutable list of elements.
    /// </summary>
    public interface IIntermediateRepository
    {
        /// <summary>
        /// A revision without elements.
        /// </summary>
        ObjectId EmptyModel { get; }

        /// <summary>
        /// Stores what the converter reads as a new revision.
        /// </summary>
        ObjectId Read(IEnumerable<ModelElement> converter);

        IReadOnlyList<ModelElement> GetElements(ObjectId revision);

        ModelView GetView(ObjectId revision);

        /// <summary>
        /// Writes the revision to through the writer.
        /// </summary>
        void Save<TTransaction>(ObjectId from, ObjectId to, AbstractWriteAdapter<TTransaction> writer, SaveOptions options);
    }

    /// <inheritdoc cref="IIntermediateRepository"/>
    public class IntermediateRepository : IIntermediateRepository
    {
        private readonly Dictionary<ObjectId, IReadOnlyList<ModelElement>> mRevisions = new();

        /// <param name="associationMethod">Accepted and ignored.</param>
        public IntermediateRepository(string associationMethod)
        {
            EmptyModel = Read(Array.Empty<ModelElement>());
        }

        public ObjectId EmptyModel { get; }

        public ObjectId Read(IEnumerable<ModelElement> converter)
        {
            ObjectId revision = ObjectId.NewId();
            mRevisions[revision] = converter.ToList();
            return revision;
        }

        public IReadOnlyList<ModelElement> GetElements(ObjectId revision)
        {
            return mRevisions[revision];
        }

        public ModelView GetView(ObjectId revision)
        {
            return new ModelView(this) { CurrentRevision = revision };
        }

        public void Save<TTransaction>(ObjectId from, ObjectId to, AbstractWriteAdapter<TTransaction> writer, SaveOptions options)
        {
            writer.Save(this, from, to, options);
        }
    }

    public static class IntermediateRepositoryFactory
    {
        public static IIntermediateRepository CreateIntermediateRepository(string associationMethod)
        {
            return new IntermediateRepository(associationMethod);
        }
    }

    /// <summary>
    /// A view on a repository whose current revision can move.
    /// </summary>
    public class ModelView
    {
        public ModelView(IIntermediateRepository repository)
        {
            Repository = repository;
        }

        public IIntermediateRepository Repository { get; }

        public ObjectId CurrentRevision { get; set; }
    }

    /// <summary>
    /// A model opened from a connection: the revision read and where it came from.
    /// </summary>
    public record UmlFactory(ObjectId RootId, string ConnectionString);

    public class SaveOptions
    {
        public static SaveOptions Default => new();

        /// <summary>
        /// Called once a table with the table's name, the step and the number of steps.
        /// </summary>
        public Action<string, long, long>? OnSaveProgress { get; set; }
    }
}

namespace LieberLieber.UniqueMint.Contracts
{
    /// <summary>
    /// The facade over a model.
    /// </summary>
    public interface IUniqueMintFacade
    {
        ModelView ModelView { get; }

        IEnumerable<ModelIntegrityViolation> GetModelIntegrityViolations();
    }
}

namespace LieberLieber.UniqueMint.Facade
{
    public enum ErrorCategory
    {
        Fatal,
        Warning
    }

    public enum IntegrityErrorCode
    {
        PackageMissing = 1,
        ObjectMissing = 2,
        DiagramMissing = 3
    }

    public record IntegrityError(string ErrorMessage, ErrorCategory Category, IntegrityErrorCode ErrorCode);

    public record ElementIdentifier(string Id);

    public record ModelIntegrityViolation(IntegrityError Error, ElementIdentifier Identifier);

    public static class UniqueMintFacadeFactory
    {
        public static IUniqueMintFacade CreateFacade(ModelView modelView)
        {
            return new UniqueMintFacade(modelView);
        }
    }

    internal class UniqueMintFacade : IUniqueMintFacade
    {
        public UniqueMintFacade(ModelView modelView)
        {
            ModelView = modelView;
        }

        public ModelView ModelView { get; }

        /// <summary>
        /// Fatal for a package, object or diagram whose package is missing; Warning for a diagram
        /// object whose diagram or object is missing. A package without parent is a root.
        /// </summary>
        public IEnumerable<ModelIntegrityViolation> GetModelIntegrityViolations()
        {
            var elements = ModelView.Repository.GetElements(ModelView.CurrentRevision);
            var keys = elements.Select(e => (e.Table, e.Key)).ToHashSet();
            foreach (ModelElement element in elements)
            {
                foreach (var (column, value) in element.Values)
                {
                    EaTable target = EaSchema.ReferencedTable(element.Table, column);
                    if (target == EaTable.Unknown || (value is null && column == "Parent_ID") || keys.Contains((target, value!)))
                    {
                        continue;
                    }

                    var errorCode = target switch
                    {
                        EaTable.t_package => IntegrityErrorCode.PackageMissing,
                        EaTable.t_object => IntegrityErrorCode.ObjectMissing,
                        _ => IntegrityErrorCode.DiagramMissing
                    };
                    var category = element.Table == EaTable.t_diagramobjects ? ErrorCategory.Warning : ErrorCategory.Fatal;
                    yield return new ModelIntegrityViolation(
                        new IntegrityError($"{column} of {element.Table} {element.Key} points at no row of {target}.", category, errorCode),
                        new ElementIdentifier(element.Key));
                }
            }
        }
    }
}

namespace LieberLieber.UniqueMint.Raw
{
    /// <summary>
    /// Writes a revision as plain XML, an element per row.
    /// </summary>
    public class ReadRawWriter
    {
        private readonly string mFile;

        public ReadRawWriter(string file)
        {
            mFile = file;
        }

        public void Export(IIntermediateRepository repository, ObjectId revision)
        {
            new XDocument(new XElement("Model", repository.GetElements(revision).Select(e =>
                new XElement(e.Table.ToString(), e.Values.Where(v => v.Value != null).Select(v => new XAttribute(v.Key, v.Value!))))))
                .Save(mFile);
        }
    }
}
