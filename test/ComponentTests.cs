/*
 * Publishes components of a source model to .mpms files and imports them into other models,
 * through AutomationCommands created once per test class instance. Each instance builds its own
 * temporary directory and a source model made of TestSupport.BaseModel plus a second package,
 * Comp2 {P3}. Publish and Import run the command inside TestSupport.Capture and hand back only the
 * exit code. The tests then check the files written or query the target model's tables.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class ComponentTests
{
    /// <summary>
    /// The component package's parent and protection, and the objects below it.
    /// </summary>
    private const string ComponentQuery = """
        SELECT c.Name, p.Name, c.Protected FROM t_package c LEFT JOIN t_package p ON p.Package_ID = c.Parent_ID WHERE c.ea_guid = '{P2}';
        SELECT o.ea_guid FROM t_object o JOIN t_package c ON c.Package_ID = o.Package_ID WHERE c.ea_guid = '{P2}' ORDER BY o.ea_guid;
        """;

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own commands and
    /// directory and no state leaks between tests.
    /// </summary>
    private readonly AutomationCommands mCommands = TestSupport.CreateCommands(out _);
    private readonly string mDirectory = TestSupport.CreateTempDirectory();
    private readonly string mSource;

    /// <summary>
    /// The source is the base model with a second component, Comp2 {P3}, holding E {O5}.
    /// </summary>
    public ComponentTests()
    {
        // Comp2 sits beside the base model's Comp, so publishing every component has to yield two
        // files.
        mSource = TestSupport.CreateModel(Path.Combine(mDirectory, "source.qeax"), TestSupport.BaseModel + """
            INSERT INTO t_package VALUES (3, 'Comp2', 1, '{P3}', 1, '2.0', 0);
            INSERT INTO t_object VALUES (5, 'Class', 'E', NULL, 3, '{O5}');
            """);
    }

    private ExitCode Publish(string directory, List<string> guids)
    {
        // Error stays as the result if the lambda never assigns one.
        ExitCode result = ExitCode.Error;
        // An empty guid list sets the fourth argument to true, which the test expects to publish
        // every component. Directory.CreateDirectory also returns an existing directory, so
        // publishing into mDirectory itself works.
        TestSupport.Capture(() => result = mCommands.PublishComponents(mSource, Directory.CreateDirectory(directory).FullName,
            guids, guids.Count == 0, "notes", null));
        return result;
    }

    private ExitCode Import(string package, string target, bool abortOnError = false, bool readOnly = false)
    {
        ExitCode result = ExitCode.Error;
        TestSupport.Capture(() => result = mCommands.ImportPackages(new[] { package }, target, abortOnError, readOnly));
        return result;
    }

    [Fact]
    public void PublishComponents_WritesTheChosenComponents()
    {
        string one = Path.Combine(mDirectory, "one"), all = Path.Combine(mDirectory, "all"), none = Path.Combine(mDirectory, "none");

        Assert.Equal(ExitCode.Ok, Publish(one, new List<string> { "{P2}" }));
        Assert.Equal(ExitCode.Ok, Publish(all, new List<string>()));
        // {O1} is an object guid, not a package guid, so nothing is published and the none
        // directory stays empty.
        Assert.Equal(ExitCode.PackageElementNotFound, Publish(none, new List<string> { "{O1}" }));

        Assert.Equal(new[] { one + "/Comp.mpms" }, Directory.GetFiles(one));
        // Order() is needed because Directory.GetFiles guarantees no order. Each file is named
        // after its package, Comp or Comp2.
        Assert.Equal(new[] { all + "/Comp.mpms", all + "/Comp2.mpms" }, Directory.GetFiles(all).Order());
        Assert.Empty(Directory.GetFiles(none));
    }

    [Fact]
    public void ImportPackages_PlacesProtectsAndReplacesTheComponent()
    {
        Publish(mDirectory, new List<string> { "{P2}" });
        string package = Path.Combine(mDirectory, "Comp.mpms");
        // The target already holds a package Home with guid {P1}, so the imported Comp is expected
        // to land under Home.
        string withParent = TestSupport.CreateModel(Path.Combine(mDirectory, "parent.qeax"), "INSERT INTO t_package VALUES (7, 'Home', 0, '{P1}', 0, NULL, 0);");
        string empty = Path.Combine(mDirectory, "empty.qeax"), raw = Path.Combine(mDirectory, "raw.xml");

        // With readOnly the component's Protected column is 1. Importing again without it replaces
        // the component, so Protected drops back to 0 and the same three objects appear with no
        // duplicates.
        Assert.Equal(ExitCode.Ok, Import(package, withParent, readOnly: true));
        Assert.Equal(new[] { "Comp|Home|1", "{O1}", "{O2}", "{O3}" }, TestSupport.Query(withParent, ComponentQuery));
        Assert.Equal(ExitCode.Ok, Import(package, withParent));
        Assert.Equal(new[] { "Comp|Home|0", "{O1}", "{O2}", "{O3}" }, TestSupport.Query(withParent, ComponentQuery));

        // An empty target has no parent for Comp, so the query expects it under Referenced
        // Components, which sits inside MPMS Specification and Configuration with Parent_ID 0.
        Assert.Equal(ExitCode.Ok, Import(package, empty));
        Assert.Equal(new[] { "Referenced Components|MPMS Specification and Configuration|0" }, TestSupport.Query(empty, """
            SELECT p.Name, q.Name, q.Parent_ID FROM t_package c JOIN t_package p ON p.Package_ID = c.Parent_ID
            JOIN t_package q ON q.Package_ID = p.Parent_ID WHERE c.ea_guid = '{P2}'
            """));

        // A target ending in .xml is expected to become an XML file with one t_package element per
        // package.
        Assert.Equal(ExitCode.Ok, Import(package, raw));
        Assert.Contains(XDocument.Load(raw).Root!.Elements("t_package"), e => e.Attribute("ea_guid")?.Value == "{P2}");
    }

    [Fact]
    public void ImportPackages_SkipsAComponentWhoseElementsAreElsewhere()
    {
        Publish(mDirectory, new List<string> { "{P2}" });
        // The target already holds {O1} in another package, {PX}, so the import with abortOnError
        // must fail.
        string target = TestSupport.CreateModel(Path.Combine(mDirectory, "target.qeax"), """
            INSERT INTO t_package VALUES (1, 'Other', 0, '{PX}', 0, NULL, 0);
            INSERT INTO t_object VALUES (1, 'Class', 'A', 'a', 1, '{O1}');
            """);
        List<string> before = TestSupport.Contents(target);

        Assert.Equal(ExitCode.ExportModelFailedExportException, Import(Path.Combine(mDirectory, "Comp.mpms"), target, abortOnError: true));

        // Comparing the contents taken before and after shows that the failed import left the
        // target unchanged.
        Assert.Equal(before, TestSupport.Contents(target));
    }
}
