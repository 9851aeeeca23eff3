/*
 * Builds the path of a blacklist file for one API key, named after the key plus ".txt", in the
 * configured blacklist directory.
 */
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public static class BlacklistUtils
    {
        public static string GetBlacklistFilePath(IAgentConfiguration agentConfiguration, string apiKey)
        {
            return Path.Combine(agentConfiguration.BlacklistDirectoryPath, apiKey + ".txt");
        }
    }
}
