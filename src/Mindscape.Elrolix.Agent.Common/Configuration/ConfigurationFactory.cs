/*
 * Builds the agent configuration by pairing path settings with the API endpoint from the
 * "ElrolixApiEndpoint" app setting, which is null when that key is absent.
 */
using System.Collections.Specialized;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public static class ConfigurationFactory
    {
        public static IAgentConfiguration GetAgentConfiguration(NameValueCollection appSettings, IAgentPathConfiguration pathConfiguration)
        {
            return new AgentConfiguration(pathConfiguration, appSettings["ElrolixApiEndpoint"]);
        }

        /// <summary>
        /// Every path property reads the paths object on each access; only the endpoint is fixed at
        /// construction.
        /// </summary>
        private class AgentConfiguration(IAgentPathConfiguration paths, string apiEndpoint) : IAgentConfiguration
        {
            public int AgentManagementListeningPort => paths.AgentManagementUdpListeningPort;

            public string LogDirectoryPath => paths.LogDirectoryPath;

            public string SettingsDirectoryPath => paths.SettingsDirectoryPath;

            public string BlacklistDirectoryPath => paths.BlacklistDirectoryPath;

            public string ApiEndpoint => apiEndpoint;
        }
    }
}
