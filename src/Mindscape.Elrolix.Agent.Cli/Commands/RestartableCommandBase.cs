/*
 * Base for commands that may restart a profiled process after changing its configuration. Derived
 * commands pass in the process identifier and the -norecycle flag, then call TryRestartProcess.
 * The identifier is used only in log messages, and every outcome is reported by logging, never by
 * return value or exit code.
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
    public abstract class RestartableCommandBase : CommandBase
    {
        private readonly IServerConfigurator _serverConfigurator;
        private readonly IOutputLogger _logger;
        private readonly string _processIdentifierInput;
        /// <summary>
        /// True when the user asked for no restart; TryRestartProcess then returns without logging
        /// anything.
        /// </summary>
        private readonly bool _noRecycle;

        protected RestartableCommandBase(IServerConfigurator serverConfigurator, IOutputLogger logger, string processIdentifierInput, bool noRecycle)
        {
            _serverConfigurator = serverConfigurator;
            _logger = logger;
            _processIdentifierInput = processIdentifierInput;
            _noRecycle = noRecycle;
        }

        protected void TryRestartProcess(ProcessType processType, IProfilerConfiguration processConfiguration)
        {
            if (_noRecycle)
                return;

            // restart process
            if (!_serverConfigurator.SupportsRestart(processType))
            {
                // Process types that cannot be restarted get a message asking for a manual
                // restart, and the method returns without trying.
                _logger.WriteLine($"Unable to restart {processType} process {_processIdentifierInput}. Please restart manually to apply changes.");
                return;
            }

            _logger.WriteLine($"Restarting {processType} process {_processIdentifierInput}.");
            // Restart gets the caller's configuration; its bool result only decides which of the
            // two messages is logged.
            bool recycleApplied = _serverConfigurator.Restart(processType, processConfiguration);
            if (recycleApplied)
                _logger.WriteLine($"Successfully restarted the {processType} process {_processIdentifierInput}.");
            else
                _logger.WriteLine($"Unable to restart the {processType} process {_processIdentifierInput}.");
        }
    }
}
