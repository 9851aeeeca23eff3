/*
 * Contract for configuring profiling per process type. CanProfile and the Supports methods tell
 * callers what a configurator handles before they call Enable, Disable or Restart, each of which
 * reports success as a bool.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public interface IServerConfigurator
    {
        bool CanProfile(ProcessType processType);

        IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool showBaseline);

        bool SupportsEnableDisable(ProcessType processType);

        bool Enable(ProcessType processType, IProfilerConfiguration configuration);

        bool Disable(ProcessType processType, IProfilerConfiguration configuration);

        bool SupportsRestart(ProcessType processType);

        bool Restart(ProcessType processType, IProfilerConfiguration configuration);
    }
}
