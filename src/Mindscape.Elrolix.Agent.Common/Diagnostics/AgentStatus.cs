/*
 * Runs the health checks shown to the user. It asks the agent for its registration status; if the
 * agent answered, it probes the API endpoint the agent reported, once without a key and once with
 * the default API key. Each step's outcome becomes a message, and a silent agent stops the checks
 * after the first message.
 */
using System.Net;
using System.Net.Http;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics
{
    public class AgentStatus
    {
        public RegistrationStatus RegistrationStatus { get; private set; }

        public string AgentStatusMessage { get; private set; }

        public string ApiStatusMessage { get; private set; }

        public string ApiKeyStatusMessage { get; private set; }

        public static string GetAgentVersionOrFallback(AgentConnector agentConnector)
        {
            // Falls back to this assembly's version with three parts, e.g. 1.4.2, when the agent
            // does not answer.
            return agentConnector.GetAgentVersion() ?? typeof(AgentStatus).Assembly.GetName().Version.ToString(3);
        }

        public static AgentStatus RunStatusChecks(AgentConnector agentConnector, AgentSettingsStore agentSettingsStore, bool inAzure)
        {
            var registration = agentConnector.GetRegistrationStatus();
            var status = new AgentStatus { RegistrationStatus = registration.Status };
            var host = inAzure ? "site extension" : "service";
            // Only NotConnected stops here; Unknown, Error and the other statuses still go on to
            // the API checks.
            if (registration.Status == RegistrationStatus.NotConnected)
            {
                status.AgentStatusMessage = $"The Elrolix Agent {host} did not answer. Please check it is running.";
                status.ApiStatusMessage = status.ApiKeyStatusMessage = "Not run, the Elrolix Agent did not answer.";
                return status;
            }

            // Asks the agent again for its version, which is a separate UDP round trip.
            status.AgentStatusMessage = $"The Elrolix Agent {host} {agentConnector.GetAgentVersion()} is running.";
            var apiStatus = ElrolixApi.Send(HttpMethod.Get, registration.ApiEndpoint, string.Empty, null);
            // A null status, meaning no HTTP answer at all, is shown as "nothing".
            status.ApiStatusMessage = $"The Elrolix API at {registration.ApiEndpoint} answered {apiStatus?.ToString() ?? "nothing"}.";
            var apiKey = agentSettingsStore.DefaultApiKey;
            var keyStatus = ElrolixApi.Send(HttpMethod.Get, registration.ApiEndpoint, string.Empty, apiKey);
            // Without a default key, the result of the keyed request is not used.
            status.ApiKeyStatusMessage = string.IsNullOrEmpty(apiKey) ? "No default API key is set."
                : $"API key {apiKey} was {(keyStatus == HttpStatusCode.OK ? "accepted" : "not accepted")}.";
            return status;
        }
    }
}
