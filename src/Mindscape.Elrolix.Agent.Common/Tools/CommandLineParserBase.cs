/*
 * Holds the registered parameters, keyed by name without regard to case, and the set of names seen
 * while parsing. It can also print usage help that lists commands before options.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.Tools.Common
{
    public abstract class CommandLineParserBase
    {
        protected readonly Dictionary<string, CommandLineParameter> Parameters;
        protected readonly HashSet<string> Given = new HashSet<string>();

        protected CommandLineParserBase(IEnumerable<CommandLineParameter> parameters)
        {
            // Throws ArgumentException when two names differ only in case.
            Parameters = parameters.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is not registered. Value is null unless the
        /// parse supplied one.
        /// </summary>
        public CommandLineParameter this[string name] => Parameters[name];

        public bool Has(string name)
        {
            // Given uses the default comparer, so this check is case-sensitive.
            return Given.Contains(name);
        }

        public void DisplayHelp()
        {
            Console.WriteLine("Usage: rgc.exe -<command> [<value>] [-<option> [<value>]]");
            // Ordering by !Key puts the commands group, whose key is true, ahead of the options.
            foreach (var group in Parameters.Values.GroupBy(p => p.IsCommand).OrderBy(g => !g.Key))
            {
                Console.WriteLine();
                Console.WriteLine(group.Key ? "Commands:" : "Options:");
                foreach (var parameter in group)
                {
                    // Pads each name on the right to 20 characters, so the descriptions line up in
                    // one column.
                    Console.WriteLine($"  -{parameter.Name,-20} {parameter.Description}");
                }
            }
            Console.WriteLine();
        }
    }
}
