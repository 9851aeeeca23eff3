/*
 * Finds the profiler DLL for x86 or x64. It picks a root folder and looks for version-named
 * subfolders that contain <platform>\ElrolixProfiler.dll, or the Debug build when isDebug is set.
 * It returns the one whose version matches the agent version, or else the newest. When nothing is
 * installed, it writes to standard error and returns null.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public class ProfilerLocator
    {
        private readonly string _agentVersion;
        private readonly bool _inAzure;

        public ProfilerLocator(string agentVersion, bool inAzure)
        {
            _agentVersion = agentVersion;
            _inAzure = inAzure;
        }

        public string DiscoverLatestProfilerX86DllPath(bool isDebug, bool ignoreSetting) => DiscoverProfilerDllPath("x86", isDebug, ignoreSetting);

        public string DiscoverLatestProfilerX64DllPath(bool isDebug, bool ignoreSetting) => DiscoverProfilerDllPath("x64", isDebug, ignoreSetting);

        private string DiscoverProfilerDllPath(string platform, bool isDebug, bool ignoreSetting)
        {
            var setting = ConfigurationManager.AppSettings["ProfilerDirectoryPath"];
            // The ProfilerDirectoryPath app setting wins unless ignoreSetting is true, and a
            // relative value is resolved from the application's base directory. Otherwise Azure
            // uses HOME\SiteExtensions and other hosts use the common application data folder.
            var root = !ignoreSetting && !string.IsNullOrEmpty(setting)
                ? Path.Combine(AppContext.BaseDirectory, setting)
                : _inAzure
                    ? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? string.Empty, "SiteExtensions", "ElrolixAgent", "Profiler")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elrolix", "Profiler");
            var fileName = isDebug ? "ElrolixProfiler.Debug.dll" : "ElrolixProfiler.dll";

            // Folder names that are not versions, e.g. "latest", are dropped, as are folders
            // lacking the DLL; the rest sort numerically, newest first, so 1.10.0 comes before
            // 1.2.0.
            var installed = (Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0])
                .Select(d => (Version: Version.TryParse(Path.GetFileName(d), out var version) ? version : null, Path: Path.Combine(d, platform, fileName)))
                .Where(p => p.Version != null && File.Exists(p.Path))
                .OrderByDescending(p => p.Version)
                .ToList();
            if (installed.Count == 0)
            {
                Console.Error.WriteLine($"No {platform} Elrolix profiler is installed under {root}.");
                return null;
            }

            // With no match FirstOrDefault yields the default tuple, whose null Path falls back to
            // the newest. Matching compares text, so agent version "1.2.0" does not match folder
            // "1.2".
            return installed.FirstOrDefault(p => p.Version.ToString() == _agentVersion).Path ?? installed[0].Path;
        }
    }
}
