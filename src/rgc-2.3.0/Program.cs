/// <summary>
/// Prints one fixed notice that the old commands are gone, whatever arguments are passed.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        System.Console.WriteLine("The old rgc commands are no longer available, please use the new commands available in ElrolixAgent by invoking `ElrolixAgent -h` or `ElrolixAgent --help`.");
    }
}
