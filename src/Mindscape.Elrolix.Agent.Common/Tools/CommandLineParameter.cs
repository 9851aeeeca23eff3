/*
 * Describes one command or option. Value is set only inside this assembly and stays null when no
 * value follows the switch.
 */
namespace Mindscape.Elrolix.Tools.Common
{
    public class CommandLineParameter
    {
        public CommandLineParameter(string name, string description, bool isCommand)
        {
            Name = name;
            Description = description;
            IsCommand = isCommand;
        }

        public string Name { get; }

        public string Description { get; }

        public bool IsCommand { get; }

        public string Value { get; internal set; }
    }
}
