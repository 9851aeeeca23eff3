/*
 * Registration outcomes. AgentConnector parses them by name from the agent's reply, using
 * NotConnected or Error when no reply comes and Unknown for unrecognised text.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum RegistrationStatus
    {
        Unknown,
        New,
        Existing,
        Error,
        TestError,
        TestNotFoundError,
        TestNotAuthorizedError,
        NotAuthorizedError,
        AuthorizationStatusError,
        NotConnected,
        NotRegistered,
        NotAuthorized,
        ProtocolError,
        NameResolutionFailure,
        ConnectFailure,
        SendFailure,
    }
}
