/*
 * Keeps the agent's settings in memory and stores them as indented JSON, with enums written as
 * names, through a SettingsFileStore. The settings are the agent id, a default API key, a
 * debug-logging flag and a list of per-process profiler configurations. The constructor loads the
 * file and, when no agent id is stored, creates one and saves it at once. All other changes stay
 * in memory until SaveChanges is called, and SaveChanges does nothing in read-only mode. Reload
 * replaces the whole in-memory object, so any unsaved edits are lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class AgentSettingsStore : IAgentSettingsStore
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
        private readonly SettingsFileStore _fileStore;
        private readonly bool _readOnly;
        private readonly string _fileName;
        private AgentSettings _settings;

        public AgentSettingsStore(SettingsFileStore fileStore, IOutputLogger logger, bool readOnly, string fileName)
        {
            _fileStore = fileStore;
            _readOnly = readOnly;
            _fileName = fileName;
            Reload();
            // A missing file gives a fresh AgentSettings with Guid.Empty, so a new id is created
            // here. In read-only mode that id is not written, so each new instance reading the
            // same file gets a different one.
            if (_settings.AgentId == Guid.Empty)
            {
                _settings.AgentId = Guid.NewGuid();
                SaveChanges();
            }
        }

        public Guid AgentId => _settings.AgentId;

        public string DefaultApiKey
        {
            get => _settings.DefaultApiKey;
            set => _settings.DefaultApiKey = value;
        }

        public bool DebugLogging
        {
            get => _settings.DebugLogging;
            set => _settings.DebugLogging = value;
        }

        public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier)
        {
            // Gives null when no entry matches. Identifiers are compared with ==, which is ordinal
            // and case-sensitive.
            return _settings.Processes.FirstOrDefault(p => p.Type == processType && p.Identifier == identifier);
        }

        public void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration)
        {
            // Removing before adding keeps at most one entry per type and identifier pair.
            _settings.Processes.RemoveAll(p => p.Type == processType && p.Identifier == configuration.Identifier);
            // The cast throws InvalidCastException for any other IProfilerConfiguration
            // implementation.
            _settings.Processes.Add((ProcessProfilerConfiguration)configuration);
        }

        public void Reload()
        {
            var json = _fileStore.Read(_fileName);
            _settings = json == null ? new AgentSettings() : JsonSerializer.Deserialize<AgentSettings>(json, JsonOptions);
        }

        public void SaveChanges()
        {
            if (_readOnly)
                return;

            _fileStore.Write(_fileName, JsonSerializer.Serialize(_settings, JsonOptions));
        }

        private class AgentSettings
        {
            public Guid AgentId { get; set; }

            public string DefaultApiKey { get; set; }

            public bool DebugLogging { get; set; }

            /// <summary>
            /// The initializer gives an empty list when the JSON has no Processes property.
            /// </summary>
            public List<ProcessProfilerConfiguration> Processes { get; set; } = new List<ProcessProfilerConfiguration>();
        }
    }
}
