/*
 * Manages diagnostic sessions stored as folders under one sessions directory, each holding a
 * session.json and copies of log files. Starting a session records the current DebugLogging
 * setting, saves the session and switches debug logging on. Ending it restores that setting,
 * copies every *.log written since the start into the session folder and saves again. Sessions are
 * later listed, loaded, zipped and posted to the API, or deleted, all by folder name, which equals
 * the session id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics
{
    public class LoggingSessionManager
    {
        private const string SessionFileName = "session.json";
        private readonly AgentSettingsStore _agentSettingsStore;
        private readonly IAgentConfiguration _agentConfiguration;
        private readonly string _sessionsDirectory;

        public LoggingSessionManager(AgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, bool inAzure)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentConfiguration = agentConfiguration;
            // In Azure the folder lives under HOME\LogFiles; a missing HOME gives a relative path.
            _sessionsDirectory = inAzure
                ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? string.Empty, "LogFiles", "Elrolix", "DiagnosticSessions")
                : Path.Combine(agentConfiguration.LogDirectoryPath, "DiagnosticSessions");
        }

        public LoggingSession StartSession()
        {
            // The id is the local start time to the millisecond and doubles as the folder name.
            // The old DebugLogging value is stored so EndSession can put it back.
            var session = new LoggingSession { Id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"), Start = DateTime.Now, PreviousDebugLogging = _agentSettingsStore.DebugLogging };
            // Saved before debug logging is switched on, so the previous value is already on disk
            // if the process stops before EndSession.
            Save(session);
            _agentSettingsStore.DebugLogging = true;
            _agentSettingsStore.SaveChanges();
            return session;
        }

        public void EndSession(LoggingSession session)
        {
            // Reloaded before writing, so DebugLogging is put back onto the store's current
            // values.
            _agentSettingsStore.Reload();
            _agentSettingsStore.DebugLogging = session.PreviousDebugLogging;
            _agentSettingsStore.SaveChanges();

            // CreateDirectory returns the log directory and creates it when absent, so GetFiles
            // does not fail. A log counts if its last write is at or after Start: a file written a
            // minute after Start is copied, while one untouched since before Start is not.
            foreach (var log in Directory.CreateDirectory(_agentConfiguration.LogDirectoryPath).GetFiles("*.log").Where(f => f.LastWriteTime >= session.Start))
            {
                // Overwrites an earlier copy with the same name.
                log.CopyTo(Path.Combine(GetFolder(session.Id), log.Name), true);
                session.Logs.Add(log.Name);
            }
            session.End = DateTime.Now;
            Save(session);
        }

        public IEnumerable<LoggingSession> GetSessions()
        {
            if (!Directory.Exists(_sessionsDirectory))
                return Enumerable.Empty<LoggingSession>();

            // Folders without a session.json give null and are filtered out; the rest are ordered
            // by Start.
            return Directory.GetDirectories(_sessionsDirectory).Select(d => GetSession(Path.GetFileName(d))).Where(s => s != null).OrderBy(s => s.Start);
        }

        public LoggingSession GetSession(string id)
        {
            // A null id is looked up as an empty name, that is, session.json directly in the
            // sessions directory.
            var path = Path.Combine(GetFolder(id ?? string.Empty), SessionFileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<LoggingSession>(File.ReadAllText(path)) : null;
        }

        public bool UploadSession(LoggingSession session, string apiKey)
        {
            using (var zip = new MemoryStream())
            {
                // Zips the whole session folder, session.json included, in memory.
                ZipFile.CreateFromDirectory(GetFolder(session.Id), zip);
                // An explicit key wins and null falls back to the default key; the zip is posted
                // to diagnostics/{id}.zip relative to the configured endpoint.
                var status = ElrolixApi.Send(HttpMethod.Post, _agentConfiguration.ApiEndpoint, $"diagnostics/{session.Id}.zip", apiKey ?? _agentSettingsStore.DefaultApiKey, new ByteArrayContent(zip.ToArray()));
                // Only 200 OK counts; a null status from a failed request gives false.
                return status == HttpStatusCode.OK;
            }
        }

        public bool DeleteSession(string id)
        {
            // Refuses ids without a session.json, so only session folders are removed,
            // recursively.
            if (GetSession(id) == null)
                return false;

            Directory.Delete(GetFolder(id), true);
            return true;
        }

        private string GetFolder(string id) => Path.Combine(_sessionsDirectory, id);

        private void Save(LoggingSession session)
        {
            Directory.CreateDirectory(GetFolder(session.Id));
            // Serialised with LoggingSession's public property names; GetSession reads the same
            // file back.
            File.WriteAllText(Path.Combine(GetFolder(session.Id), SessionFileName), JsonSerializer.Serialize(session));
        }
    }

    /// <summary>
    /// Session record persisted as session.json; End stays null until EndSession, and Logs lists
    /// the names of the copied files.
    /// </summary>
    public class LoggingSession
    {
        public string Id { get; set; }

        public DateTime Start { get; set; }

        public DateTime? End { get; set; }

        public bool PreviousDebugLogging { get; set; }

        public List<string> Logs { get; set; } = new List<string>();
    }
}
