/*
 * Base for CLI commands: ExitCode starts at Success, the zero value, until a subclass sets it, and
 * Complete does nothing unless overridden.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Cli
{
    public abstract class CommandBase : ICommand
    {
        public abstract string[] ExampleUsages { get; }

        public ExitCode ExitCode { get; protected set; }

        public abstract bool HandlesCommand(CommandLineParser cmd);

        public abstract void Execute();

        public virtual void Complete()
        {
        }

        protected ProcessType? ConvertToProcessType(string processType)
        {
            // Case-insensitive; TryParse also accepts numbers, so IsDefined rejects undefined
            // ones: "iis" gives IIS, "1" gives Service, "5" gives null.
            return Enum.TryParse(processType, true, out ProcessType result) && Enum.IsDefined(result) ? result : null;
        }
    }
}
