/*
 * Writes output to the console; debug lines appear, prefixed "DEBUG: ", only when the logger is
 * constructed with debug set to true.
 */
using System;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
    public class ConsoleLogger : IOutputLogger
    {
        private readonly bool _debug;

        public ConsoleLogger(bool debug)
        {
            _debug = debug;
        }

        public void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Adds no newline, so tailed text is printed exactly as read.
        /// </summary>
        public void Write(string message) => Console.Write(message);

        public void WriteDebugLine(string message)
        {
            if (_debug)
                Console.WriteLine("DEBUG: " + message);
        }
    }
}
