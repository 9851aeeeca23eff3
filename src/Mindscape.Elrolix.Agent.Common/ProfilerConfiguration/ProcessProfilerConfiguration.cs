/*
 * Plain property bag implementing IProfilerConfiguration, adding the ProcessType and a settable
 * Identifier; it does no validation, so every property holds whatever callers assign.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public class ProcessProfilerConfiguration : IProfilerConfiguration
    {
        public ProcessType Type { get; set; }

        public string Identifier { get; set; }

        public string ApiKey { get; set; }

        public int StartupPeriod { get; set; }

        public bool DebugMode { get; set; }

        public bool LowOverheadMode { get; set; }

        public bool Enabled { get; set; }

        public string ProfilerPath { get; set; }
    }
}
