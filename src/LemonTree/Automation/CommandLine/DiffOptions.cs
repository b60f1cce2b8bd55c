/*
 * Binds the diff verb to the shared diff and merge options, adding none.
 */
using CommandLine;

namespace LemonTree.Automation.CommandLine
{
    [Verb("diff", HelpText = "Compare 'Models'.")]
    public class DiffOptions : DiffMergeOptionsBase
    {
    }
}
