/*
 * Command contract: HandlesCommand selects, Execute runs, Complete finishes, and ExitCode is read
 * afterwards.
 */
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Cli
{
    public interface ICommand
    {
        string[] ExampleUsages { get; }

        ExitCode ExitCode { get; }

        bool HandlesCommand(CommandLineParser cmd);

        void Execute();

        void Complete();
    }
}
