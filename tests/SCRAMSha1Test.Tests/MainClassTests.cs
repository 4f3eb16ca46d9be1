/*
 * Checks the console program's menu: input "t" runs the test-vector exchange and prints both
 * authentication results, while other input starts neither the exchange nor the server and ends on
 * the closing prompt. RunMain swaps Console.In and Console.Out for in-memory ones, invokes the
 * entry point of the assembly holding SCRAMSha1TestServer, and restores the console afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace SCRAMSha1Test.Tests
{
    public class MainClassTests
    {
        // Runs the program's Main with the given console input and gives what it printed.
        static string RunMain(string input)
        {
            TextReader _in = Console.In;
            TextWriter _out = Console.Out;
            StringWriter _output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(_output);
            try
            {
                // Reflection wraps any exception thrown by Main in a TargetInvocationException;
                // the finally block restores the console either way.
                typeof(SCRAMSha1TestServer).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetIn(_in);
                Console.SetOut(_out);
            }
            return _output.ToString();
        }

        [Fact]
        public void MenuRunsTheTestVectorsOnTAndNothingOnOtherInput()
        {
            string _output = RunMain("t\n\n");
            Assert.Contains("Is Client Authenticated?: True", _output);
            Assert.Contains("Is Server Authenticated?: True", _output);

            _output = RunMain("x\n\n");
            Assert.DoesNotContain("Client First Message", _output);
            Assert.DoesNotContain("Server started", _output);
            Assert.EndsWith("Press enter to close application" + Environment.NewLine, _output);
        }
    }
}
