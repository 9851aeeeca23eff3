/*
 * Prints text appended to log files matching a pattern in one directory until Complete is called.
 * It keeps a read offset per file path: files present at start begin at their current end, and
 * files that appear later are printed from the beginning. Every 250 ms it reopens each file, reads
 * from the saved offset to the end, and stores the new offset.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public abstract class TailCommandBase : CommandBase
    {
        private readonly IOutputLogger _logger;
        private readonly string _directory;
        private readonly string _pattern;
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim();

        protected TailCommandBase(IOutputLogger logger, string directory, string pattern)
        {
            _logger = logger;
            _directory = directory;
            _pattern = pattern;
        }

        public override void Execute()
        {
            var positions = GetLogFiles().ToDictionary(f => f, f => new FileInfo(f).Length);
            _logger.WriteLine(positions.Count == 0
                ? $"No {_pattern} log files in {_directory} yet. Waiting for them, press Ctrl+C to stop."
                : $"Following {_pattern} in {_directory}. Press Ctrl+C to stop.");

            // Wait returns true once Complete sets the event, which ends the loop; otherwise it
            // times out after 250 ms and polls again.
            while (!_completed.Wait(250))
            {
                foreach (var file in GetLogFiles())
                {
                    // Shared read, write and delete access lets the logging process keep writing
                    // to, replacing or deleting the file while it is read.
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        var position = positions.GetValueOrDefault(file);
                        // A saved offset past the current length means the file was truncated or
                        // replaced, so it is read again from the start: offset 5000 with length
                        // 1200 restarts at 0.
                        stream.Position = position > stream.Length ? 0 : position;
                        var text = new StreamReader(stream).ReadToEnd();
                        // ReadToEnd leaves the stream at its end, and that position becomes the
                        // next offset.
                        positions[file] = stream.Position;
                        if (text.Length > 0)
                            _logger.Write(text);
                    }
                }
            }
        }

        public override void Complete()
        {
            _completed.Set();
        }

        private IEnumerable<string> GetLogFiles() => Directory.Exists(_directory) ? Directory.GetFiles(_directory, _pattern) : Enumerable.Empty<string>();
    }
}
