/*
 * Follows the agent's log files, those matching agent*.log in the configured log directory,
 * through TailCommandBase; the -agenttail option selects it.
 */
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class AgentTailCommand : TailCommandBase
    {
        public const string CommandName = "agenttail";

        public AgentTailCommand(CommandLineParserBase cmd, IOutputLogger logger, IAgentConfiguration agentConfiguration) : base(logger, agentConfiguration.LogDirectoryPath, "agent*.log")
        {
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);
    }
}
