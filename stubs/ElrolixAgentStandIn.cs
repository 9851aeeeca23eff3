// Stand-in for the Elrolix Agent service and the remote Elrolix API, which can't be had here. The agent answers rgc
// over UDP on loopback from the settings file rgc writes; the API serves HTTP, accepts the keys it was started with
// and keeps what is posted to it as files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Mindscape.Elrolix.Stubs
{
    internal class Program
    {
        private static readonly string ElrolixData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix");
        private static readonly Dictionary<string, int> _requestCounts = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> _options = new Dictionary<string, string>
        {
            ["port"] = "2790",
            ["api"] = "http://localhost:2791/",
            ["settings"] = Path.Combine(ElrolixData, "AgentSettings"),
            ["logs"] = Path.Combine(ElrolixData, "AgentLogs"),
            ["received"] = "api-received",
            ["keys"] = string.Empty,
        };
        private static string[] _acceptedKeys;
        private static string _registeredKey;

        public static void Main(string[] args)
        {
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                _options[args[i].TrimStart('-')] = args[i + 1];
            }
            _acceptedKeys = _options["keys"].Split(',', StringSplitOptions.RemoveEmptyEntries);
            Directory.CreateDirectory(_options["logs"]);
            Directory.CreateDirectory(_options["received"]);

            var listener = new HttpListener();
            listener.Prefixes.Add(_options["api"]);
            listener.Start();
            new Thread(() => ServeApi(listener)) { IsBackground = true }.Start();

            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(_options["port"]))))
            {
                Log($"Agent stand-in listening on UDP port {_options["port"]}, API at {_options["api"]}.");
                while (true)
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var answer = Encoding.UTF8.GetBytes(Answer(Encoding.UTF8.GetString(udp.Receive(ref remote))));
                    udp.Send(answer, answer.Length, remote);
                }
            }
        }

        private static string Answer(string request)
        {
            var parts = request.Split(' ', 2);
            _requestCounts[parts[0]] = _requestCounts.GetValueOrDefault(parts[0]) + 1;
            var settingsPath = Path.Combine(_options["settings"], "agent-configuration.json");
            var settings = File.Exists(settingsPath) ? JsonNode.Parse(File.ReadAllText(settingsPath)) : null;
            var apiKey = (string)settings?["DefaultApiKey"];
            var registration = _registeredKey == null ? "NotRegistered|" : "Existing|";
            var answer = parts[0] switch
            {
                "register" => string.IsNullOrEmpty(apiKey) ? "Error|"
                    : !_acceptedKeys.Contains(apiKey) ? "NotAuthorizedError|"
                    : apiKey == _registeredKey ? "Existing|" : "New|",
                "deregister" => "NotRegistered|",
                "status" => registration,
                "reload" when settings != null => $"OK|The agent reloaded its settings with {settings["Processes"]?.AsArray().Count} process configurations.",
                "version" => typeof(Program).Assembly.GetName().Version.ToString(3),
                "debugdump" when parts.Length == 2 => DebugDump(parts[1], $"Registration: {registration}{_registeredKey}\nRequests: {Statistics()}\nSettings: {settings}\n"),
                "stats" => "OK|Requests handled: " + Statistics(),
                _ => "ERR|The agent cannot answer " + request,
            };
            _registeredKey = answer == "New|" ? apiKey : parts[0] == "deregister" ? null : _registeredKey;
            answer += answer.EndsWith("|") ? _options["api"] : string.Empty;
            Log(settings?["DebugLogging"]?.GetValue<bool>() == true ? $"{request} -> {answer}" : $"Handled {request}.");
            return answer;
        }

        private static string DebugDump(string folder, string state)
        {
            var path = Path.Combine(Directory.CreateDirectory(folder).FullName, "agent-state.txt");
            File.WriteAllText(path, state);
            return "OK|The agent wrote its state to " + path + ".";
        }

        private static string Statistics() => string.Join(", ", _requestCounts.Select(c => $"{c.Key} {c.Value}"));

        private static void ServeApi(HttpListener listener)
        {
            while (true)
            {
                var context = listener.GetContext();
                var apiKey = context.Request.Headers["X-ApiKey"];
                if (context.Request.HttpMethod == "POST")
                {
                    var path = Path.Combine(_options["received"], $"{DateTime.Now:yyyyMMdd-HHmmssfff}-{context.Request.Url.Segments.Last()}");
                    using (var file = File.Create(path))
                    {
                        context.Request.InputStream.CopyTo(file);
                    }
                    Log($"API received {context.Request.Url.AbsolutePath} into {path}.");
                }
                context.Response.StatusCode = apiKey == null || _acceptedKeys.Contains(apiKey) || context.Request.HttpMethod == "POST" ? 200 : 401;
                context.Response.Close();
            }
        }

        private static void Log(string message)
        {
            lock (_requestCounts)
            {
                File.AppendAllText(Path.Combine(_options["logs"], "agent.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\n");
            }
            Console.WriteLine(message);
        }
    }
}
