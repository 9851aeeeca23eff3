/*
 * Turns off profiling for one process: the -disable value names the process and -type gives its
 * kind. Execute validates the type, looks up the process's current configuration and asks the
 * server configurator to disable it. Only when that succeeds does it save the agent settings and
 * call the inherited TryRestartProcess, whose base class was given the -norecycle flag.
 */
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Cli.Commands
{
    public class DisableCommand : RestartableCommandBase
    {
        public const string CommandName = "disable";
        public const string Description = "Disable profiling of a process by specifying the process identifier.";
        private readonly ServerConfigurator _serverConfigurator;
        private readonly AgentSettingsStore _agentSettingsStore;
        private readonly IOutputLogger _logger;

        private readonly string _processTypeInput;
        private readonly string _processIdentifierInput;

        public DisableCommand(ServerConfigurator serverConfigurator, AgentSettingsStore agentSettingsStore, IOutputLogger logger, CommandLineParserBase cmd)
        : base(serverConfigurator, logger, cmd[CommandName].Value, cmd.Has("norecycle"))
        {
            _serverConfigurator = serverConfigurator;
            _agentSettingsStore = agentSettingsStore;
            _logger = logger;

            _processTypeInput = cmd["type"].Value;
            _processIdentifierInput = cmd[CommandName].Value;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -disable <shop.example.apppool> -type IIS [-norecycle]",
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            // An unrecognised -type value comes back as null and stops with InvalidParameters
            // before any configuration is touched.
            var processType = ConvertToProcessType(_processTypeInput);
            if (!processType.HasValue)
            {
                _logger.WriteLine("Invalid value of " + _processTypeInput + " provided for type parameter.");
                ExitCode = ExitCode.InvalidParameters;
                return;
            }

            // A null configuration means no process of that type matched the identifier.
            var config = _serverConfigurator.GetConfiguration(processType.Value, _processIdentifierInput, showBaseline: false);
            if (config == null)
            {
                _logger.WriteLine($"Could not find an {processType} process with identifier {_processIdentifierInput}.");
                ExitCode = ExitCode.FailedToLocateProcessToProfile;
                return;
            }

            var didDisable = _serverConfigurator.Disable(processType.Value, config);
            if (didDisable)
            {
                // Settings are saved before the restart attempt, and the success message and code
                // that follow do not depend on how that attempt turns out.
                _agentSettingsStore.SaveChanges();

                TryRestartProcess(processType.Value, config);

                _logger.WriteLine($"Profiling successfully disabled for {processType} process {_processIdentifierInput}.");
                ExitCode = ExitCode.Success;
            }
            else
            {
                // When Disable returns false, nothing is saved and no restart is attempted.
                _logger.WriteLine($"Profiling failed to disable for {processType} process {_processIdentifierInput}.");
                ExitCode = ExitCode.General;
            }
        }
    }
}
