/*
 * Reads and writes named text files in one directory. A missing file reads as null, and a write
 * overwrites any existing file of that name.
 */
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class SettingsFileStore
    {
        private readonly string _directory;

        public SettingsFileStore(string directory)
        {
            _directory = directory;
        }

        public string Read(string name)
        {
            var path = Path.Combine(_directory, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Write(string name, string content)
        {
            // Creates the directory on the first write. When the directory already exists this
            // call does nothing.
            Directory.CreateDirectory(_directory);
            File.WriteAllText(Path.Combine(_directory, name), content);
        }
    }
}
