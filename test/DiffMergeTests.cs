/*
 * Runs three-way diffs and merges through AutomationCommands.RunDiffMerge on sessions from a
 * LemonTreeSessionService, which shares the commands' services. CreateModels builds base, mine and
 * theirs from TestSupport.BaseModel, with SQL edits added for each side. Merge wraps one merge
 * call and returns both the exit code and the printed text. The tests check the printed counts,
 * the report XML, the saved session zip and the rows of the merged model.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using LemonTree.Backend.Implementation.Services;
using Xunit;

public class DiffMergeTests
{
    private readonly AutomationCommands mCommands;
    private readonly LemonTreeSessionService mSessions;
    private readonly string mDirectory = TestSupport.CreateTempDirectory();

    public DiffMergeTests()
    {
        // The services handed out by CreateCommands go to the session service, so sessions and
        // commands work on the same services.
        mCommands = TestSupport.CreateCommands(out var services);
        mSessions = new LemonTreeSessionService(services);
    }

    /// <summary>
    /// Mine renames A; theirs changes B's note, adds C, deletes D and gives the diagram another id.
    /// </summary>
    private (string Base, string Mine, string Theirs) CreateModels(string mine = "UPDATE t_object SET Name = 'A2' WHERE ea_guid = '{O1}';",
        string theirs = """
            UPDATE t_object SET Note = 'b2' WHERE ea_guid = '{O2}';
            INSERT INTO t_object VALUES (4, 'Class', 'C', 'c', 2, '{O4}');
            DELETE FROM t_object WHERE ea_guid = '{O3}';
            UPDATE t_diagram SET Diagram_ID = 5; UPDATE t_diagramobjects SET Diagram_ID = 5;
            """)
    {
        return (TestSupport.CreateModel(Path.Combine(mDirectory, "base.qeax"), TestSupport.BaseModel),
            TestSupport.CreateModel(Path.Combine(mDirectory, "mine.qeax"), TestSupport.BaseModel + mine),
            TestSupport.CreateModel(Path.Combine(mDirectory, "theirs.qeax"), TestSupport.BaseModel + theirs));
    }

    private (ExitCode, string) Merge(string baseModel, string mine, string theirs, string output, bool abortOnConflict = false, bool dryRun = false)
    {
        ExitCode result = ExitCode.Error;
        // With false as the second argument and an output path, the call merges. The diff test
        // passes true, an empty output and a session file instead.
        string printed = TestSupport.Capture(() => result = mCommands.RunDiffMerge(
            mSessions.CreateLemonTreeSession(baseModel, mine, theirs, output), false, output, abortOnConflict, "", dryRun));
        return (result, printed);
    }

    [Fact]
    public void Diff_CountsReportsAndSavesTheSession()
    {
        var (baseModel, mine, theirs) = CreateModels();
        string report = Path.Combine(mDirectory, "report.xml"), sessionFile = Path.Combine(mDirectory, "session.zip");
        ExitCode result = ExitCode.Error;

        string output = TestSupport.Capture(() => result = mCommands.RunDiffMerge(
            mSessions.CreateLemonTreeSession(baseModel, mine, theirs), true, "", true, sessionFile, false, report));

        Assert.Equal(ExitCode.Ok, result);
        Assert.Contains("Found 5 potentially different elements.\nFound 4 different elements.", output);
        Assert.Contains("Found conflicts: 0", output);
        Assert.DoesNotContain("Validation failed", output);
        // The report must hold exactly O1, O2 and O3, each with its mine and theirs states. The
        // added {O4} and the diagram whose id changed are not in the expected list.
        Assert.Equal(new[] { "{O1} Modified NoChange", "{O2} NoChange Modified", "{O3} NoChange Deleted" },
            XDocument.Load(report).Root!.Elements().Select(e => $"{e.Attribute("guid")!.Value} {e.Attribute("mine")!.Value} {e.Attribute("theirs")!.Value}").Order());
        using (ZipArchive zip = ZipFile.OpenRead(sessionFile))
        {
            // The saved session holds the three models and session.xml. Order() is needed because
            // zip entry order is not what is being tested.
            Assert.Equal(new[] { "base.qeax", "mine.qeax", "session.xml", "theirs.qeax" }, zip.Entries.Select(e => e.Name).Order());
        }

        // Without a base, {O3}, which exists in mine but not in theirs, is expected as New on
        // mine's side instead of Deleted on theirs'.
        TestSupport.Capture(() => mCommands.RunDiffMerge(mSessions.CreateLemonTreeSession(null, mine, theirs), true, "", true, "", false, report));
        Assert.Contains(XDocument.Load(report).Root!.Elements(), e => e.Attribute("guid")!.Value == "{O3}" && e.Attribute("mine")!.Value == "New");
    }

    [Fact]
    public void Merge_WritesTheChangesOfBothSides()
    {
        var (baseModel, mine, theirs) = CreateModels();
        string output = Path.Combine(mDirectory, "out.qeax");

        Assert.Equal(ExitCode.Ok, Merge(baseModel, mine, theirs, output).Item1);

        // The expected rows are A2 from mine, b2 from theirs and C added by theirs, while D is
        // gone because theirs deleted it.
        Assert.Equal(new[] { "A2|a", "B|b2", "C|c" }, TestSupport.Query(output, "SELECT Name, Note FROM t_object ORDER BY ea_guid"));
        // Rows starting with the diagram guid {D1} must equal theirs' rows, so theirs' new diagram
        // id is carried into the output.
        Assert.Equal(TestSupport.Contents(theirs).Where(row => row.StartsWith("{D1}")), TestSupport.Contents(output).Where(row => row.StartsWith("{D1}")));
    }

    [Fact]
    public void Merge_FindsConflictsAndCombinesTheRest()
    {
        // Three conflicts follow. Both sides add {O5} with different names, mine deletes {O3}
        // while theirs edits it, and both edit O2's note. On O1 the sides change different
        // columns, so it merges without conflict.
        var (baseModel, mine, theirs) = CreateModels(
            """
            INSERT INTO t_object VALUES (5, 'Class', 'E mine', NULL, 2, '{O5}');
            DELETE FROM t_object WHERE ea_guid = '{O3}';
            UPDATE t_object SET Note = 'b mine' WHERE ea_guid = '{O2}';
            UPDATE t_object SET Name = 'A mine' WHERE ea_guid = '{O1}';
            """,
            """
            INSERT INTO t_object VALUES (5, 'Class', 'E theirs', NULL, 2, '{O5}');
            UPDATE t_object SET Note = 'd theirs' WHERE ea_guid = '{O3}';
            UPDATE t_object SET Note = 'b theirs', Name = 'B theirs' WHERE ea_guid = '{O2}';
            UPDATE t_object SET Note = 'a theirs' WHERE ea_guid = '{O1}';
            """);
        string output = Path.Combine(mDirectory, "out.qeax");

        Assert.Equal(ExitCode.Conflicts, Merge(baseModel, mine, theirs, output, abortOnConflict: true).Item1);
        Assert.Equal(ExitCode.Ok, Merge(baseModel, mine, theirs, output, dryRun: true).Item1);
        // Neither the aborted merge nor the dry run may write the output file.
        Assert.False(File.Exists(output));

        var (result, printed) = Merge(baseModel, mine, theirs, output);
        Assert.Equal(ExitCode.Ok, result);
        Assert.Contains("Found conflicts: 3", printed);
        // The expected rows take theirs' side in each conflict, B theirs, D kept with theirs' note
        // and E theirs, and combine O1's name from mine with its note from theirs.
        Assert.Equal(new[] { "A mine|a theirs", "B theirs|b theirs", "D|d theirs", "E theirs|" },
            TestSupport.Query(output, "SELECT Name, Note FROM t_object ORDER BY ea_guid"));
    }

    [Fact]
    public void Merge_StopsOnACorruptedModel()
    {
        // Mine moves {O1} to Package_ID 99, and the test expects this to be reported as a
        // corrupted model.
        var (baseModel, mine, theirs) = CreateModels(mine: "UPDATE t_object SET Package_ID = 99 WHERE ea_guid = '{O1}';");
        string output = Path.Combine(mDirectory, "out.qeax");

        var (result, printed) = Merge(baseModel, mine, theirs, output);

        Assert.Equal(ExitCode.CorruptedModel, result);
        Assert.Contains("Fatal: {O1}", printed);
        // The merge stops before writing any output.
        Assert.False(File.Exists(output));
    }
}
