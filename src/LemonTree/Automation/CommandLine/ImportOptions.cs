/*
 * Defines the import verb: the model that receives the components, the component files to import,
 * and two switches for error handling and read-only import. CommandLineParser fills the properties
 * from the arguments, and the static Examples property feeds the generated help text.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CommandLine;
using CommandLine.Text;

namespace LemonTree.Automation.CommandLine
{
    [Verb("import", HelpText = "Imports 'Components' into a 'Model'.")]
    public class ImportOptions : BaseOptions
    {
        [Option("model", Required = true, HelpText = "The target 'Model' into which the 'Components' are imported.")]
        public string Model { get; set; }

        /// <summary>
        /// The separator splits one comma-joined value into items, so --components a.mpms,b.mpms
        /// yields two entries.
        /// </summary>
        [Option("components", Required = true, Separator = ',', HelpText = "List of 'Component' (*.mpms) files to be imported.")]
        public IEnumerable<string> Components { get; set; }

        [Option("abortOnError", Required = false, HelpText = "Abort import if it fails.")]
        public bool AbortOnError { get; set; }

        [Option("asReadOnly", Required = false, HelpText = "The imported packages will be read-only inside the model.")]
        public bool AsReadOnly { get; set; }

        public override string ToString()
        {
            // Joins the components back with commas, so the input above with model m.qeax prints
            // "components: a.mpms,b.mpms; Model: m.qeax;".
            return $"components: {string.Join(",", Components)}; Model: {Model};";
        }

        [Usage(ApplicationAlias = "LemonTree.Automation.exe")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                // The example paths follow the running platform's path style. Each value keeps
                // literal double quotes from the verbatim strings, so help shows the paths quoted,
                // including the wildcard.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    yield return new Example("Import scenario", new ImportOptions
                    {
                        Model = "exampleModel.qeax",
                        Components = new List<string> {
                            @"""c:\temp\myComponent.mpms""", @"""myComponent.mpms""", @"""*.mpms""" }
                    });
                }
                else
                {
                    yield return new Example("Import scenario", new ImportOptions
                    {
                        Model = "exampleModel.qeax",
                        Components = new List<string> {
                            @"""/tmp/myComponent.mpms""", @"""myComponent.mpms""", @"""*.mpms""" }
                    });
                }
            }
        }
    }
}
