/*
 * Implements the status command: when the parsed command line has the status flag, it runs the
 * agent's status checks through the shared connector and settings store, passing whether the
 * process runs in Azure. It then prints the registration status and the agent, API and API key
 * test messages, and changes no settings.
 */
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Cli.Commands
{
    public class AgentStatusCommand : CommandBase
    {
        public const string CommandName = "status";
        public const string Description = "Run status checks against the Elrolix APM Agent.";
        private readonly AgentConnector _agentConnector;
        private readonly AgentSettingsStore _agentSettingsStore;
        private readonly IOutputLogger _logger;

        public AgentStatusCommand(AgentConnector agentConnector, AgentSettingsStore agentSettingsStore, IOutputLogger logger)
        {
            _agentConnector = agentConnector;
            _agentSettingsStore = agentSettingsStore;
            _logger = logger;
        }

        /// <summary>
        /// Shown on the help screen that Program prints when no command matches or the arguments
        /// are invalid.
        /// </summary>
        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -status"
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        /// <summary>
        /// ExitCode is not set here, so the command reports whatever value CommandBase starts with,
        /// whatever the checks found.
        /// </summary>
        public override void Execute()
        {
            _logger.WriteLine("Running Elrolix Agent status checks...");
            var result = AgentStatus.RunStatusChecks(_agentConnector, _agentSettingsStore, AzureConfigurationHelper.InAzure);
            _logger.WriteLine($"Agent status: {result.RegistrationStatus}");
            _logger.WriteLine("Agent test: " + result.AgentStatusMessage);
            _logger.WriteLine("API test: " + result.ApiStatusMessage);
            _logger.WriteLine("API key test: " + result.ApiKeyStatusMessage);
        }
    }
}
