/*
 * Implements the register command. It takes an API key from the command's own value or from
 * -apikey and stores it as the default key that the enable command falls back to. It then asks the
 * agent connector to register, and turns the returned status into a message and an ExitCode. The
 * key is saved before registration, so it stays stored whatever status comes back.
 */
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Cli.Commands
{
    public class RegisterCommand : CommandBase
    {
        private readonly AgentSettingsStore _agentSettingsStore;
        private readonly AgentConnector _agentConnector;
        private readonly IOutputLogger _logger;
        private readonly string _apiKeyInput;

        public RegisterCommand(AgentSettingsStore agentSettingsStore, AgentConnector agentConnector, IOutputLogger logger, CommandLineParserBase cmd)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConnector = agentConnector;
            _logger = logger;
            // The value of -register itself takes precedence; -apikey is read only when -register
            // carries no value. For example, -register KEY gives KEY whether or not -apikey is
            // also present.
            _apiKeyInput = cmd[CommandName].Value ?? (cmd.Has("apikey") ? cmd["apikey"].Value : null);
        }

        public const string CommandName = "register";
        public const string Description = "Register the Elrolix APM Agent with a default API key.";

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -register <APP-API-KEY>"
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            // A null or empty key stops here with exit code Unknown, before anything is saved or
            // sent.
            if (string.IsNullOrEmpty(_apiKeyInput))
            {
                _logger.WriteLine("An API key must be provided.");
                ExitCode = ExitCode.Unknown;
                return;
            }

            // set default api key
            _agentSettingsStore.DefaultApiKey = _apiKeyInput;
            // Saved before RegisterAgent is called, so a failed registration still leaves this key
            // as the default.
            _agentSettingsStore.SaveChanges();

            // register agent
            var agentInfo = _agentConnector.RegisterAgent();

            // Logged before the status is examined, so this line appears even when registration
            // failed.
            _logger.WriteLine("Registered the Agent using API key " + _apiKeyInput + " with " + agentInfo.ApiEndpoint + ".");

            switch (agentInfo.Status)
            {
                case RegistrationStatus.New:
                    _logger.WriteLine("Successfully registered the Elrolix Agent.");
                    ExitCode = ExitCode.Success;
                    break;
                // An agent that is already registered gets no further message and no exit code
                // here, so ExitCode keeps whatever value it already had.
                case RegistrationStatus.Existing:
                    break;
                case RegistrationStatus.Error:
                    _logger.WriteLine("There was an error connecting to the Elrolix Agent.");
                    _logger.WriteLine("Please check the Elrolix Agent Windows service is running or contact Elrolix support for additional help.");
                    ExitCode = ExitCode.AgentConnectionFailed;
                    break;
                // TestError and TestNotFoundError differ only in their message; both map to
                // ApiCallFailed.
                case RegistrationStatus.TestError:
                    _logger.WriteLine("There was an error connecting to Elrolix.");
                    _logger.WriteLine("Please check that the agent is able to contact " + agentInfo.ApiEndpoint + " or contact Elrolix support for additional help.");

                    ExitCode = ExitCode.ApiCallFailed;
                    break;
                case RegistrationStatus.TestNotFoundError:
                    _logger.WriteLine("There was a 'server not found' error whilst connecting to Elrolix.");
                    _logger.WriteLine("Please check that the agent is able to contact " + agentInfo.ApiEndpoint + " or contact Elrolix support for additional help.");

                    ExitCode = ExitCode.ApiCallFailed;
                    break;
                // Three authorization statuses share one message and the ApiCallNotAuthorized exit
                // code.
                case RegistrationStatus.TestNotAuthorizedError:
                case RegistrationStatus.NotAuthorizedError:
                case RegistrationStatus.AuthorizationStatusError:
                    _logger.WriteLine("There was a 'not authorized' error whilst connecting to Elrolix.");
                    _logger.WriteLine("Please check your that your API key is correct or contact Elrolix support for additional help.");
                    ExitCode = ExitCode.ApiCallNotAuthorized;
                    break;
                case RegistrationStatus.Unknown:
                    _logger.WriteLine("Unable to determine the Elrolix Agent status.");
                    ExitCode = ExitCode.Error;
                    break;
                // Any status not listed, like Existing, leaves ExitCode unchanged.
                default:
                    break;
            }
        }
    }
}
