/*
 * Starts a diagnostic session and blocks until Complete is called from another thread, such as a
 * Ctrl+C handler. Complete then ends the session, reports the collected logs, calls OnSessionEnded
 * and releases Execute. Subclasses hook into OnSessionEnded.
 */
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class LogCommand : CommandBase
    {
        public const string CommandName = "start-diagnostic";
        private readonly LoggingSessionManager _logSessionManager;
        private readonly IOutputLogger _logger;
        /// <summary>
        /// Signalled by Complete; Execute waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim();
        private LoggingSession _session;

        public LogCommand(LoggingSessionManager logSessionManager, CommandLineParserBase cmd, IOutputLogger logger)
        {
            _logSessionManager = logSessionManager;
            _logger = logger;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            _session = _logSessionManager.StartSession();
            _logger.WriteLine($"Started diagnostic session {_session.Id}. Press Ctrl+C to end it.");
            // Blocks the calling thread until Complete sets the event.
            _completed.Wait();
        }

        public override void Complete()
        {
            // Complete may run without a started session, e.g. before Execute; then it only
            // releases the wait.
            if (_session != null)
            {
                _logSessionManager.EndSession(_session);
                _logger.WriteLine($"Ended diagnostic session {_session.Id} with {_session.Logs.Count} log files: {string.Join(", ", _session.Logs)}.");
                OnSessionEnded(_session);
            }
            // Set last, so Execute returns only after the session is saved and OnSessionEnded has
            // run.
            _completed.Set();
        }

        protected virtual void OnSessionEnded(LoggingSession session)
        {
        }
    }
}
