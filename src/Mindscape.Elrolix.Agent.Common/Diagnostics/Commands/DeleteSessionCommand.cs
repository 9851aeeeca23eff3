/*
 * Deletes a stored diagnostic session, given by the id passed with -delete-diagnostic, and reports
 * whether it existed.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class DeleteSessionCommand : CommandBase
    {
        public const string CommandName = "delete-diagnostic";
        private readonly LoggingSessionManager _logSessionManager;
        private readonly IOutputLogger _logger;
        private readonly string _sessionId;

        public DeleteSessionCommand(LoggingSessionManager logSessionManager, CommandLineParserBase cmd, IOutputLogger logger)
        {
            _logSessionManager = logSessionManager;
            _logger = logger;
            _sessionId = cmd[CommandName].Value;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName + " <SESSION-ID>" };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            // DeleteSession returns false for an id with no session.json; nothing is removed then,
            // and the exit code becomes InvalidParameters.
            if (!_logSessionManager.DeleteSession(_sessionId))
            {
                _logger.WriteLine($"There is no diagnostic session with id {_sessionId}.");
                ExitCode = ExitCode.InvalidParameters;
                return;
            }

            // ExitCode keeps its initial Success value on this path.
            _logger.WriteLine($"Deleted diagnostic session {_sessionId}.");
        }
    }
}
