// Stand-in for the adapters between the model store and the modelling tool's repository database
// (LieberLieber.UniqueMint.Adapter.*, LieberLieber.UniqueMint.Adapters): .qea/.qeax files through
// Microsoft.Data.Sqlite, MariaDB databases and shortcut files through MySqlConnector.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using LemonTree.ModelSourceConnector.Contract;
using LieberLieber.DataModels.EaDb;
using LieberLieber.UniqueMint.Adapter.ReadEaDB.Configuration;
using LieberLieber.UniqueMint.Adapters;
using LieberLieber.UniqueMint.Contracts;
using LieberLieber.UniqueMint.Facade;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace LieberLieber.UniqueMint.Adapters
{
    /// <summary>
    /// Writes a revision of a repository to a model.
    /// </summary>
    public abstract class AbstractWriteAdapter<TTransaction>
    {
        /// <summary>
        /// Writes revision whole; baseRevision is what the model held before.
        /// </summary>
        public abstract void Save(IIntermediateRepository repository, ObjectId baseRevision, ObjectId revision, SaveOptions options);
    }
}

namespace LieberLieber.UniqueMint.Adapter.ReadEaDB.Configuration
{
    public class ReadOptions
    {
        public static ReadOptions Default { get; } = new();
    }
}

namespace LieberLieber.UniqueMint.Adapter.ReadEaProfile
{
    /// <summary>
    /// Reads the modelling tool's profiles. The models read here hold none, so both calls do nothing.
    /// </summary>
    public class EaProfileReader
    {
        public void AddEAInternalProfiles(LieberLieber.UniqueMint.Adapter.ReadEaDB.IEaDbReader reader)
        {
        }

        public void LoadProfilesIntoStore()
        {
        }
    }
}

namespace LieberLieber.UniqueMint.Adapter.ReadEaDB
{
    /// <summary>
    /// A resolved model source.
    /// </summary>
    public class ConnectionInfo
    {
        public string ConnectionString { get; init; } = "";

        public string ProviderName { get; init; } = "";

        public bool IsFile { get; init; }

        public bool IsShortcut { get; init; }
    }

    /// <summary>
    /// Resolves model source names and opens them.
    /// </summary>
    public static class EaDbConnectionProvider
    {
        internal const string SqliteProvider = "Microsoft.Data.Sqlite";
        internal const string MySqlProvider = "MySqlConnector";
        private const string ShortcutStart = "EAConnectString:";
        private const string ShortcutSeparator = " --- ";

        /// <summary>
        /// A path ending in .qea or .qeax is a file; a text file starting with "EAConnectString:" is a
        /// shortcut to the connection string after " --- "; a text holding '=' is a connection string.
        /// Anything else is no model source and throws ArgumentException.
        /// </summary>
        /// <param name="forWriting">Accepted and ignored.</param>
        public static ConnectionInfo ResolveConnectionString(string name, bool forWriting = false)
        {
            if (name.EndsWith(".qea", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".qeax", StringComparison.OrdinalIgnoreCase))
            {
                return new ConnectionInfo
                {
                    ConnectionString = new SqliteConnectionStringBuilder { DataSource = name, Pooling = false }.ToString(),
                    ProviderName = SqliteProvider,
                    IsFile = true
                };
            }

            if (File.Exists(name))
            {
                string text = File.ReadAllText(name);
                int separator = text.IndexOf(ShortcutSeparator, StringComparison.Ordinal);
                if (text.StartsWith(ShortcutStart, StringComparison.Ordinal) && separator >= 0)
                {
                    return new ConnectionInfo
                    {
                        ConnectionString = text.Substring(separator + ShortcutSeparator.Length).Trim(),
                        ProviderName = MySqlProvider,
                        IsFile = true,
                        IsShortcut = true
                    };
                }
            }
            else if (name.Contains('='))
            {
                return new ConnectionInfo { ConnectionString = name, ProviderName = MySqlProvider };
            }

            throw new ArgumentException($"'{name}' is no model source.");
        }

        public static DbConnection OpenNewDbConnection(ConnectionInfo connectionInfo)
        {
            DbConnection connection = connectionInfo.ProviderName == SqliteProvider
                ? new SqliteConnection(connectionInfo.ConnectionString)
                : new MySqlConnection(connectionInfo.ConnectionString);
            connection.Open();
            return connection;
        }

        internal static void AddParameter(DbCommand command, string name, object? value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }

    /// <summary>
    /// Reads the rows of a model's tables, each time they are asked for.
    /// </summary>
    public interface IEaDbReader : IDisposable
    {
        /// <summary>
        /// The table's rows, each value as a string (null for NULL), in the order of
        /// EaSchema.Columns; none when the table is missing.
        /// </summary>
        IEnumerable<string?[]> ReadRows(EaTable table);
    }

    internal class EaDbReader : IEaDbReader
    {
        private readonly string mProviderName;
        private readonly DbConnection mConnection;

        public EaDbReader(string providerName, DbConnection connection)
        {
            mProviderName = providerName;
            mConnection = connection;
        }

        public IEnumerable<string?[]> ReadRows(EaTable table)
        {
            using (DbCommand exists = mConnection.CreateCommand())
            {
                exists.CommandText = mProviderName == EaDbConnectionProvider.SqliteProvider
                    ? "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table"
                    : "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @table";
                EaDbConnectionProvider.AddParameter(exists, "@table", table.ToString());
                if (Convert.ToInt64(exists.ExecuteScalar()) == 0)
                {
                    yield break;
                }
            }

            string[] columns = EaSchema.Columns[table];
            using DbCommand select = mConnection.CreateCommand();
            select.CommandText = $"SELECT {string.Join(", ", columns)} FROM {table} ORDER BY {columns[0]}";
            using DbDataReader reader = select.ExecuteReader();
            while (reader.Read())
            {
                yield return Enumerable.Range(0, columns.Length)
                    .Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))
                    .ToArray();
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The unit of work that an EaDb writer saves in. This stand-in's writer saves in one database
    /// transaction of its own.
    /// </summary>
    public class EaDbTaskTransaction
    {
    }

    /// <summary>
    /// Writes a revision whole to a model: creates the tables when missing, deletes their rows and
    /// inserts every element with new ids 1..n per table, in one transaction.
    /// </summary>
    public class EaDbWriterBase : AbstractWriteAdapter<EaDbTaskTransaction>
    {
        private readonly DbConnection mConnection;

        public EaDbWriterBase(DbConnection connection)
        {
            mConnection = connection;
        }

        public override void Save(IIntermediateRepository repository, ObjectId baseRevision, ObjectId revision, SaveOptions options)
        {
            var elements = repository.GetElements(revision).ToLookup(e => e.Table);
            var ids = new Dictionary<EaTable, Dictionary<string, int>>();
            foreach (EaTable table in EaSchema.Columns.Keys)
            {
                ids[table] = new Dictionary<string, int>();
                int id = 0;
                foreach (ModelElement element in elements[table])
                {
                    ids[table][element.Key] = ++id;
                }

                using DbCommand create = mConnection.CreateCommand();
                create.CommandText = $"CREATE TABLE IF NOT EXISTS {table} ({EaSchema.Definitions[table]})";
                create.ExecuteNonQuery();
            }

            using DbTransaction transaction = mConnection.BeginTransaction();
            int step = 0;
            foreach (var (table, columns) in EaSchema.Columns)
            {
                using (DbCommand delete = mConnection.CreateCommand())
                {
                    delete.Transaction = transaction;
                    delete.CommandText = "DELETE FROM " + table;
                    delete.ExecuteNonQuery();
                }

                int id = 0;
                foreach (ModelElement element in elements[table])
                {
                    using DbCommand insert = mConnection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
                    EaDbConnectionProvider.AddParameter(insert, "@p0", ++id);
                    for (int i = 1; i < columns.Length; i++)
                    {
                        string? value = element[columns[i]];
                        EaTable target = EaSchema.ReferencedTable(table, columns[i]);
                        object? dbValue = target == EaTable.Unknown ? value
                            : value is null ? 0
                            : ids[target].TryGetValue(value, out int targetId) ? targetId : value;
                        EaDbConnectionProvider.AddParameter(insert, "@p" + i, dbValue);
                    }

                    insert.ExecuteNonQuery();
                }

                options.OnSaveProgress?.Invoke(table.ToString(), ++step, EaSchema.Columns.Count);
            }

            transaction.Commit();
        }
    }

    /// <summary>
    /// Opens models kept in the modelling tool's repository database.
    /// </summary>
    public class EaFileConnectionService
    {
        /// <param name="allowedModelSourceResolver">Accepted and ignored.</param>
        public EaFileConnectionService(IAllowedModelSourceResolver allowedModelSourceResolver)
        {
        }

        /// <param name="providerName">The provider the connection was opened with.</param>
        public IEaDbReader GetEaDbReader(string providerName, DbConnection connection)
        {
            return new EaDbReader(providerName, connection);
        }

        /// <summary>
        /// The elements that the reader's rows stand for, read anew at each enumeration. An id that
        /// points at no row keeps its value; an id of 0 becomes null.
        /// </summary>
        public IEnumerable<ModelElement> GetReadConverter(IEaDbReader reader)
        {
            var rows = EaSchema.Columns.Keys.ToDictionary(t => t, t => reader.ReadRows(t).ToList());
            var keys = new Dictionary<EaTable, Dictionary<string, string>>();
            foreach (var (table, columns) in EaSchema.Columns)
            {
                int guidColumn = Array.IndexOf(columns, "ea_guid");
                keys[table] = guidColumn < 0 ? new() : rows[table].ToDictionary(r => r[0]!, r => r[guidColumn]!);
            }

            foreach (var (table, columns) in EaSchema.Columns)
            {
                foreach (string?[] row in rows[table])
                {
                    var values = new Dictionary<string, string?>();
                    for (int i = 0; i < columns.Length; i++)
                    {
                        EaTable target = EaSchema.ReferencedTable(table, columns[i]);
                        values[columns[i]] = target == EaTable.Unknown || row[i] is null ? row[i]
                            : row[i] == "0" ? null
                            : keys[target].GetValueOrDefault(row[i]!, row[i]!);
                    }

                    string key = table == EaTable.t_diagramobjects ? values["Diagram_ID"] + "/" + values["Object_ID"] : values["ea_guid"]!;
                    yield return new ModelElement(table, key, values);
                }
            }
        }

        public EaDbWriterBase GetEaDbWriter(string providerName, DbConnection connection)
        {
            return new EaDbWriterBase(connection);
        }

        /// <summary>
        /// Reads the model into the repository and returns the facade over it.
        /// </summary>
        /// <param name="readOptions">Accepted and ignored.</param>
        public IUniqueMintFacade GetUniqueMintFacade(ConnectionInfo connectionInfo, ReadOptions readOptions, IIntermediateRepository repository)
        {
            using DbConnection connection = EaDbConnectionProvider.OpenNewDbConnection(connectionInfo);
            using IEaDbReader reader = GetEaDbReader(connectionInfo.ProviderName, connection);
            return UniqueMintFacadeFactory.CreateFacade(repository.GetView(repository.Read(GetReadConverter(reader))));
        }
    }
}
