/*
 * Prints one line per stored diagnostic session, oldest first, with its id, its start, its end or
 * running state, and the log files it collected. When there are none, it suggests how to start
 * one.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class ListLogSessionsCommand : CommandBase
    {
        public const string CommandName = "list-diagnostics";
        private readonly LoggingSessionManager _logSessionManager;
        private readonly IOutputLogger _logger;

        public ListLogSessionsCommand(LoggingSessionManager logSessionManager, IOutputLogger logger)
        {
            _logSessionManager = logSessionManager;
            _logger = logger;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            // Materialised once, so the empty check and the loop see the same sessions.
            var sessions = _logSessionManager.GetSessions().ToList();
            if (sessions.Count == 0)
            {
                _logger.WriteLine("There are no diagnostic sessions yet. Start one with rgc.exe -" + LogCommand.CommandName + ".");
                return;
            }

            foreach (var session in sessions)
            {
                // End is set only by EndSession, so any session that never reached it is listed as
                // running.
                var end = session.End.HasValue ? $"ended {session.End:yyyy-MM-dd HH:mm:ss}" : "running";
                _logger.WriteLine($"{session.Id}  started {session.Start:yyyy-MM-dd HH:mm:ss}  {end}  logs: {string.Join(", ", session.Logs)}");
            }
        }
    }
}
