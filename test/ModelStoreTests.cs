/*
 * Exercises the validate and transfer commands on small SQLite models that TestSupport builds from
 * BaseModel plus extra SQL, and on one MariaDB target named by the environment. xUnit makes a new
 * instance for each test, so every test gets its own commands and temp directory. Results are read
 * back as exit codes, captured console text and row listings from TestSupport.Contents or Query.
 */
using System.IO;
using Xunit;

public class ModelStoreTests
{
    private readonly AutomationCommands mCommands = TestSupport.CreateCommands(out _);
    private readonly string mDirectory = TestSupport.CreateTempDirectory();

    [Fact]
    public void ValidateModel_RatesTheIntegrityViolations()
    {
        (ExitCode, string) Validate(string name, string sql)
        {
            // Each case writes its own file with sql appended to BaseModel, so the cases never see
            // one another's rows.
            string model = TestSupport.CreateModel(Path.Combine(mDirectory, name), TestSupport.BaseModel + sql);
            ExitCode result = ExitCode.Error;
            string output = TestSupport.Capture(() => result = mCommands.ValidateModel(model));
            return (result, output);
        }

        Assert.Equal((ExitCode.Ok, ""), Validate("ok.qeax", ""));
        // Object 9 points at package 99, which BaseModel lacks, and the fatal message names the
        // object's guid {O9}.
        var (result, output) = Validate("lost.qeax", "INSERT INTO t_object VALUES (9, 'Class', 'Lost', NULL, 99, '{O9}');");
        Assert.Equal(ExitCode.CorruptedModel, result);
        Assert.StartsWith("Fatal: {O9}", output);
        (result, output) = Validate("warning.qeax", "INSERT INTO t_diagramobjects VALUES (2, 1, 99, 0, 0, 10, -10);");
        Assert.Equal(ExitCode.NotCorrupted, result);
        Assert.StartsWith("Warning: {D1}/99", output);

        // An empty .txt file is refused by kind, giving FileNotAllowedExit instead of a validation
        // result.
        File.WriteAllText(Path.Combine(mDirectory, "model.txt"), "");
        Assert.Equal(ExitCode.FileNotAllowedExit, mCommands.ValidateModel(Path.Combine(mDirectory, "model.txt")));
    }

    [Fact]
    public void TransferModel_CopiesAModelIntoANewFile()
    {
        // Renumbering B from 2 to 20 shows ids are reassigned on transfer: the target lists 1, 2,
        // 3, while Contents, which leaves ids out, still matches.
        string source = TestSupport.CreateModel(Path.Combine(mDirectory, "source.qeax"),
            TestSupport.BaseModel.Replace("(2, 'Class', 'B'", "(20, 'Class', 'B'"));
        string target = Path.Combine(mDirectory, "target.qeax");

        TestSupport.Capture(() => Assert.Equal(ExitCode.Ok, mCommands.TransferModel(source, target)));

        Assert.Equal(TestSupport.Contents(source), TestSupport.Contents(target));
        Assert.Equal(new[] { "1", "2", "3" }, TestSupport.Query(target, "SELECT Object_ID FROM t_object ORDER BY Object_ID"));
        TestSupport.Capture(() => Assert.Equal(ExitCode.TransferException, mCommands.TransferModel(Path.Combine(mDirectory, "none.txt"), target)));
    }

    [Fact]
    public void TransferModel_TruncatesADatabaseTargetFirst()
    {
        string source = TestSupport.CreateModel(Path.Combine(mDirectory, "source.qeax"), TestSupport.BaseModel);
        // The value holds '=', so Open connects with MySqlConnection; the stray object {X} must be
        // gone after the transfer for Contents to match.
        TestSupport.CreateModel(TestSupport.MariaDb, "DELETE FROM t_object; INSERT INTO t_object VALUES (40, 'Class', 'Other', NULL, 1, '{X}');");

        TestSupport.Capture(() => Assert.Equal(ExitCode.Ok, mCommands.TransferModel(source, TestSupport.MariaDb)));

        Assert.Equal(TestSupport.Contents(source), TestSupport.Contents(TestSupport.MariaDb));
    }
}
