/*
 * Output sink for commands: whole lines, raw text and debug lines.
 */
namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
    public interface IOutputLogger
    {
        void WriteLine(string message);

        void Write(string message);

        void WriteDebugLine(string message);
    }
}
