/*
 * Exposes only the default API key, for both reading and writing.
 */
namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public interface IAgentSettingsStore
    {
        string DefaultApiKey { get; set; }
    }
}
