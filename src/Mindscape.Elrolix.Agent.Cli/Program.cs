/*
 * Entry point of the command-line tool. It enables TLS versions for outbound web requests,
 * declares every accepted parameter and parses the arguments. It then builds one set of shared
 * services (agent configuration, settings store, agent connector, server configurator and logging
 * session manager) that all commands receive. The first command whose HandlesCommand accepts the
 * arguments is run and its ExitCode becomes the process exit code; otherwise help is printed and
 * the process exits with 1. Exceptions are sent through the error client tagged with the agent ID,
 * and Ctrl+C is routed to the running command's Complete instead of ending the process.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using Mindscape.Elrolix.Agent.Cli.Commands;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Tools.Common;
using Mindscape.Elrolix4Net;

namespace Mindscape.Elrolix.Agent.Cli
{
    internal class Program
    {
        /// <summary>
        /// Shared with ConsoleCtrlCheck so that Ctrl+C can finish the running command; it stays
        /// null until a command has been chosen.
        /// </summary>
        private static ICommand _commandToRun;
        /// <summary>
        /// Created in the static initializer and used by both error-reporting paths.
        /// </summary>
        private static ElrolixClient _elrolixClient = new ElrolixClient("YOUR_ELROLIX_API_KEY");
        /// <summary>
        /// Attached as a tag to every error report; it is null until Main reads it from the
        /// settings store.
        /// </summary>
        private static string _agentId;

        public static void Main(string[] args)
        {
            // Set before any network use so that HTTPS requests made through ServicePointManager
            // can negotiate TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Parse commands
            var cmd = CommandLineParser.Configure(new List<CommandLineParameter>()
            {
                new CommandLineParameter("register", "Register the Elrolix APM Agent with a default API key.", true),
                new CommandLineParameter(DeregisterCommand.CommandName, DeregisterCommand.Description, true),
                new CommandLineParameter("enable", "Enable profiling of a process by specifying the process identifier.", true),
                new CommandLineParameter(DisableCommand.CommandName, DisableCommand.Description, true),
                new CommandLineParameter(BootstrapProfilerCommand.CommandName, BootstrapProfilerCommand.Description, true),
                new CommandLineParameter(AgentStatusCommand.CommandName, AgentStatusCommand.Description, true),
                new CommandLineParameter("start-diagnostic", "Start a logging and diagnostic session.", true),
                new CommandLineParameter("auto-diagnostic", "Start a logging and diagnostic session and upload the results to Elrolix when complete.", true),
                new CommandLineParameter("list-diagnostics", "List all diagnostic sessions.", true),
                new CommandLineParameter("upload-diagnostic", "Upload a diagnostic session to Elrolix.", true),
                new CommandLineParameter("delete-diagnostic", "Delete a diagnostic session.", true),
                new CommandLineParameter("agenttail", "Run a log tail from the Profiler agent stream", true),
                new CommandLineParameter("profilertail", "Run a log tail from the Profiler log stream", true),
                new CommandLineParameter("test", "Run some test code, used for diagnostics tracing", false),

                new CommandLineParameter("type", "The type of process to enable or disable. Valid options are IIS.", false),
                new CommandLineParameter("apikey", "The API key to use when enabling profiling for a process. If not specified the default API key will be used.", false),
                new CommandLineParameter("norecycle", "Flag to indicate if process should not be recycled when enabled or disabled.", false),
                new CommandLineParameter("debug", "Flag to indicate if debug logging should be output to console.", false),
                new CommandLineParameter("local", "Flag to indicate the command should be run locally.", false),
                new CommandLineParameter("startup", "Parameter to indicate the time in seconds that the profiler should wait before capturing data.", false),
                new CommandLineParameter("debugmode", "Parameter to indicate if the profiler should be configured in debug mode.", false),
                new CommandLineParameter("lowoverheadmode", "Parameter to indicate if the profiler should be configured in low overhead mode.", false),
                new CommandLineParameter("arguments", "Arguments to pass to the process being profiled.", false),
                new CommandLineParameter("coreclr", "Flag to indicate that the process being profiled is a netcore process.", false),
                new CommandLineParameter("debugdump", "Dump internal state to specified folder", false),
                new CommandLineParameter("debugstats", "Dump agent statistics", false),
            }).Parse(args);

            var debug = cmd.Has("debug");

            // The -debug flag controls whether the console logger prints debug output.
            var logger = new ConsoleLogger(debug);
            // Cancel is set to the handler's result, which is always true, so the process stays
            // alive after Ctrl+C and the command can complete and set its exit code.
            Console.CancelKeyPress += (sender, e) => e.Cancel = ConsoleCtrlCheck(CtrlTypes.CTRL_C_EVENT);

            try
            {
                // Init
                var agentConfiguration = ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings, new Configuration());
                var settingsFileStore = new SettingsFileStore(agentConfiguration.SettingsDirectoryPath);
                // A single store instance, backed by agent-configuration.json in the settings
                // directory, is shared by every command, so changes one command saves go through
                // the same object the others read.
                var agentSettingsStore = new AgentSettingsStore(settingsFileStore, logger, false, "agent-configuration.json");

                var agentConnector = new AgentConnector(agentConfiguration.AgentManagementListeningPort, logger);
                // Queried once here and handed to the server configurator.
                var agentVersion = AgentStatus.GetAgentVersionOrFallback(agentConnector);
                var serverConfigurator = new ServerConfigurator(logger, agentSettingsStore, agentConfiguration, agentVersion, AzureConfigurationHelper.InAzure);
                var logSessionManager = new LoggingSessionManager(agentSettingsStore, agentConfiguration, AzureConfigurationHelper.InAzure);

                // Assigned only after initialization, so an exception thrown while building the
                // services above is reported with a null tag.
                _agentId = agentSettingsStore.AgentId.ToString();

                // Discover commands
                var commands = new List<ICommand>()
                {
                    new RegisterCommand(agentSettingsStore, agentConnector, logger, cmd),
                    new DeregisterCommand(agentConnector, logger),
                    new EnableCommand(serverConfigurator, agentSettingsStore, agentConnector, logger, cmd),
                    new DisableCommand(serverConfigurator, agentSettingsStore, logger, cmd),
                    new BootstrapProfilerCommand(agentConnector, agentConfiguration, agentSettingsStore, logger, cmd),
                    new AgentStatusCommand(agentConnector, agentSettingsStore, logger),
                    new LogCommand(logSessionManager, cmd, logger),
                    new AutoLogCommand(logSessionManager, cmd, logger),
                    new ListLogSessionsCommand(logSessionManager, logger),
                    new UploadSessionCommand(logSessionManager, cmd, logger),
                    new DeleteSessionCommand(logSessionManager, cmd, logger),
                    new TraceTestCommand(logger),
                    new AgentTailCommand(cmd, logger, agentConfiguration),
                    new ProfilerTailCommand(logger, agentConfiguration),
                    new DebugDumpCommand(agentConnector, logger, cmd),
                    new DebugStatsCommand(agentConnector, logger),
                };

                // Test parameters against commands
                _commandToRun = commands.FirstOrDefault(h => h.HandlesCommand(cmd));
                // Every command above is constructed before this check, so constructor work such
                // as reading arguments runs for any invocation. FirstOrDefault follows list order,
                // so when several command flags are passed the one listed first wins; for example,
                // -register wins over -status.
                if (!cmd.IsValid() || _commandToRun == null)
                {
                    ShowHelp(cmd, commands, logger);
                    // Environment.Exit ends the process here, so the Execute call below never runs
                    // with a null command.
                    Environment.Exit(1);
                }

                // Run handler
                _commandToRun.Execute();
                // ExitCode is an enum, and its numeric value becomes the process exit code.
                Environment.ExitCode = (int)_commandToRun.ExitCode;
            }
            catch (System.Security.SecurityException ex)
            {
                // Permission failures are reported like any other error but exit with 2 instead of
                // 1, so callers can tell them apart.
                SendErrorToElrolix(ex);

                logger.WriteLine("Failed to run the command. The current user does not have the required system permissions.");

                Environment.Exit(2);
            }
            catch (Exception ex)
            {
                // Report & then exit w/ error code
                SendErrorToElrolix(ex);

                logger.WriteLine("Error running command. Error data has been captured and sent to Elrolix.");
                // Only the message is printed, without the stack trace and without a trailing
                // newline.
                logger.Write(ex.Message);

                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Builds the tags and custom data for an error report. The agent ID is always included;
        /// inside Azure App Service the report also gets an AzureAppService tag and whichever of
        /// the listed WEBSITE_* and SITE_BITNESS variables are set.
        /// </summary>
        private static void SendErrorToElrolix(Exception ex)
        {
            var tags = new List<string>() { _agentId };
            var customData = new Dictionary<string, string>();
            if (AzureConfigurationHelper.InAzure)
            {
                tags.Add("AzureAppService");
                AddCustomDataFromEnvironment(customData, "WEBSITE_SITE_NAME");
                AddCustomDataFromEnvironment(customData, "WEBSITE_OWNER_NAME");
                AddCustomDataFromEnvironment(customData, "WEBSITE_SKU");
                AddCustomDataFromEnvironment(customData, "WEBSITE_INSTANCE_ID");
                AddCustomDataFromEnvironment(customData, "WEBSITE_HOSTNAME");
                AddCustomDataFromEnvironment(customData, "WEBSITE_COMPUTE_MODE");
                AddCustomDataFromEnvironment(customData, "SITE_BITNESS");
            }
            _elrolixClient.Send(ex, tags, customData);
        }

        /// <summary>
        /// Unset or empty variables are skipped rather than sent as empty values; each caller
        /// passes a distinct name, so Add never meets a duplicate key.
        /// </summary>
        private static void AddCustomDataFromEnvironment(IDictionary<string, string> customData, string environmentVariable)
        {
            var environmentValue = Environment.GetEnvironmentVariable(environmentVariable);
            if (!string.IsNullOrEmpty(environmentValue))
            {
                customData.Add(environmentVariable, environmentValue);
            }
        }

        /// <summary>
        /// Prints the parser's parameter help, then every command's example lines in command-list
        /// order.
        /// </summary>
        private static void ShowHelp(CommandLineParserBase cmd, IEnumerable<ICommand> commands, IOutputLogger logger)
        {
            // Display help
            cmd.DisplayHelp();

            logger.WriteLine("Example usages:");
            logger.WriteLine(string.Empty);
            foreach (var command in commands)
            {
                foreach (var example in command.ExampleUsages)
                {
                    logger.WriteLine(example);
                }
            }
        }

        /// <summary>
        /// Called on Ctrl+C: asks the running command to complete and copies its ExitCode into
        /// Environment.ExitCode. Any exception is sent with the agent ID tag only, without the
        /// Azure data, and printed in full. It returns true in every case.
        /// </summary>
        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            try
            {
                _commandToRun.Complete();
                Environment.ExitCode = (int)_commandToRun.ExitCode;
            }
            catch (Exception ex)
            {
                _elrolixClient.Send(ex, new List<string>() { _agentId });

                Console.WriteLine("Error completing command. Error data has been captured and sent to Elrolix.");
                Console.Write(ex);
            }
            return true;
        }

        /// <summary>
        /// Numbered like the Windows console control event codes; Main passes CTRL_C_EVENT.
        /// </summary>
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6,
        }

        public delegate bool HandlerRoutine(CtrlTypes ctrlType);
    }
}
