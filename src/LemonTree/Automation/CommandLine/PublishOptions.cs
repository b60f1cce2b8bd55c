/*
 * Defines the publish verb: the source model, an existing target directory, and the components to
 * publish. Those are either a listed set of GUIDs or all of them, plus optional release notes and
 * salt. CommandLineParser binds the arguments, and Examples supplies the help sample.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace LemonTree.Automation.CommandLine
{
    [Verb("publish", HelpText = "Publishes predefined 'Components' from a 'Model'.")]
    public class PublishOptions : BaseOptions
    {
        [Option("model", Required = true, HelpText = "The 'Model' from which the 'Components' are published.")]
        public string Model { get; set; }

        [Option("packageDirectory", Required = true, HelpText = "The 'Package Directory' will be used to publish the 'Components'. Directory needs to exist.")]
        public string PackageDirectory { get; set; }

        /// <summary>
        /// ComponentGuids and All belong to different sets, so a command line may use one or the
        /// other but not both. Comma-separated GUIDs become separate items.
        /// </summary>
        [Option("componentGuids", SetName = "ComponentGuids", Required = true, Separator = ',', HelpText = "The 'Components' to be published in GUID format. ")]
        public IEnumerable<string> ComponentGuids { get; set; }

        [Option("all", SetName = "All", Required = true, HelpText = "Will publish all 'Components' defined in the 'Model'.")]
        public bool All { get; set; }

        [Option("releaseNotes", Default = "", Required = false, HelpText = "The 'Release Notes' for the 'Components' to be published. The text needs to be inside \"\". ")]
        public string ReleaseNotes { get; set; }

        [Option("salt", Required = false, HelpText = "The 'Salt' to be used to generate guids of 'Components' in publisheding Variant.")]
        public string Salt { get; set; }

        public override string ToString()
        {
            // Only the GUID list and the model are reported; release notes, salt and the directory
            // are left out.
            return $"Components: {string.Join(",", ComponentGuids)}; model: {Model};";
        }

        [Usage(ApplicationAlias = "LemonTree.Automation.exe")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                // A single example with a Windows-style directory is yielded on every platform,
                // unlike the platform branch used for import.
                yield return new Example("Publish 'Components' scenario", new PublishOptions
                {
                    Model = "exampleModel.qeax",
                    PackageDirectory = @"C:\Temp\Export\",
                    ComponentGuids = new List<string> { "{1284B0AD-5AD5-4d9e-8B49-A05559231508}" },
                    ReleaseNotes = "Sample Release Notes",
                    Salt = "Sample Variant name"
                });
            }
        }
    }
}
