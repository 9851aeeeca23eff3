/*
 * Uploads a stored diagnostic session, named by id with -upload-diagnostic, to the API, optionally
 * with an explicit API key. The Upload helper is shared with AutoLogCommand, which calls it after
 * ending a session. It turns the manager's success flag into an exit code and prints the outcome.
 */
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class UploadSessionCommand : CommandBase
    {
        public const string CommandName = "upload-diagnostic";
        private readonly LoggingSessionManager _logSessionManager;
        private readonly IOutputLogger _logger;
        private readonly string _sessionId;
        private readonly string _apiKey;

        public UploadSessionCommand(LoggingSessionManager logSessionManager, CommandLineParserBase cmd, IOutputLogger logger)
        {
            _logSessionManager = logSessionManager;
            _logger = logger;
            _sessionId = cmd[CommandName].Value;
            _apiKey = cmd["apikey"].Value;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName + " <SESSION-ID> [-apikey <APP-API-KEY>]" };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            // Null when the session folder has no session.json, which also covers unknown ids.
            var session = _logSessionManager.GetSession(_sessionId);
            if (session == null)
            {
                _logger.WriteLine($"There is no diagnostic session with id {_sessionId}.");
                ExitCode = ExitCode.InvalidParameters;
                return;
            }

            ExitCode = Upload(_logSessionManager, session, _apiKey, _logger);
        }

        /// <summary>
        /// A null apiKey makes UploadSession use the stored default key. Any result other than HTTP
        /// 200, including no response at all, counts as failure and gives ApiCallFailed.
        /// </summary>
        internal static ExitCode Upload(LoggingSessionManager logSessionManager, LoggingSession session, string apiKey, IOutputLogger logger)
        {
            if (!logSessionManager.UploadSession(session, apiKey))
            {
                logger.WriteLine($"Failed to upload diagnostic session {session.Id} to Elrolix.");
                return ExitCode.ApiCallFailed;
            }

            logger.WriteLine($"Uploaded diagnostic session {session.Id} to Elrolix.");
            return ExitCode.Success;
        }
    }
}
