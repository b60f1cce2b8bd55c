using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using LemonTree.Automation;
using LemonTree.ModelSourceConnector.Contract;
using LieberLieber.DataModels.EaDb;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Xunit;

// The tests share the console, the program's static fields and the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the commands as the program does, and makes and reads the models the tests use.
/// </summary>
internal static class TestSupport
{
    /// <summary>
    /// A model: package Model {P1} holding component Comp {P2} (version 1.0) with objects A {O1},
    /// B {O2} and D {O3}, and diagram {D1} showing A.
    /// </summary>
    public const string BaseModel = """
        INSERT INTO t_package VALUES (1, 'Model', 0, '{P1}', 0, NULL, 0), (2, 'Comp', 1, '{P2}', 1, '1.0', 0);
        INSERT INTO t_object VALUES (1, 'Class', 'A', 'a', 2, '{O1}'), (2, 'Class', 'B', 'b', 2, '{O2}'), (3, 'Class', 'D', 'd', 2, '{O3}');
        INSERT INTO t_diagram VALUES (1, 'Diagram', 2, '{D1}');
        INSERT INTO t_diagramobjects VALUES (1, 1, 1, 10, -20, 110, -70);
        """;

    /// <summary>
    /// Each table's rows with the guids of the rows they point at, ids left out.
    /// </summary>
    private const string ContentsQuery = """
        SELECT p.Name, p.ea_guid, q.ea_guid, p.Protected FROM t_package p LEFT JOIN t_package q ON q.Package_ID = p.Parent_ID ORDER BY p.ea_guid;
        SELECT o.Name, o.Note, o.ea_guid, p.ea_guid FROM t_object o LEFT JOIN t_package p ON p.Package_ID = o.Package_ID ORDER BY o.ea_guid;
        SELECT d.Name, d.ea_guid, p.ea_guid FROM t_diagram d LEFT JOIN t_package p ON p.Package_ID = d.Package_ID ORDER BY d.ea_guid;
        SELECT d.ea_guid, o.ea_guid, x.RectLeft FROM t_diagramobjects x JOIN t_diagram d ON d.Diagram_ID = x.Diagram_ID JOIN t_object o ON o.Object_ID = x.Object_ID;
        """;

    /// <summary>
    /// AutomationCommands built as Program builds it, with the allowed write sources that Main sets.
    /// </summary>
    public static AutomationCommands CreateCommands(out IServiceProvider services)
    {
        MethodInfo build = typeof(Program).GetMethod("BuildServiceProvider", BindingFlags.NonPublic | BindingFlags.Static)!;
        services = (IServiceProvider)build.Invoke(null, new object[] { LogLevel.None })!;
        services.GetRequiredService<IAllowedModelSourceResolver>().OverrideBaselineAllowedModelSourcesWrite(
            ModelSources.File | ModelSources.Folder | ModelSources.StarUml | ModelSources.Database);
        return new AutomationCommands(services);
    }

    /// <summary>
    /// Runs action with the console captured and returns what it printed.
    /// </summary>
    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString();
    }

    public static string CreateTempDirectory()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lemontree-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// Makes the model's tables when missing and runs sql on it; returns the model.
    /// </summary>
    public static string CreateModel(string model, string sql)
    {
        using DbConnection connection = Open(model);
        Query(connection, string.Concat(EaSchema.Definitions.Select(d => $"CREATE TABLE IF NOT EXISTS {d.Key} ({d.Value});")) + sql);
        return model;
    }

    public static List<string> Contents(string model)
    {
        using DbConnection connection = Open(model);
        return Query(connection, ContentsQuery);
    }

    /// <summary>
    /// The rows that sql selects, each row's values joined by '|'.
    /// </summary>
    public static List<string> Query(string model, string sql)
    {
        using DbConnection connection = Open(model);
        return Query(connection, sql);
    }

    /// <summary>
    /// The MariaDB database that .ci/run makes, from the environment.
    /// </summary>
    public static string MariaDb => Environment.GetEnvironmentVariable("LEMONTREE_TEST_MARIADB")
        ?? throw new InvalidOperationException("Set LEMONTREE_TEST_MARIADB to a MariaDB connection string, as README.md says.");

    private static DbConnection Open(string model)
    {
        DbConnection connection = model.Contains('=') ? new MySqlConnection(model) : new SqliteConnection($"Data Source={model};Pooling=False");
        connection.Open();
        return connection;
    }

    private static List<string> Query(DbConnection connection, string sql)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        using DbDataReader reader = command.ExecuteReader();
        var rows = new List<string>();
        do
        {
            while (reader.Read())
            {
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
        }
        while (reader.NextResult());

        return rows;
    }
}
