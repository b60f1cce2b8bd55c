/*
 * Defines the transfer verb, which copies a source model into a target model. Both paths are
 * required, and Examples provides the help sample.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace LemonTree.Automation.CommandLine
{
    [Verb("transfer", HelpText = "Transfer 'Models'.")]
    public class TransferOptions : BaseOptions
    {
        [Option("source", Required = true, HelpText = "The source 'Model' to be copied.")]
        public string Source { get; set; }

        [Option("target", Required = true, HelpText = "The target 'Model' into which the source 'Model' is copied to.")]
        public string Target { get; set; }

        public override string ToString()
        {
            // Wraps both paths in single quotes, for example "Transfer 'a.qeax' to 'b.qeax';".
            return $"Transfer '{Source}' to '{Target}';";
        }

        [Usage(ApplicationAlias = "LemonTree.Automation.exe")]
        public static IEnumerable<Example> Examples
        {
            get
            {
                // One example is yielded on every platform, because its relative file names need
                // no platform path style.
                yield return new Example("Transfer scenario", new TransferOptions
                    {
                        Source = "sourceModel.qeax",
                        Target = "targetModel.qeax"
                    });
            }
        }
    }
}
