/*
 * Exit codes of the CLI process; several names are aliases for one number, e.g. Error and General
 * are both 1.
 */
namespace Mindscape.Elrolix.Agent.Common.Cli
{
    public enum ExitCode
    {
        Success = 0,
        General = 1,
        /// <summary>
        /// Aliases compare equal, and ToString on an aliased value may print either name.
        /// </summary>
        Error = General,
        Unknown = 2,
        InvalidParameters = 3,
        FailedToLocateProcessToProfile = 4,
        CouldNotFindProcess = FailedToLocateProcessToProfile,
        ProfilerApplyFailed = 5,
        AgentConnectionFailed = 6,
        DeregistrationFailedDueToAgentIpcError = AgentConnectionFailed,
        ApiCallFailed = 7,
        APIOperationFailedDueToConnectionIssue = ApiCallFailed,
        ApiCallNotAuthorized = 8,
        APIOperationFailedDueToAuthenticationError = ApiCallNotAuthorized,
    }
}
