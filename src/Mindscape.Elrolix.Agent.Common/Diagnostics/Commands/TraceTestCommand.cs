/*
 * Runs a fixed CPU-bound workload as the tracing test, counting primes below 200000 by trial
 * division, and prints the count and the elapsed time.
 */
using System.Diagnostics;
using System.Linq;
using Mindscape.Elrolix.Agent.Common.Cli;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;
using Mindscape.Elrolix.Tools.Common;

namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Commands
{
    public class TraceTestCommand : CommandBase
    {
        public const string CommandName = "test";
        private const int Limit = 200000;
        private readonly IOutputLogger _logger;

        public TraceTestCommand(IOutputLogger logger)
        {
            _logger = logger;
        }

        public override string[] ExampleUsages => new[] { "rgc.exe -" + CommandName };

        public override bool HandlesCommand(CommandLineParser cmd) => cmd.Has(CommandName);

        public override void Execute()
        {
            _logger.WriteLine("Running the tracing test code...");
            var stopwatch = Stopwatch.StartNew();
            // Range(2, Limit - 2) covers 2 through 199999, which is every number below Limit
            // except 0 and 1.
            var primes = Enumerable.Range(2, Limit - 2).Count(IsPrime);
            _logger.WriteLine($"Counted {primes} primes below {Limit} in {stopwatch.ElapsedMilliseconds} ms.");
        }

        private static bool IsPrime(int number)
        {
            // Trial division up to the square root: 91 fails at 7 (7*7=49 ≤ 91 and 91%7=0), while
            // 97 passes every divisor from 2 to 9. Numbers stay below 200000, so divisor*divisor
            // never overflows.
            for (var divisor = 2; divisor * divisor <= number; divisor++)
            {
                if (number % divisor == 0)
                    return false;
            }
            return true;
        }
    }
}
