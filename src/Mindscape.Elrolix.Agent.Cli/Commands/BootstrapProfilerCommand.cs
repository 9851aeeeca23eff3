/*
 * Launches a given executable with profiler environment variables set and waits for it to finish.
 * The constructor pulls the executable path, optional arguments, CoreCLR flag, API key and startup
 * delay from the parsed command line. Execute then resolves the profiler DLL paths for the agent
 * version and the override file for the API key, writes each variable both into the child's
 * environment and to the console as a SET line, and starts the process. The -coreclr flag decides
 * whether the .NET Core (CORECLR_*) or .NET Framework (COR_*) variable names are used.
 */
using System.Diagnostics;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Cli.Commands
{
    public class BootstrapProfilerCommand : CommandBase
    {
        public const string CommandName = "profile";
        public const string CoreClrProfilingCommand = "coreclr";
        public const string Description = "Enable profiler environment variables for a process and run it.";
        public const string ArgumentsParameter = "arguments";
        private readonly AgentConnector _connector;
        private readonly IOutputLogger _logger;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly string _startProcess;
        private readonly string _arguments;
        private readonly bool _isCoreClrProfiling;
        private readonly string _apiKey;
        private readonly int _startupPeriod;

        /// <summary>
        /// Runs when Program builds its command list, whatever command was asked for. -apikey falls
        /// back to the store's default key and -startup to 0, and a -startup value that is not an
        /// integer makes int.Parse throw here.
        /// </summary>
        public BootstrapProfilerCommand(AgentConnector connector, IAgentConfiguration agentConfiguration, IAgentSettingsStore agentSettingsStore, IOutputLogger logger, CommandLineParserBase cmd)
        {
            _connector = connector;
            _agentConfiguration = agentConfiguration;
            _logger = logger;
            _startProcess = cmd[CommandName].Value;
            _arguments = cmd.Has(ArgumentsParameter) ? cmd[ArgumentsParameter].Value : null;
            _isCoreClrProfiling = cmd.Has(CoreClrProfilingCommand);
            _apiKey = cmd.Has("apikey") ? cmd["apikey"].Value : agentSettingsStore.DefaultApiKey;
            _startupPeriod = cmd.Has("startup") ? int.Parse(cmd["startup"].Value) : 0;
        }

        public override string[] ExampleUsages
        {
            get
            {
                return new[]
                {
                    "rgc.exe -profile \"C:\\Program Files\\dotnet\\dotnet.exe\" [-arguments MyNetCore2App.dll] [-coreclr] [-apikey <APP-API-KEY>] [-startup 60]",
                };
            }
        }

        public override bool HandlesCommand(CommandLineParser cmd)
        {
            return cmd.Has(CommandName);
        }

        public override void Execute()
        {
            var agentVersion = AgentStatus.GetAgentVersionOrFallback(_connector);
            var profilerLocator = new ProfilerLocator(agentVersion, false);
            // The override file path depends on the API key, so profiling with -apikey points the
            // child at that key's file rather than the default key's.
            var blacklistPath = BlacklistUtils.GetBlacklistFilePath(_agentConfiguration, _apiKey);

            var startInfo = new ProcessStartInfo();
            startInfo.FileName = _startProcess;
            startInfo.Arguments = _arguments;
            // Must stay false: the EnvironmentVariables set below are only handed to the child
            // when the shell is not used to start it.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = false;

            // Each variable is echoed in cmd SET syntax before it is applied, so the console
            // output can be pasted to rebuild the same environment by hand; for example -startup
            // 60 prints SET PROTON_STARTUP_PERIOD=60.
            _logger.WriteLine($"SET PROTON_STARTUP_PERIOD={_startupPeriod}");
            _logger.WriteLine("SET COMPLUS_ProfAPI_ProfilerCompatibilitySetting=EnableV2Profiler");
            _logger.WriteLine("SET PROTON_USER_OVERRIDES_FILE=" + blacklistPath);

            startInfo.EnvironmentVariables["PROTON_STARTUP_PERIOD"] = _startupPeriod.ToString();
            startInfo.EnvironmentVariables["COMPLUS_ProfAPI_ProfilerCompatibilitySetting"] = "EnableV2Profiler";
            startInfo.EnvironmentVariables["PROTON_USER_OVERRIDES_FILE"] = blacklistPath;

            // Both bitness paths are set so the runtime can load whichever DLL matches the target
            // process.
            var profilerPath32 = profilerLocator.DiscoverLatestProfilerX86DllPath(isDebug: false, ignoreSetting: false);
            var profilerPath64 = profilerLocator.DiscoverLatestProfilerX64DllPath(isDebug: false, ignoreSetting: false);

            // Both branches use the same GUID and the same paths; only the variable prefix
            // differs, CORECLR_ for .NET Core runtimes and COR_ for .NET Framework runtimes.
            if (_isCoreClrProfiling)
            {
                _logger.WriteLine(@"SET CORECLR_PROFILER={e2338988-38cc-48cd-a6b6-b441c31f34f1}");
                _logger.WriteLine("SET CORECLR_ENABLE_PROFILING=1");
                _logger.WriteLine("SET CORECLR_PROFILER_PATH_32=" + profilerPath32);
                _logger.WriteLine("SET CORECLR_PROFILER_PATH_64=" + profilerPath64);

                startInfo.EnvironmentVariables["CORECLR_PROFILER"] = @"{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
                startInfo.EnvironmentVariables["CORECLR_ENABLE_PROFILING"] = "1";
                startInfo.EnvironmentVariables["CORECLR_PROFILER_PATH_32"] = profilerPath32;
                startInfo.EnvironmentVariables["CORECLR_PROFILER_PATH_64"] = profilerPath64;
            }
            else
            {
                _logger.WriteLine(@"SET COR_PROFILER={e2338988-38cc-48cd-a6b6-b441c31f34f1}");
                _logger.WriteLine("SET COR_ENABLE_PROFILING=1");
                _logger.WriteLine("SET COR_PROFILER_PATH_32=" + profilerPath32);
                _logger.WriteLine("SET COR_PROFILER_PATH_64=" + profilerPath64);

                startInfo.EnvironmentVariables["COR_PROFILER"] = @"{e2338988-38cc-48cd-a6b6-b441c31f34f1}";
                startInfo.EnvironmentVariables["COR_ENABLE_PROFILING"] = "1";
                startInfo.EnvironmentVariables["COR_PROFILER_PATH_32"] = profilerPath32;
                startInfo.EnvironmentVariables["COR_PROFILER_PATH_64"] = profilerPath64;
            }

            _logger.WriteLine("Starting the process [" + _startProcess + " " + _arguments + "] ...");
            var process = Process.Start(startInfo);

            // Process.Start can return null when no new process was created; the command then only
            // logs and returns, and ExitCode stays unchanged.
            if (process == null)
            {
                _logger.WriteLine("Failed to start the process " + _startProcess + ".");
                return;
            }

            // Blocks until the child ends; the child's exit code is only logged and is not copied
            // into this command's ExitCode.
            process.WaitForExit();
            _logger.WriteLine($"Process {_startProcess} exited with code {process.ExitCode}.");
        }
    }
}
