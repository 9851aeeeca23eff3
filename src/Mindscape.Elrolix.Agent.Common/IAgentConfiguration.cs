/*
 * Settings the agent tools read: the management UDP port, the log, settings and blacklist folders,
 * and the API endpoint.
 */
namespace Mindscape.Elrolix.Agent.Common
{
    public interface IAgentConfiguration
    {
        int AgentManagementListeningPort { get; }

        string LogDirectoryPath { get; }

        string SettingsDirectoryPath { get; }

        string BlacklistDirectoryPath { get; }

        string ApiEndpoint { get; }
    }
}
