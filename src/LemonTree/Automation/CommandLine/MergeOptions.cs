/*
 * Adds the merge verb's output choice and conflict handling to the shared diff and merge options.
 */
using CommandLine;

namespace LemonTree.Automation.CommandLine
{
    [Verb("merge", HelpText = "Merge 'Models'.")]
    public class MergeOptions : DiffMergeOptionsBase
    {
        /// <summary>
        /// Out and DryRun sit in different option sets, so CommandLineParser rejects a command line
        /// that gives both. Each is required only within its own set.
        /// </summary>
        [Option("out", SetName = "Merge", Required = true, HelpText = "The resulting 'Model', file will be overwritten if it exists.")]
        public string Out { get; set; }

        [Option("dryRun", SetName = "DryRun", Required = true, HelpText = "No output will be written. If omitted 'DryRun' is set to false.")]
        public bool DryRun { get; set; }

        [Option("abortOnConflict", Default = false, Required = false, HelpText = "Abort merge if diff detects a conflict.")]
        public bool AbortOnConflict { get; set; }

        public override string ToString()
        {
            string sessionOutput = string.Empty;
            if (!string.IsNullOrEmpty(SingleFileSession))
            {
                sessionOutput = "; SingleFileSession: " + SingleFileSession;
            }

            // Unlike the base class, this prints everything on one line and adds dryRun, out and
            // abortOnConflict.
            return $"base: {Base}; mine: {Mine}; theirs: {Theirs}; dryRun: {DryRun}; out: {Out}; abortOnConflict: {AbortOnConflict}{sessionOutput}";
        }
    }
}
