/*
 * Decides which processes may be profiled, reads or builds their profiler settings, turns
 * profiling on or off and restarts the process so the change takes hold. Settings go through the
 * shared AgentSettingsStore. When a process exists but has no stored settings, GetConfiguration
 * builds a default from the store's default API key without saving it, and only Enable or Disable
 * hands a configuration back to the store. Process lookup and restart split on type: ProcessExists
 * searches Windows services for the Service type and IIS application pools otherwise, while
 * Restart recycles a pool for IIS and restarts a service otherwise. In Azure only IIS can be
 * profiled, and the Supports methods answer false.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Web.Administration;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public class ServerConfigurator : IServerConfigurator
    {
        private readonly AgentSettingsStore _agentSettingsStore;
        private readonly string _agentVersion;
        /// <summary>
        /// Set at construction. It limits what CanProfile and the Supports methods allow and is
        /// also passed to ProfilerLocator when a profiler path is looked up.
        /// </summary>
        private readonly bool _inAzure;

        public ServerConfigurator(IOutputLogger logger, AgentSettingsStore agentSettingsStore, IAgentConfiguration agentConfiguration, string agentVersion, bool inAzure)
        {
            _agentSettingsStore = agentSettingsStore;
            _agentVersion = agentVersion;
            _inAzure = inAzure;
        }

        /// <summary>
        /// IIS is always allowed and any other type only outside Azure, so a Service in Azure gives
        /// false.
        /// </summary>
        public bool CanProfile(ProcessType processType) => processType == ProcessType.IIS || !_inAzure;

        /// <summary>
        /// Depends only on the Azure flag, whatever the type.
        /// </summary>
        public bool SupportsEnableDisable(ProcessType processType) => !_inAzure;

        public bool SupportsRestart(ProcessType processType) => !_inAzure;

        /// <summary>
        /// Returns null when no service or pool by that name exists, so callers must tell a missing
        /// process apart from a missing configuration. The default built here has a 60-second
        /// startup period and is not stored until Enable or Disable passes it to SetConfiguration.
        /// </summary>
        public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool showBaseline)
        {
            if (!ProcessExists(processType, identifier))
                return null;

            return _agentSettingsStore.GetConfiguration(processType, identifier) ?? new ProcessProfilerConfiguration { Type = processType, Identifier = identifier, ApiKey = _agentSettingsStore.DefaultApiKey, StartupPeriod = 60 };
        }

        public bool Enable(ProcessType processType, IProfilerConfiguration configuration) => SetEnabled(processType, configuration, true);

        public bool Disable(ProcessType processType, IProfilerConfiguration configuration) => SetEnabled(processType, configuration, false);

        public bool Restart(ProcessType processType, IProfilerConfiguration configuration)
        {
            if (processType == ProcessType.IIS)
            {
                using (var serverManager = new ServerManager())
                {
                    // A pool that is not found gives null, which does not equal Started, so
                    // Restart returns false rather than throwing.
                    return serverManager.ApplicationPools[configuration.Identifier]?.Recycle() == ObjectState.Started;
                }
            }

            // Every type other than IIS is restarted as a Windows service named by the identifier.
            using (var service = new ServiceController(configuration.Identifier))
            {
                service.Stop();
                // WaitForStatus throws a System.ServiceProcess.TimeoutException once 30 seconds
                // pass, so a service that will not stop or start surfaces as an exception rather
                // than a false result.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                return service.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Enabling fills ProfilerPath with the x64 profiler path for the agent's version, and
        /// disabling clears it. The change is recorded in the store, and the result is true in
        /// every case.
        /// </summary>
        private bool SetEnabled(ProcessType processType, IProfilerConfiguration configuration, bool enabled)
        {
            configuration.Enabled = enabled;
            configuration.ProfilerPath = enabled ? new ProfilerLocator(_agentVersion, _inAzure).DiscoverLatestProfilerX64DllPath(configuration.DebugMode, false) : null;
            _agentSettingsStore.SetConfiguration(processType, configuration);
            return true;
        }

        /// <summary>
        /// Service names are compared exactly with ==, so case must match. Any type but Service is
        /// looked up as an application pool, and the ServerManager is disposed after the lookup.
        /// </summary>
        private static bool ProcessExists(ProcessType processType, string identifier)
        {
            if (processType == ProcessType.Service)
                return ServiceController.GetServices().Any(s => s.ServiceName == identifier);

            using (var serverManager = new ServerManager())
            {
                return serverManager.ApplicationPools[identifier] != null;
            }
        }
    }
}
