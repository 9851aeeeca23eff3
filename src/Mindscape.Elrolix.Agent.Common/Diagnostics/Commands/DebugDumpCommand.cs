/*
 * Asks the agent to write a debug dump into a folder named on the command line, and prints the
 * agent's reply.
 */
using System.IO;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class DebugDumpCommand : CommandBase
    {
        public const string CommandName = "debugdump";
        private readonly AgentConnector _agentConnector;
        private readonly IOutputLogger _logger;
        private readonly string _folder;

        public DebugDumpCommand(AgentConnector agentConnector, IOutputLogger logger, CommandLineParserBase cmd)
        {
            _agentConnector = agentConnector;
            _logger = logger;
            // The folder given after -debugdump.
            _folder = cmd[CommandName].Value;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName + " <FOLDER>" };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            // Made absolute against this process's working directory, because the agent is another
            // process and would resolve a relative path against its own.
            var response = _agentConnector.DebugDump(Path.GetFullPath(_folder));
            _logger.WriteLine(response.Message);
            // Both a missing reply and a reply other than OK map to AgentConnectionFailed.
            ExitCode = response.Success ? ExitCode.Success : ExitCode.AgentConnectionFailed;
        }
    }
}
