/*
 * Runs rgc's commands end to end against the agent process and API that AgentFixture starts once
 * for the whole collection. Most tests go through AgentFixture.Run, which parses the arguments,
 * builds the command on a fresh Rgc and returns its exit code and captured output. A few tests
 * start rgc.dll as its own process to check help, Ctrl+C and crash reporting. Commands that run
 * until told to stop are driven by RunUntilComplete, which waits for them to start, makes the
 * agent and profiler logs grow, and then completes them. All tests share one agent, so
 * registration state and request counts carry over, and tests that rely on registration set it up
 * first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Cli.Commands;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Commands;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Mindscape.Elrolix.Agent.Tests
{
    [Collection("agent")]
    public class JobTests
    {
        private const string Key = AgentFixture.ApiKey;
        private readonly AgentFixture _fixture;

        public JobTests(AgentFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The key is optional: Register() sends "-register" with no value, which the register test
        /// uses to check the missing-key message.
        /// </summary>
        private (ExitCode ExitCode, string Output) Register(params string[] key) => _fixture.Run(r => new RegisterCommand(r.Store, r.Connector, r, r.Cmd), key.Prepend("-register").ToArray());

        private (ExitCode ExitCode, string Output) Deregister() => _fixture.Run(r => new DeregisterCommand(r.Connector, r), "-deregister");

        private string Status() => _fixture.Run(r => new AgentStatusCommand(r.Connector, r.Store, r), "-status").Output;

        private (ExitCode ExitCode, string Output) Enable(params string[] args) => _fixture.Run(r => new EnableCommand(r.ServerConfigurator, r.Store, r.Connector, r, r.Cmd), args);

        private (ExitCode ExitCode, string Output) Disable(params string[] args) => _fixture.Run(r => new DisableCommand(r.ServerConfigurator, r.Store, r, r.Cmd), args);

        private static async Task<ExitCode> RunUntilComplete(Rgc rgc, ICommand command, string line)
        {
            // The command runs on another task so this method can feed it log lines and then
            // complete it.
            var running = Task.Run(() => rgc.Run(command));
            // The first output shows the command has started, so the lines written next arrive
            // while it is already watching.
            AgentFixture.WaitFor(() => rgc.Output.Length > 0);
            // Sends a "stats" request, for which the agent logs a line in agent.log. With debug
            // logging off that line is "Handled stats."; with it on, the line is the request and
            // its answer.
            rgc.Connector.GetStatistics();
            // profiler-1.log lies in the log folder the fixture gave rgc, where the profiler tail
            // and diagnostic sessions pick up profiler logs.
            File.AppendAllText(Path.Combine(rgc.Configuration.LogDirectoryPath, "profiler-1.log"), "profiler line\n");
            AgentFixture.WaitFor(() => rgc.Output.Contains(line));
            // Complete lets the command finish, and awaiting the task then yields its exit code.
            command.Complete();
            return await running;
        }

        /// <summary>
        /// Matches on the end of the file name because the API prefixes each received file with a
        /// timestamp before the last URL segment.
        /// </summary>
        private bool Received(string name) => Directory.GetFiles(_fixture.ReceivedDirectoryPath, "*" + name).Any();

        [Fact]
        public void Parse_ReadsValuesAndFlagsAndRefusesUnknownParametersAndStrayValues()
        {
            // "-c env" is taken as the value of -arguments even though it starts with a dash. A
            // flag given without a value, such as -debug, has a null value, and only Has shows
            // that it was given.
            var cmd = Rgc.Parse("-register", "KEY", "-debug", "-arguments", "-c env");

            Assert.True(cmd.IsValid());
            Assert.Equal(("KEY", "-c env", null, null), (cmd["register"].Value, cmd["arguments"].Value, cmd["debug"].Value, cmd["status"].Value));
            Assert.Equal((true, false), (cmd.Has("debug"), cmd.Has("status")));
            Assert.False(Rgc.Parse("-nosuchthing", "-status").IsValid());
            Assert.False(Rgc.Parse("stray", "-status").IsValid());
        }

        [Theory]
        [InlineData("")]
        [InlineData("-h")]
        public void Program_WithoutACommand_ShowsHelpAndExitsOne(string args)
        {
            // With no command, or with -h, rgc prints its help and exits with 1.
            var (exitCode, output) = AgentFixture.RunRgc(args);

            Assert.Equal(1, exitCode);
            Assert.Contains("-upload-diagnostic    Upload a diagnostic session to Elrolix.", output);
            Assert.Contains("rgc.exe -debugdump <FOLDER>", output);
        }

        [Fact]
        public void Program_CtrlC_CompletesTheRunningCommand()
        {
            using (var rgc = AgentFixture.Dotnet("rgc.dll", "-agenttail"))
            {
                // Waiting for the first line makes sure rgc is running the tail before the
                // interrupt arrives.
                rgc.StandardOutput.ReadLine();
                // Sends SIGINT through the kill program, as Ctrl+C would; rgc must complete the
                // tail and exit 0 within 10 seconds.
                Process.Start("kill", "-INT " + rgc.Id).WaitForExit();

                Assert.True(rgc.WaitForExit(10000));
                Assert.Equal(0, rgc.ExitCode);
            }
        }

        [Fact]
        public void AgentSettingsStore_KeepsItsSettingsInItsFile()
        {
            var directory = Directory.CreateTempSubdirectory().FullName;
            // Uses its own folder and no agent. The second store reads the file the first one
            // saved, so an equal AgentId and key show both were written.
            var store = new AgentSettingsStore(new SettingsFileStore(directory), new ConsoleLogger(false), false, "agent-configuration.json");
            store.DefaultApiKey = "KEY";
            store.SetConfiguration(ProcessType.IIS, new ProcessProfilerConfiguration { Type = ProcessType.IIS, Identifier = "pool", StartupPeriod = 30 });
            store.SaveChanges();

            var reloaded = new AgentSettingsStore(new SettingsFileStore(directory), new ConsoleLogger(false), false, "agent-configuration.json");
            Assert.Equal((store.AgentId, "KEY"), (reloaded.AgentId, reloaded.DefaultApiKey));
            Assert.Equal(30, reloaded.GetConfiguration(ProcessType.IIS, "pool").StartupPeriod);
            Directory.Delete(directory, true);
        }

        [Fact]
        public void Register_SavesTheKeyAndTellsNewExistingAndRefusedKeys()
        {
            // Clears any registration left by other tests, so the first register with the key
            // counts as new.
            Deregister();

            // Without a key, the command reports the missing key and exits with Unknown.
            Assert.Equal((ExitCode.Unknown, "An API key must be provided.\n"), Register());
            Assert.Contains("Successfully registered the Elrolix Agent.", Register(Key).Output);
            // The agent answers "New|" for the first good key and "Existing|" for the same key
            // again. It appends its API address to any answer ending in "|", which is where the
            // address in this message comes from.
            Assert.Equal((ExitCode.Success, $"Registered the Agent using API key {Key} with http://localhost:2791/.\n"), Register(Key));
            // A key the agent does not accept gives ApiCallNotAuthorized.
            Assert.Equal(ExitCode.ApiCallNotAuthorized, Register("OTHER").ExitCode);
            // The agent reads the key from the settings file, so the command saves it before
            // asking. A refused key therefore stays saved, as a fresh store shows.
            Assert.Equal("OTHER", _fixture.Start().Store.DefaultApiKey);
        }

        [Fact]
        public void StatusThenDeregister_TellTheRegistration()
        {
            Register(Key);
            // 1.0.0 is the agent's assembly version cut to three parts, which it sends back for
            // "version".
            Assert.Matches($"Agent status: Existing\n.* 1.0.0 is running.\n.* answered OK.\n.*{Key} was accepted.", Status());

            Assert.Equal(ExitCode.Success, Deregister().ExitCode);
            // After deregister, the agent answers "status" with NotRegistered again.
            Assert.Contains("Agent status: NotRegistered", Status());
        }

        [Fact]
        public void Commands_TellAnAgentThatDoesNotAnswer()
        {
            // Nothing answers on port 1, so each command below meets an agent that does not reply
            // and reports it in its own way.
            var connector = new AgentConnector(1, new ConsoleLogger(false));

            Assert.Equal(ExitCode.DeregistrationFailedDueToAgentIpcError, _fixture.Run(r => new DeregisterCommand(connector, r), "-deregister").ExitCode);
            Assert.Contains("Agent status: NotConnected", _fixture.Run(r => new AgentStatusCommand(connector, r.Store, r), "-status").Output);
            Assert.Equal(ExitCode.AgentConnectionFailed, _fixture.Run(r => new DebugStatsCommand(connector, r), "-debugstats").ExitCode);
        }

        [Fact]
        public void DebugStatsAndDebugDump_TellTheRequestsTheAgentHandled()
        {
            // The agent counts a request before answering, so each -debugstats reply already
            // includes itself. For example, if this reply says "stats 5", the dump taken next also
            // says 5 and the following -debugstats says 6.
            int StatsCount() => int.Parse(Regex.Match(_fixture.Run(r => new DebugStatsCommand(r.Connector, r), "-debugstats").Output, @"stats (\d+)").Groups[1].Value);
            var count = StatsCount();
            // Inside the log folder, so the dump goes away with the fixture's root.
            var folder = Path.Combine(_fixture.LogDirectoryPath, "dump");

            Assert.Equal(ExitCode.Success, _fixture.Run(r => new DebugDumpCommand(r.Connector, r, r.Cmd), "-debugdump", folder).ExitCode);
            // The \b keeps "stats 5" from matching "stats 51".
            Assert.Matches($"stats {count}\\b", File.ReadAllText(Path.Combine(folder, "agent-state.txt")));
            Assert.Equal(count + 1, StatsCount());
        }

        [Fact]
        public void Program_ReportsACommandThatThrowsToTheApi()
        {
            // "abc" is not a number, so reading -startup throws a FormatException. rgc then exits
            // with 1 and posts a crash report, which the API keeps as a file ending in
            // "crashreports" whatever the key.
            Assert.Equal(1, AgentFixture.RunRgc("-enable X -type IIS -startup abc").ExitCode);
            Assert.Contains(Directory.GetFiles(_fixture.ReceivedDirectoryPath, "*crashreports"), f => File.ReadAllText(f).Contains("System.FormatException"));
        }

        [Theory]
        [InlineData("IIS", "DefaultAppPool")]
        [InlineData("Service", "ShopOrderProcessor")]
        public void EnableThenDisable_IsHeldInTheSettingsFileAndRestartsUnlessNoRecycle(string type, string identifier)
        {
            // There is no -norecycle here, so enabling also restarts the process, which the output
            // confirms.
            var enable = Enable("-enable", identifier, "-type", type, "-apikey", "K", "-startup", "30", "-lowoverheadmode");
            Assert.Equal(ExitCode.Success, enable.ExitCode);
            Assert.Contains($"Successfully restarted the {type} process {identifier}.", enable.Output);
            var processType = Enum.Parse<ProcessType>(type);
            // A fresh store reads the settings file, so these values must have been saved and not
            // only held in memory.
            var configuration = _fixture.Start().Store.GetConfiguration(processType, identifier);
            Assert.Equal((true, true, "K", 30), (configuration.Enabled, configuration.LowOverheadMode, configuration.ApiKey, configuration.StartupPeriod));
            // "reload" in agent.log shows that the enable command asked the agent to reload its
            // settings.
            Assert.Contains("reload", File.ReadAllText(Path.Combine(_fixture.LogDirectoryPath, "agent.log")));

            // -norecycle leaves out the restart, so the single line of output is the whole result.
            Assert.Equal((ExitCode.Success, $"Profiling successfully disabled for {type} process {identifier}.\n"), Disable("-disable", identifier, "-type", type, "-norecycle"));
            Assert.False(_fixture.Start().Store.GetConfiguration(processType, identifier).Enabled);
        }

        [Theory]
        [InlineData("IIS", "nosuchpool", ExitCode.CouldNotFindProcess, ExitCode.FailedToLocateProcessToProfile)]
        [InlineData("Service", "nosuchservice", ExitCode.CouldNotFindProcess, ExitCode.FailedToLocateProcessToProfile)]
        [InlineData("XYZ", "DefaultAppPool", ExitCode.Unknown, ExitCode.InvalidParameters)]
        public void EnableAndDisable_RefuseAnUnknownProcessOrType(string type, string identifier, ExitCode enableExitCode, ExitCode disableExitCode)
        {
            // An unknown process and an unknown type give different exit codes, and enable and
            // disable each report them with codes of their own.
            Assert.Equal(enableExitCode, Enable("-enable", identifier, "-type", type).ExitCode);
            Assert.Equal(disableExitCode, Disable("-disable", identifier, "-type", type).ExitCode);
        }

        [Fact]
        public void Profile_StartsTheProcessWithTheProfilerEnvironment()
        {
            var environmentFile = Path.Combine(_fixture.LogDirectoryPath, "environment.txt");
            // /bin/sh writes its environment to a file, so the test can check what rgc set for the
            // child.
            var run = _fixture.Run(r => new BootstrapProfilerCommand(r.Connector, r.Configuration, r.Store, r, r.Cmd), "-profile", "/bin/sh", "-coreclr", "-apikey", "K", "-arguments", $"-c \"env > {environmentFile}\"");

            Assert.Contains("Process /bin/sh exited with code 0.", run.Output);
            var environment = File.ReadAllText(environmentFile);
            // With -coreclr the child gets CORECLR_ENABLE_PROFILING=1, and the override file is
            // named after the API key inside the fixture's blacklist folder.
            Assert.Contains("CORECLR_ENABLE_PROFILING=1", environment);
            Assert.Contains("PROTON_USER_OVERRIDES_FILE=" + Path.Combine(_fixture.BlacklistDirectoryPath, "K.txt"), environment);
        }

        [Fact]
        public void ProfilerLocator_PrefersTheAgentsVersionElseTheLatest()
        {
            // Profiler versions are created under the test's own output folder, where the expected
            // paths show ProfilerLocator looks.
            var root = Path.Combine(AppContext.BaseDirectory, "Profiler");
            foreach (var version in new[] { "1.2.0", "1.10.0" })
            {
                Directory.CreateDirectory(Path.Combine(root, version, "x64"));
                File.WriteAllText(Path.Combine(root, version, "x64", "ElrolixProfiler.dll"), string.Empty);
            }

            // The agent's own version, 1.2.0, exists, so it is chosen even though 1.10.0 is newer.
            Assert.Equal(Path.Combine(root, "1.2.0", "x64", "ElrolixProfiler.dll"), new ProfilerLocator("1.2.0", false).DiscoverLatestProfilerX64DllPath(false, false));
            // Version 3.0.0 is missing, so the newest is chosen. 1.10.0 wins over 1.2.0, which
            // shows the versions are compared as numbers, since as text "1.10.0" sorts first.
            Assert.Equal(Path.Combine(root, "1.10.0", "x64", "ElrolixProfiler.dll"), new ProfilerLocator("3.0.0", false).DiscoverLatestProfilerX64DllPath(false, false));
            // Only x64 folders were made, so no x86 path is found and the result is null.
            Assert.Null(new ProfilerLocator("1.2.0", false).DiscoverLatestProfilerX86DllPath(false, false));
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task StartDiagnostic_RunsUntilCompleteAndKeepsTheLogsWrittenMeanwhile()
        {
            var rgc = _fixture.Start("-start-diagnostic");

            // "Started" is the line RunUntilComplete waits for before completing the session.
            Assert.Equal(ExitCode.Success, await RunUntilComplete(rgc, new LogCommand(rgc.Sessions, rgc.Cmd, rgc), "Started"));
            var session = rgc.Sessions.GetSessions().Last();
            // The last session is the one this test just completed, and it keeps both the agent
            // and profiler logs.
            Assert.Equal(new[] { "agent.log", "profiler-1.log" }, session.Logs.OrderBy(l => l));
            // The agent writes "request -> answer" lines only while DebugLogging is on, so this
            // line shows the session turned debug logging on while it ran.
            Assert.Contains("-> OK|Requests handled", File.ReadAllText(Path.Combine(_fixture.LogDirectoryPath, "DiagnosticSessions", session.Id, "agent.log")));
            // A fresh store shows the setting is off again once the session has completed.
            Assert.False(_fixture.Start().Store.DebugLogging);
            // The listing shows the session id, then two spaces, then its state.
            Assert.Contains(session.Id + "  started", _fixture.Run(r => new ListLogSessionsCommand(r.Sessions, r), "-list-diagnostics").Output);
        }

        [Fact]
        public async Task AutoDiagnostic_UploadsTheSessionWhenComplete()
        {
            var rgc = _fixture.Start("-auto-diagnostic");

            Assert.Equal(ExitCode.Success, await RunUntilComplete(rgc, new AutoLogCommand(rgc.Sessions, rgc.Cmd, rgc), "Started"));
            // The upload reaches the API as a file named after the session id with a .zip ending.
            Assert.True(Received(rgc.Sessions.GetSessions().Last().Id + ".zip"));
        }

        [Fact]
        public void UploadAndDelete_TakeAKnownSessionAndRefuseAnUnknownId()
        {
            var sessions = _fixture.Start().Sessions;
            // Starting and ending the session directly gives a finished session without running a
            // command.
            var session = sessions.StartSession();
            sessions.EndSession(session);

            // For each id, upload runs before delete, so the known session is uploaded while it
            // still exists. The unknown id is refused by both commands with InvalidParameters.
            foreach (var (id, exitCode) in new[] { (session.Id, ExitCode.Success), ("nosuchsession", ExitCode.InvalidParameters) })
            {
                Assert.Equal(exitCode, _fixture.Run(r => new UploadSessionCommand(r.Sessions, r.Cmd, r), "-upload-diagnostic", id).ExitCode);
                Assert.Equal(exitCode, _fixture.Run(r => new DeleteSessionCommand(r.Sessions, r.Cmd, r), "-delete-diagnostic", id).ExitCode);
            }
            Assert.True(Received(session.Id + ".zip"));
            // Delete removed the session, so looking it up gives null.
            Assert.Null(sessions.GetSession(session.Id));
        }

        [Theory]
        [InlineData("-agenttail", "Handled stats", "profiler line")]
        [InlineData("-profilertail", "profiler line", "Handled stats")]
        public async Task Tails_PrintTheLinesOfTheirLogsUntilComplete(string commandName, string line, string otherLine)
        {
            var rgc = _fixture.Start(commandName);
            // Exactly one of the two tail commands must recognise the parsed name; otherwise
            // Single fails the test.
            var tail = new TailCommandBase[] { new AgentTailCommand(rgc.Cmd, rgc, rgc.Configuration), new ProfilerTailCommand(rgc, rgc.Configuration) }.Single(t => t.HandlesCommand(rgc.Cmd));

            Assert.Equal(ExitCode.Success, await RunUntilComplete(rgc, tail, line));
            // Each tail prints only its own log: the agent tail shows the "Handled stats." line
            // but not the profiler line, and the profiler tail the reverse.
            Assert.DoesNotContain(otherLine, rgc.Output);
        }

        [Fact]
        public void TraceTest_RunsAndTellsWhatRan()
        {
            // 17984 is the number of primes below 200000, so the output is checked for a correct
            // count as well as for a time.
            Assert.Matches(@"Counted 17984 primes below 200000 in \d+ ms\.", _fixture.Run(r => new TraceTestCommand(r), "-test").Output);
        }
    }
}
