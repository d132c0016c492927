/*
 * Calls the program's Main in this process through reflection and checks that usage text is
 * printed for "/?", for a second argument other than "-M" (here lowercase "-m") and for no
 * argument.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class ConsoleProgramTests
    {
        /// <summary>Runs BrasaFen's Main with the given arguments and returns what it printed.</summary>
        private static string RunMain(params string[] args)
        {
            var main = typeof(BrasaFen.BrasaFen).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var output = new StringWriter();
            var before = Console.Out;
            // Console output goes to a StringWriter and is restored in finally, even if Main
            // throws.
            Console.SetOut(output);
            try { main.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }

        [Fact]
        public void UsageIsPrintedForHelpAWrongSecondArgumentAndNoArgument()
        {
            foreach (var args in new[] { new[] { "/?" }, new[] { "Server=x", "-m" }, new string[0] })
            {
                var printed = RunMain(args);
                Assert.StartsWith("Usage: BrasaFen.exe connection_string [-M]", printed);
                Assert.Contains("monitoring mode", printed);
            }
        }
    }
}
