/*
 * Profiler settings for one profiled target, named by a read-only Identifier;
 * ProcessProfilerConfiguration implements it.
 */
namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public interface IProfilerConfiguration
    {
        string Identifier { get; }

        string ApiKey { get; set; }

        int StartupPeriod { get; set; }

        bool DebugMode { get; set; }

        bool LowOverheadMode { get; set; }

        bool Enabled { get; set; }

        string ProfilerPath { get; set; }
    }
}
