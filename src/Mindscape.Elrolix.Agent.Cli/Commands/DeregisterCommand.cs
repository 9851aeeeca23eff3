/*
 * Asks the agent, through the agent connector, to deregister, then turns the returned registration
 * status into console guidance and a process exit code. Success means the agent now reports
 * NotRegistered. Failures are split three ways: the local agent service could not be reached, the
 * remote API could not be reached over the network, or the API refused the request.
 */
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Cli.Commands
{
    public class DeregisterCommand : CommandBase
    {
        public const string CommandName = "deregister";
        public const string Description = "Deregister the Elrolix APM Agent.";
        private readonly AgentConnector _agentConnector;
        private readonly IOutputLogger _logger;

        public DeregisterCommand(AgentConnector agentConnector, IOutputLogger logger)
        {
            _agentConnector = agentConnector;
            _logger = logger;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -deregister"
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            // The result carries both the status and the API endpoint that was used, and the
            // messages below quote that endpoint.
            var registrationResult = _agentConnector.DeRegisterAgent();

            // Logged before the status is examined, so this line appears for every outcome,
            // failures included.
            _logger.WriteLine("Deregistered the Agent with " + registrationResult.ApiEndpoint + ".");

            // Statuses with no case here leave ExitCode as it was. NameResolutionFailure,
            // ConnectFailure and SendFailure fall through to one shared message and exit code.
            switch (registrationResult.Status)
            {
                case RegistrationStatus.Unknown:
                    _logger.WriteLine("Unable to determine the Elrolix Agent status.");
                    ExitCode = ExitCode.General;
                    break;
                case RegistrationStatus.NotConnected:
                    _logger.WriteLine("There was an error connecting to the Elrolix Agent.");
                    _logger.WriteLine("Please check the Elrolix Agent Windows service is running or contact Elrolix support for additional help.");
                    // This code differs from the API connection failures below, so callers can
                    // tell a local agent problem from a network problem.
                    ExitCode = ExitCode.DeregistrationFailedDueToAgentIpcError;
                    break;
                // NotRegistered after a deregistration request is the expected end state, hence
                // success.
                case RegistrationStatus.NotRegistered:
                    _logger.WriteLine("Successfully de-registered the Elrolix Agent.");
                    ExitCode = ExitCode.Success;
                    break;
                case RegistrationStatus.NameResolutionFailure:
                case RegistrationStatus.ConnectFailure:
                case RegistrationStatus.SendFailure:
                    _logger.WriteLine("There was an error connecting to Elrolix.");
                    _logger.WriteLine("Please check that the agent is able to contact " + registrationResult.ApiEndpoint + " or contact Elrolix support for additional help.");
                    ExitCode = ExitCode.APIOperationFailedDueToConnectionIssue;
                    break;
                case RegistrationStatus.ProtocolError:
                    _logger.WriteLine("There was a 'server not found' error whilst connecting to Elrolix.");
                    _logger.WriteLine("Please check that the agent is able to contact " + registrationResult.ApiEndpoint + " or contact Elrolix support for additional help.");
                    ExitCode = ExitCode.APIOperationFailedDueToConnectionIssue;
                    break;
                // The API key is the suspected cause, so this case gets the authentication exit
                // code rather than the connection one.
                case RegistrationStatus.NotAuthorized:
                    _logger.WriteLine("There was a 'not authorized' error whilst connecting to Elrolix.");
                    _logger.WriteLine("Please check your that your API key is correct or contact Elrolix support for additional help.");
                    ExitCode = ExitCode.APIOperationFailedDueToAuthenticationError;
                    break;
            }
        }
    }
}
