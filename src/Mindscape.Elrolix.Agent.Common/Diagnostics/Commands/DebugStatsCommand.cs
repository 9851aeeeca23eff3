/*
 * Asks the agent for its statistics and prints the reply text, or the connection failure message
 * when the agent does not answer.
 */
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class DebugStatsCommand : CommandBase
    {
        public const string CommandName = "debugstats";
        private readonly AgentConnector _agentConnector;
        private readonly IOutputLogger _logger;

        public DebugStatsCommand(AgentConnector agentConnector, IOutputLogger logger)
        {
            _agentConnector = agentConnector;
            _logger = logger;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            var response = _agentConnector.GetStatistics();
            _logger.WriteLine(response.Message);
            // Any failure, whether no reply or a reply other than OK, exits with
            // AgentConnectionFailed; on success ExitCode is set to Success explicitly.
            ExitCode = response.Success ? ExitCode.Success : ExitCode.AgentConnectionFailed;
        }
    }
}
