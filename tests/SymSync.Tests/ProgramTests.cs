/*
 * Runs the program's entry point in-process and checks its usage text and its warning for an
 * unknown option.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SymSync.Tests
{
    public class ProgramTests
    {
        public static string Run(params string[] args)
        {
            TextWriter old = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Reflection reaches Main through the assembly that holds SymbolEngine. Output is
                // captured until the finally block restores the console.
                typeof(SymbolEngine).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("-h")]
        [InlineData("-?")]
        [InlineData()]
        public void HelpPrintsUsage(params string[] args)
        {
            string output = Run(args);

            Assert.Contains("M$ Source Server Sync Robot", output);
            Assert.Contains("[Usage]", output);
        }

        [Fact]
        public void UnknownOptionIsWarned()
        {
            Assert.Contains("WARN: Unknown parameter - -x", Run("-x"));
        }
    }
}
