/*
 * Holds the command-line options that the diff and merge verbs share. CommandLineParser fills
 * these properties from the arguments. The mine and theirs options are mandatory, and the rest are
 * optional.
 */
using CommandLine;

namespace LemonTree.Automation.CommandLine
{
    public class DiffMergeOptionsBase : BaseOptions
    {
        [Option("mine", Required = true, HelpText = "The 'mine' version of the 'Model', often called 'B'.")]
        public string Mine { get; set; }

        [Option("theirs", Required = true, HelpText = "The 'theirs' version of the 'Model', often called 'A'.")]
        public string Theirs { get; set; }

        [Option("base", Required = false, HelpText = "The common 'base' version of the 'Models'. If omitted base is set to theirs.")]
        public string Base { get; set; }

        [Option("sfs", Required = false, HelpText = "Save the session in a session file.")]
        public string SingleFileSession { get; set; }

        [Option("diffReportFilename", Required = false, HelpText = "The xml file to contain the Diffreport.")]
        public string DiffReportFilename { get; set; }

        [Option("reportIncludeDiagrams", Default = false, Required = false, HelpText = "If set diagrams will be added to the diffreport")]
        public bool ReportIncludeDiagrams { get; set; }

        public override string ToString()
        {
            // The session part stays empty unless a session file is given, so a plain run prints
            // no session label.
            string sessionOutput = string.Empty;
            if (!string.IsNullOrEmpty(SingleFileSession))
            {
                sessionOutput = "; SingleFileSession: " + SingleFileSession;
            }

            // Base, mine and theirs each end their own line, and an unset Base prints as "base:
            // ;". With sfs set to s.sfs, the last line reads "; SingleFileSession: s.sfs".
            return $"base: {Base};{System.Environment.NewLine}mine: {Mine};{System.Environment.NewLine}theirs: {Theirs};{System.Environment.NewLine}{sessionOutput}";
        }
    }
}
