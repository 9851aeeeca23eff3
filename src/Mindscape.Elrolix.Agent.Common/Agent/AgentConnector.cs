/*
 * Talks to the local agent process over UDP on the loopback address. Each public call sends one
 * text request, waits up to three seconds for one datagram, and splits the reply on '|'.
 * Registration calls read the first field as a RegistrationStatus name and the second as the API
 * endpoint. Command calls read the first field as "OK" or not and the second as a message. No
 * reply, including a timeout, makes Send return null, and each caller maps that to its own
 * fallback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Agent
{
    public class AgentConnector
    {
        private const int TimeoutMilliseconds = 3000;
        private readonly int _port;
        private readonly IOutputLogger _logger;

        public AgentConnector(int port, IOutputLogger logger)
        {
            _port = port;
            _logger = logger;
        }

        /// <summary>
        /// When the agent gives no reply, registration reports Error, while deregistration and
        /// status report NotConnected.
        /// </summary>
        public RegistrationResult RegisterAgent() => SendRegistration("register", RegistrationStatus.Error);

        public RegistrationResult DeRegisterAgent() => SendRegistration("deregister", RegistrationStatus.NotConnected);

        public RegistrationResult GetRegistrationStatus() => SendRegistration("status", RegistrationStatus.NotConnected);

        public AgentResponse ReloadApiSettings() => SendCommand("reload");

        public AgentResponse DebugDump(string folder) => SendCommand("debugdump " + folder);

        public AgentResponse GetStatistics() => SendCommand("stats");

        /// <summary>
        /// Null when the agent does not answer; otherwise the first '|' field of its reply.
        /// </summary>
        public string GetAgentVersion() => Send("version")?[0];

        private RegistrationResult SendRegistration(string request, RegistrationStatus noAnswerStatus)
        {
            var answer = Send(request);
            if (answer == null)
                return new RegistrationResult(noAnswerStatus, null);

            // A first field that is not a RegistrationStatus name, e.g. "Busy", becomes Unknown,
            // and the second field is kept as the endpoint.
            return new RegistrationResult(Enum.TryParse(answer[0], out RegistrationStatus status) ? status : RegistrationStatus.Unknown, answer[1]);
        }

        private AgentResponse SendCommand(string request)
        {
            var answer = Send(request);
            if (answer == null)
                return new AgentResponse(false, $"Could not connect to the Elrolix Agent on port {_port}. Please check the Elrolix Agent service is running.");

            // Success needs the exact first field "OK": "OK|done" gives (true, "done"), while
            // "ERROR|bad folder" gives (false, "bad folder").
            return new AgentResponse(answer[0] == "OK", answer[1]);
        }

        private string[] Send(string request)
        {
            // A new socket is created for each request and disposed afterwards, so nothing is kept
            // between calls.
            using (var client = new UdpClient())
            {
                try
                {
                    // Without this timeout Receive would wait indefinitely when nothing answers;
                    // with it the wait ends in a SocketException caught below.
                    client.Client.ReceiveTimeout = TimeoutMilliseconds;
                    client.Connect(IPAddress.Loopback, _port);
                    var bytes = Encoding.UTF8.GetBytes(request);
                    client.Send(bytes, bytes.Length);
                    var remote = new IPEndPoint(IPAddress.Loopback, _port);
                    var answer = Encoding.UTF8.GetString(client.Receive(ref remote));
                    _logger.WriteDebugLine($"Agent answered '{request}' with '{answer}'.");
                    return answer.Split('|');
                }
                catch (SocketException)
                {
                    // Covers refused connections and the receive timeout; callers treat null as no
                    // answer.
                    return null;
                }
            }
        }
    }

    public record RegistrationResult(RegistrationStatus Status, string ApiEndpoint);

    public record AgentResponse(bool Success, string Message);
}
