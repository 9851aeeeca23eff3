/*
 * Starts one agent process for every test in the xUnit "agent" collection and lets tests build
 * rgc's objects against it. The constructor hands the agent folders under a fresh temporary root
 * and blocks on its first output line, which the agent writes only after its UDP socket and HTTP
 * listener are open. Rgc wires the parsed command line, configuration, settings store, agent
 * connector, server configurator and diagnostic session manager together and collects everything
 * they write. Tests then assert on exit codes and captured text. Dispose kills the agent and
 * deletes the root.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Tools.Common;
using Xunit;

namespace Mindscape.Elrolix.Agent.Tests
{
    [CollectionDefinition("agent")]
    public sealed class AgentFixture : IAgentPathConfiguration, IDisposable, ICollectionFixture<AgentFixture>
    {
        /// <summary>
        /// The only key the agent is told to accept through --keys; any other key is refused at
        /// registration.
        /// </summary>
        public const string ApiKey = "TESTKEY";
        /// <summary>
        /// A new folder per fixture with an "rgc-tests" prefix. Every path property below lies
        /// inside it, so Dispose removes all test files at once.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("rgc-tests").FullName;
        private readonly Process _agent;

        public AgentFixture()
        {
            _agent = Dotnet("Mindscape.Elrolix.Stubs.dll", $"--settings {SettingsDirectoryPath} --logs {LogDirectoryPath} --received {ReceivedDirectoryPath} --keys {ApiKey}");
            // Without this wait, the first test could send a UDP request before the agent has
            // bound its socket.
            _agent.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Comes from a new Cli.Configuration on each read, not from the temporary root.
        /// </summary>
        public int AgentManagementUdpListeningPort => new Cli.Configuration().AgentManagementUdpListeningPort;

        public string LogDirectoryPath => Path.Combine(_root, "logs");

        public string SettingsDirectoryPath => Path.Combine(_root, "settings");

        /// <summary>
        /// Not passed to the agent; the profile test expects the profiler override file under this
        /// folder.
        /// </summary>
        public string BlacklistDirectoryPath => Path.Combine(_root, "blacklist");

        public string ReceivedDirectoryPath => Path.Combine(_root, "received");

        /// <summary>
        /// Each call builds a fresh Rgc whose store reads the settings file as it is now, which
        /// tests use to check what an earlier command saved.
        /// </summary>
        public Rgc Start(params string[] args) => new Rgc(this, args);

        public (ExitCode ExitCode, string Output) Run(Func<Rgc, ICommand> command, params string[] args)
        {
            var rgc = Start(args);
            // The command is built from the same Rgc whose output is returned, so the output holds
            // only what that one command wrote.
            return (rgc.Run(command(rgc)), rgc.Output);
        }

        /// <summary>
        /// Runs a dll from the test's own output folder. Only standard output is redirected, so
        /// that is what callers can read.
        /// </summary>
        public static Process Dotnet(string dll, string args) => Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {args}") { RedirectStandardOutput = true });

        public static (int ExitCode, string Output) RunRgc(string args)
        {
            using (var rgc = Dotnet("rgc.dll", args))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe, which would make the wait hang.
                var output = rgc.StandardOutput.ReadToEnd();
                rgc.WaitForExit();
                return (rgc.ExitCode, output);
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times at 100 ms, about 10 seconds. The final check lets a
            // condition that turned true on the last poll pass, and a timeout fails the assertion.
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The agent is killed first so it no longer writes its log file inside the root while
            // the root is deleted.
            _agent.Kill();
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// Serves as the output logger for every object it creates, so all their messages land in one
    /// buffer.
    /// </summary>
    public class Rgc : IOutputLogger
    {
        public readonly CommandLineParser Cmd;
        public readonly IAgentConfiguration Configuration;
        public readonly AgentSettingsStore Store;
        public readonly AgentConnector Connector;
        public readonly ServerConfigurator ServerConfigurator;
        public readonly LoggingSessionManager Sessions;
        private readonly StringBuilder _output = new StringBuilder();

        public Rgc(AgentFixture fixture, string[] args)
        {
            Cmd = Parse(args);
            Configuration = ConfigurationFactory.GetAgentConfiguration(ConfigurationManager.AppSettings, fixture);
            // The agent reads DefaultApiKey, Processes and DebugLogging from this same file in the
            // settings folder, so commands and agent share settings through it.
            Store = new AgentSettingsStore(new SettingsFileStore(Configuration.SettingsDirectoryPath), this, false, "agent-configuration.json");
            Connector = new AgentConnector(Configuration.AgentManagementListeningPort, this);
            // The connector must exist before this line because the agent version comes from
            // asking the agent. The Azure flag is false, so no process type is restricted.
            ServerConfigurator = new ServerConfigurator(this, Store, Configuration, AgentStatus.GetAgentVersionOrFallback(Connector), false);
            Sessions = new LoggingSessionManager(Store, Configuration, false);
        }

        public string Output
        {
            get
            {
                // Locked because a command may write from another task while a test reads the
                // output.
                lock (_output)
                    return _output.ToString();
            }
        }

        /// <summary>
        /// Declares every option name rgc knows. A name not in this list, or a value with no option
        /// before it, makes the result invalid.
        /// </summary>
        public static CommandLineParser Parse(params string[] args)
        {
            var names = "register deregister enable disable profile status start-diagnostic auto-diagnostic list-diagnostics upload-diagnostic delete-diagnostic agenttail profilertail test type apikey norecycle startup lowoverheadmode arguments coreclr debugdump debugstats debug";
            return CommandLineParser.Configure(names.Split(' ').Select(n => new CommandLineParameter(n, n, false)).ToList()).Parse(args);
        }

        public ExitCode Run(ICommand command)
        {
            // Fails the test if the command does not recognise the parsed arguments, instead of
            // executing it with the wrong input.
            Assert.True(command.HandlesCommand(Cmd));
            command.Execute();
            return command.ExitCode;
        }

        public void WriteLine(string message) => Write(message + "\n");

        public void Write(string message)
        {
            lock (_output)
                _output.Append(message);
        }

        /// <summary>
        /// Debug lines are dropped, so Output holds only normal messages.
        /// </summary>
        public void WriteDebugLine(string message)
        {
        }
    }
}
