/*
 * Runs a diagnostic session as LogCommand does and, once the session has ended, uploads it and
 * turns the upload result into the exit code.
 */
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class AutoLogCommand : LogCommand
    {
        /// <summary>
        /// Hides the base name, so this command answers to -auto-diagnostic rather than
        /// -start-diagnostic.
        /// </summary>
        public new const string CommandName = "auto-diagnostic";
        /// <summary>
        /// Kept here because the base class holds its copies privately.
        /// </summary>
        private readonly LoggingSessionManager _logSessionManager;
        private readonly IOutputLogger _logger;
        private readonly string _apiKey;

        public AutoLogCommand(LoggingSessionManager logSessionManager, CommandLineParserBase cmd, IOutputLogger logger) : base(logSessionManager, cmd, logger)
        {
            _logSessionManager = logSessionManager;
            _logger = logger;
            // A null key makes the upload fall back to the stored default API key.
            _apiKey = cmd["apikey"].Value;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName + " [-apikey <APP-API-KEY>]" };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        protected override void OnSessionEnded(LoggingSession session)
        {
            // Runs inside Complete, after the session's logs have been copied.
            ExitCode = UploadSessionCommand.Upload(_logSessionManager, session, _apiKey, _logger);
        }
    }
}
