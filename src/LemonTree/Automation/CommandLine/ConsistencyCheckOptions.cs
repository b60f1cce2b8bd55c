/*
 * Options for the consistencyCheck verb, which adds a required model file to the shared options;
 * ToString supplies the text for the start-of-run log line.
 */
using CommandLine;

namespace LemonTree.Automation.CommandLine
{
    [Verb("consistencyCheck", HelpText = "Run the consistency check on a 'Model'.")]
    public class ConsistencyCheckOptions : BaseOptions
    {
        [Option("model", Required = true, HelpText = "The file that contains the 'Model' to be checked.")]
        public string? Model { get; set; }

        public override string ToString()
        {
            return
                "model: " + Model + ";";
        }
    }
}
