/*
 * Process kinds used by the profiler configuration; CommandBase parses them from text.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public enum ProcessType
    {
        IIS,
        Service,
    }
}
