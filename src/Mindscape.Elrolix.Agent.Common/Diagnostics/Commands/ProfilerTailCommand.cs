/*
 * Follows the profiler's log files, those matching profiler*.log in the configured log directory,
 * through TailCommandBase; the -profilertail option selects it.
 */
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class ProfilerTailCommand : TailCommandBase
    {
        public const string CommandName = "profilertail";

        public ProfilerTailCommand(IOutputLogger logger, IAgentConfiguration agentConfiguration) : base(logger, agentConfiguration.LogDirectoryPath, "profiler*.log")
        {
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);
    }
}
