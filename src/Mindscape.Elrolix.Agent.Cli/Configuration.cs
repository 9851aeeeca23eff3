/*
 * Supplies agent settings: a UDP port read from the app settings with a fixed fallback, and three
 * directories under the machine-wide application data folder.
 */
using System;
using System.IO;
using Mindscape.Elrolix.Agent.Common;

namespace Mindscape.Elrolix.Agent.Cli
{
    public class Configuration : IAgentPathConfiguration
    {
        public int AgentManagementUdpListeningPort
        {
            get
            {
                // A missing, empty or non-numeric value fails the parse and yields 2790; the
                // setting is reread on every get.
                if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["AgentManagementUdpListeningPort"], out int port)) return 2790;

                return port;
            }
        }

        public string LogDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "AgentLogs");

        public string SettingsDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "AgentSettings");

        public string BlacklistDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "Blacklist");
    }
}
