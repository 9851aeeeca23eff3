/*
 * Port and folder settings that ConfigurationFactory combines with the API endpoint into an
 * IAgentConfiguration.
 */
namespace Mindscape.Elrolix.Agent.Common
{
    public interface IAgentPathConfiguration
    {
        int AgentManagementUdpListeningPort { get; }

        string LogDirectoryPath { get; }

        string SettingsDirectoryPath { get; }

        string BlacklistDirectoryPath { get; }
    }
}
