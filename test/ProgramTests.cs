/*
 * Drives Program.Main and LicenseValidator directly, checking exit codes and the console text
 * caught by TestSupport.Capture. Main without a verb prints a banner and the help; with a verb it
 * reaches the license check, which in these runs refuses the license it is given. Other tests
 * cover which license folder is picked from a list and how glob patterns expand against the
 * current directory, which one test changes and restores.
 */
using System;
using System.IO;
using System.Linq;
using LemonTree.Automation;
using MelteBex.Components.Licensing.RLM;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

public class ProgramTests
{
    [Fact]
    public void Main_WithoutAVerb_PrintsTheBannerAndTheHelp()
    {
        int exitCode = 0;
        // With no arguments Main returns InvalidArguments after printing the banner and the verb
        // list.
        string output = TestSupport.Capture(() => exitCode = Program.Main(Array.Empty<string>()));

        Assert.Equal((int)ExitCode.InvalidArguments, exitCode);
        Assert.StartsWith("Copyright", output);
        Assert.Contains("consistencyCheck    Run the consistency check on a 'Model'.", output);
    }

    [Fact]
    public void Main_WithAVerb_EndsInTheLicenseError()
    {
        string license = Path.Combine(TestSupport.CreateTempDirectory(), "some.lic");
        // The file exists, so the run gets past the path check and ends in "no valid license
        // found" rather than the invalid-path error.
        File.WriteAllText(license, "key");
        int exitCode = 0;
        string output = TestSupport.Capture(() =>
            exitCode = Program.Main(new[] { "consistencyCheck", "--model", "x.qeax", "--license", license }));

        Assert.Equal((int)ExitCode.LicenseError, exitCode);
        Assert.Contains("Starting Consistency Check", output);
        Assert.Contains("Error: no valid license found.", output);
    }

    [Fact]
    public void ValidateLicense_RefusesEveryLicense()
    {
        var validator = new LicenseValidator(NullLoggerFactory.Instance);
        string directory = TestSupport.CreateTempDirectory();
        string license = Path.Combine(directory, "a.lic");
        File.WriteAllText(license, "key");

        (bool, string) Validate(string path, LicenseType type)
        {
            // Starts true, so a false in the tuple can only come from ValidateLicense.
            bool valid = true;
            string output = TestSupport.Capture(() => valid = validator.ValidateLicense(path, type));
            return (valid, output);
        }

        // The expected text joins with '/' and ends in '\n', as Path.Combine and the console write
        // them on Unix-like systems.
        Assert.Equal((false, $"Error: Invalid license path given. {directory}/missing.lic\n"),
            Validate(Path.Combine(directory, "missing.lic"), LicenseType.Path));
        // An existing directory is still refused when its path holds '@'.
        Assert.Contains("Invalid character '@' found", Validate(Directory.CreateDirectory(directory + "/x@y").FullName, LicenseType.Path).Item2);
        // With LicenseType.String the argument is taken as license text, not a path.
        Assert.Contains("Error: no valid license found.", Validate("license text", LicenseType.String).Item2);
        Assert.False(Validate(license, LicenseType.Path).Item1);
    }

    [Fact]
    public void SetLicensePathFromDirectories_TakesTheFirstFolderHoldingALicense()
    {
        // The candidates are a blank entry, a missing folder, nested (its .lic only in a
        // subfolder), first and second; getting first shows blanks and missing folders are
        // skipped, subfolders aren't searched and the earliest match beats second.
        string nested = TestSupport.CreateTempDirectory(), first = TestSupport.CreateTempDirectory(), second = TestSupport.CreateTempDirectory();
        File.WriteAllText(Directory.CreateDirectory(nested + "/sub").FullName + "/a.lic", "");
        File.WriteAllText(first + "/a.lic", "");
        File.WriteAllText(second + "/b.lic", "");
        var settings = new LicenseControllerSettings();

        new LicenseValidator(NullLoggerFactory.Instance).SetLicensePathFromDirectories(settings, new[] { " ", nested + "/missing", nested, first, second });

        Assert.Equal(first, settings.LicensePath);
    }

    [Fact]
    public void ExpandGlobPaths_FindsRelativeWildcardAndAbsolutePaths()
    {
        string directory = TestSupport.CreateTempDirectory();
        foreach (string name in new[] { "a.mpms", "b.mpms", "c.txt" })
        {
            File.WriteAllText(Path.Combine(directory, name), "");
        }

        string currentDirectory = Environment.CurrentDirectory;
        // Relative patterns resolve against this process-wide directory; the finally restores it,
        // and TestSupport's assembly attribute stops other tests from running meanwhile.
        Environment.CurrentDirectory = directory;
        try
        {
            Assert.Equal(new[] { directory + "/a.mpms" }, LicenseValidator.ExpandGlobPaths(new[] { "a.mpms" }));
            // Order() keeps the check from depending on the wildcard's match order; c.txt does not
            // match.
            Assert.Equal(new[] { directory + "/a.mpms", directory + "/b.mpms" }, LicenseValidator.ExpandGlobPaths(new[] { "*.mpms" }).Order());
            // An absolute path comes back unchanged.
            Assert.Equal(new[] { directory + "/b.mpms" }, LicenseValidator.ExpandGlobPaths(new[] { directory + "/b.mpms" }));
        }
        finally
        {
            Environment.CurrentDirectory = currentDirectory;
        }
    }
}
