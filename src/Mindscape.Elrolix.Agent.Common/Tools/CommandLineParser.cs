/*
 * Parses an argument array against the registered parameters, records which ones were given and
 * attaches any value that follows each. An unrecognised argument marks the whole parse invalid,
 * but parsing still goes on to the end.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Tools.Common
{
    public class CommandLineParser : CommandLineParserBase
    {
        private bool _valid = true;

        private CommandLineParser(List<CommandLineParameter> parameters) : base(parameters)
        {
        }

        public static CommandLineParser Configure(List<CommandLineParameter> parameters)
        {
            return new CommandLineParser(parameters);
        }

        public CommandLineParser Parse(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (!IsParameter(args[i]))
                {
                    _valid = false;
                    continue;
                }

                // All leading dashes are stripped, so "--Port" and "-port" find the same entry,
                // because the lookup ignores case.
                var name = args[i].TrimStart('-');
                if (!Parameters.TryGetValue(name, out var parameter))
                {
                    _valid = false;
                    continue;
                }

                // Stores the registered spelling, so Has must be called with that exact spelling.
                Given.Add(parameter.Name);
                // The next argument becomes the value unless it names a known parameter. For
                // example, in {"-port", "-5"}, "-5" is taken as the value unless "5" is
                // registered.
                if (i + 1 < args.Length && !(IsParameter(args[i + 1]) && Parameters.ContainsKey(args[i + 1].TrimStart('-'))))
                {
                    parameter.Value = args[++i];
                }
            }
            return this;
        }

        public bool IsValid()
        {
            return _valid;
        }

        /// <summary>
        /// A lone "-" does not count as a parameter.
        /// </summary>
        private static bool IsParameter(string arg) => arg.StartsWith("-", StringComparison.Ordinal) && arg.Length > 1;
    }
}
