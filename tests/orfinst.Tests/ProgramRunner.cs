using System;
using System.IO;
using Xunit;

// The tests share the working folder, the environment and the console of the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rensator.ORF.AgentInstaller.Tests
{
    /// <summary>
    /// Runs orfinst through its entry point, as the program runs itself.
    /// </summary>
    internal static class ProgramRunner
    {
        /// <summary>
        /// Runs the program with the given arguments and returns what it printed; exitCode receives
        /// its exit code, which is then set back to 0.
        /// </summary>
        public static string Run(out int exitCode, params string[] args)
        {
            TextWriter originalOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(originalOut);
            }

            exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;
            return output.ToString();
        }
    }
}
