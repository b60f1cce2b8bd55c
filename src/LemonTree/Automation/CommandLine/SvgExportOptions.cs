/*
 * Defines the svgExport verb: the model to read, an existing output directory, and a numeric
 * choice of file naming.
 */
using CommandLine;
using CommandLine.Text;

namespace LemonTree.Automation.CommandLine
{
    [Verb("svgExport", HelpText = "Run the SVG export for a 'Model'.")]
    public class SvgExportOptions : BaseOptions
    {
        [Option("model", Required = true, HelpText = "The file that contains the 'Model' that is the source for the SVG export.")]
        public string Model { get; set; }

        [Option("diagramDirectory", Required = true, HelpText = "The 'Diagram Directory' will be used to export the SVG diagrams. Directory needs to exist.")]
        public string DiagramDirectory { get; set; }

        /// <summary>
        /// This is a plain int with no range check here. If omitted, it stays 0, the guid pattern.
        /// </summary>
        [Option("filenamePattern", Required = false,  HelpText = "Naming pattern for exported diagrams (optional, 0 = default). 0 = guid, 1 = path, 2 = combined")]
        public int FilenamePattern { get; set; }

        public override string ToString()
        {
            // Reports only the model, for example "model: m.qeax;".
            return "model: " + this.Model + ";";
        }
    }
}
