/*
 * Implements the enable command. It checks the requested process type and finds that process's
 * profiler configuration. It then applies the API key, startup period and mode flags, saves the
 * configuration and asks the agent to reload its settings. Finally it enables profiling and,
 * through the base class, restarts the process if asked. Each failing step logs a message, sets
 * its own ExitCode and returns, so no later step runs after an earlier one fails.
 */
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Cli.Commands
{
    public class EnableCommand : RestartableCommandBase
    {
        private readonly ServerConfigurator _serverConfigurator;
        private readonly AgentSettingsStore _agentSettingsStore;
        private readonly AgentConnector _agentConnector;
        private readonly IOutputLogger _logger;
        /// <summary>
        /// Raw text of -type, converted and checked only in Execute, so an unknown type fails there
        /// rather than at construction.
        /// </summary>
        private readonly string _processTypeInput;
        /// <summary>
        /// Taken from the value of -enable itself; the same string is handed to the base class for
        /// its restart messages.
        /// </summary>
        private readonly string _processIdentifierInput;
        /// <summary>
        /// Null when -apikey is absent, which lets Execute fall back to the stored default key.
        /// </summary>
        private readonly string _apiKeyInput;
        /// <summary>
        /// Startup period in seconds, from -startup. It is read with int.Parse, so the value must
        /// be an integer string; without -startup it is 60.
        /// </summary>
        private readonly int _startupPeriod;
        private readonly bool _debugMode;
        /// <summary>
        /// Set by -lowoverheadmode, but ignored whenever debug mode is also set.
        /// </summary>
        private readonly bool _rejitMode;
        public const string CommandName = "enable";
        public const string Description = "Enable profiling of a process by specifying the process identifier.";

        public const string ProfilerDebugModeParameter = "debugmode";
        public const string ProfilerLowOverheadModeParameter = "lowoverheadmode";

        /// <summary>
        /// The base receives the process identifier and whether -norecycle was given, which decide
        /// whether TryRestartProcess restarts at all.
        /// </summary>
        public EnableCommand(ServerConfigurator serverConfigurator, AgentSettingsStore agentSettingsStore, AgentConnector agentConnector, IOutputLogger logger, CommandLineParserBase cmd) : base(serverConfigurator, logger, cmd[CommandName].Value, cmd.Has("norecycle"))
        {
            _serverConfigurator = serverConfigurator;
            _agentSettingsStore = agentSettingsStore;
            _agentConnector = agentConnector;
            _logger = logger;

            _processTypeInput = cmd["type"].Value;
            _processIdentifierInput = cmd[CommandName].Value;
            _apiKeyInput = cmd["apikey"].Value;
            _startupPeriod = cmd.Has("startup") ? int.Parse(cmd["startup"].Value) : 60; // default to 60

            _debugMode = cmd.Has(ProfilerDebugModeParameter);
            _rejitMode = cmd.Has(ProfilerLowOverheadModeParameter);
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            // validate process type value
            ProcessType? parsedProcessType = ConvertToProcessType(_processTypeInput);
            // A null result means the -type text matched no known process type; nothing has been
            // changed yet, so returning here leaves all settings untouched.
            if (parsedProcessType == null)
            {
                _logger.WriteLine("Invalid value of " + _processTypeInput + " provided for type parameter.");
                ExitCode = ExitCode.Unknown;
                return;
            }

            // validate process can be profiled
            if ((parsedProcessType == ProcessType.IIS && !_serverConfigurator.CanProfile(ProcessType.IIS))
                || (parsedProcessType == ProcessType.Service && !_serverConfigurator.CanProfile(ProcessType.Service)))
            {
                // Only IIS and Service are checked against CanProfile; any other parsed type skips
                // this check and goes straight to the configuration lookup.
                _logger.WriteLine($"Process type of {parsedProcessType} was specified but this process type cannot be profiled.");
                ExitCode = ExitCode.ProfilerApplyFailed;
                return;
            }

            // configure process
            var profilerConfig = _serverConfigurator.GetConfiguration(parsedProcessType.Value,
                _processIdentifierInput, false);

            // Null means no process of that type matches the identifier; the CouldNotFindProcess
            // exit code keeps this apart from a bad type.
            if (profilerConfig == null)
            {
                _logger.WriteLine($"Could not find an {parsedProcessType} process with identifier {_processIdentifierInput}.");
                ExitCode = ExitCode.CouldNotFindProcess;
                return;
            }

            // process settings

            // order of precedence apikey, default api key
            string apiKey = _apiKeyInput ?? _agentSettingsStore.DefaultApiKey;

            // The ?? fallback acts only on null, so an -apikey value that is present but empty is
            // kept rather than replaced by the default; if both are null, null is stored.
            _logger.WriteLine($"Configuring API key {apiKey} for {parsedProcessType} process {_processIdentifierInput}.");
            profilerConfig.ApiKey = apiKey;

            _logger.WriteLine($"Configuring startup period of {_startupPeriod} seconds for {parsedProcessType} process {_processIdentifierInput}.");
            profilerConfig.StartupPeriod = _startupPeriod;

            // Debug mode wins over low overhead mode. With both -debugmode and -lowoverheadmode
            // given, only debug mode is logged, DebugMode becomes true and LowOverheadMode is
            // forced to false.
            if (_debugMode)
                _logger.WriteLine($"Configuring profiler debug mode for {parsedProcessType} process {_processIdentifierInput}.");
            else if (_rejitMode)
                _logger.WriteLine($"Configuring profiler low overhead mode for {parsedProcessType} process {_processIdentifierInput}.");

            profilerConfig.DebugMode = _debugMode;
            if (!_debugMode)
                profilerConfig.LowOverheadMode = _rejitMode;
            else
                profilerConfig.LowOverheadMode = false;

            // save process configuration
            _agentSettingsStore.SetConfiguration(parsedProcessType.Value, profilerConfig);
            // The configuration is written before the agent reload. If the reload then fails, the
            // new settings remain saved but profiling is not enabled, and ExitCode is Error.
            _agentSettingsStore.SaveChanges();

            // refresh agent configuration
            var response = _agentConnector.ReloadApiSettings();
            if (!response.Success)
            {
                _logger.WriteLine(response.Message);
                ExitCode = ExitCode.Error;
                return;
            }

            // Process types without enable/disable support stop once the configuration is stored
            // and reloaded, and still report Success.
            if (_serverConfigurator.SupportsEnableDisable(parsedProcessType.Value))
            {
                // enable profiling
                bool enableApplied = _serverConfigurator.Enable(parsedProcessType.Value, profilerConfig);

                if (enableApplied)
                {
                    // The store is saved again after Enable succeeds, and only then is a restart
                    // attempted.
                    _agentSettingsStore.SaveChanges();

                    // A failed or skipped restart is only logged by the base class and does not
                    // change the Success exit code set below.
                    TryRestartProcess(parsedProcessType.Value, profilerConfig);

                    _logger.WriteLine($"Profiling successfully enabled for {parsedProcessType} process {_processIdentifierInput}.");
                    ExitCode = ExitCode.Success;
                    return;
                }

                // Enable returned false. The saved configuration and the reload stay in effect, no
                // restart is attempted, and the exit code is Error.
                _logger.WriteLine($"Profiling failed to enable for {parsedProcessType} process {_processIdentifierInput}.");
                ExitCode = ExitCode.Error;
            }
            else
            {
                _logger.WriteLine($"Profiling successfully configured for {parsedProcessType} process {_processIdentifierInput}.");
                ExitCode = ExitCode.Success;
            }
        }

        /// <summary>
        /// Options in brackets are optional; -startup is shown with its default of 60.
        /// </summary>
        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -enable <elrolix.com.apppool> -type IIS [-apikey <APP-API-KEY>] [-startup 60] [-debugmode] [-lowoverheadmode] [-norecycle]"
                };
            }
        }
    }
}
