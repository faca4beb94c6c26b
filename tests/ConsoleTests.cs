/*
 * Exercises the command shell in two ways. One path swaps System.Console's input and output for
 * strings and starts the console as Main does; the other feeds lines to a CommandTarget subclass
 * bound to an in-memory Comm that collects its replies. The checks cover argument parsing,
 * defaults, abbreviations, help, error messages, code-compile mode and the exit command.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using TELVEREN;
using Xunit;

public class ConsoleTests
{
    class Shell : CommandTarget
    {
        public List<string> Code = new List<string>();

        public void cmd_com12_hello(int a, int b = 3)
        {
            SendToClient(string.Format("hello {0} {1}\n", a, b));
        }

        public void cmd_tell(string s)
        {
        }

        public void Go()
        {
        }

        /// <summary>
        /// Once 'cc on' is given, the test expects plain lines to arrive here instead of running as
        /// commands.
        /// </summary>
        protected override void RunCode(string command)
        {
            Code.Add(command);
        }
    }

    class Collector : CommandTarget.Comm
    {
        public StringBuilder Text = new StringBuilder();
        public bool Closed;

        public string GetName()
        {
            return "collector";
        }

        public void SendText(string text)
        {
            Text.Append(text);
        }

        public void Close()
        {
            Closed = true;
        }
    }

    /// <summary>
    /// Runs the console from the start's wiring on the given input until it has written the
    /// expected text, then a little longer.
    /// </summary>
    static string RunConsole(string input, string expected)
    {
        TextWriter oldOut = System.Console.Out;
        TextReader oldIn = System.Console.In;
        StringWriter output = new StringWriter();
        // Output is read under lock(writer), the object the synchronized wrapper serializes its
        // writes on, because the console may still be writing while the test reads.
        TextWriter writer = TextWriter.Synchronized(output);
        System.Console.SetIn(new StringReader(input));
        System.Console.SetOut(writer);
        try
        {
            Program.StartConsole();
            SpinWait.SpinUntil(() => { lock (writer) return output.ToString().Contains(expected); }, 5000);
            // The extra wait picks up what follows the expected text, such as the trailing 'Shell>
            // ' prompt that ConsoleEndsWithItsInput checks.
            Thread.Sleep(300);
            lock (writer) return output.ToString();
        }
        finally
        {
            System.Console.SetOut(oldOut);
            System.Console.SetIn(oldIn);
        }
    }

    [Fact]
    public void ConsoleAnswersCommandsUntilBye()
    {
        // The 'test 5' after 'bye' must leave no trace, since the EndsWith check requires the
        // output to stop at 'Bye.'.
        string output = RunConsole("help\ntest 4 x\nte 4\ncc\nbye\ntest 5\n", "Bye.");

        Assert.StartsWith("Shell> Command list:\n", output);
        Assert.Contains("test                : n s[=def] \n", output);
        Assert.EndsWith("Shell> n = 4, s = x\nShell> n = 4, s = def\nShell> CodeCompile:False\nShell> Bye.\n", output);
    }

    [Fact]
    public void ConsoleEndsWithItsInput()
    {
        Assert.Equal("Shell> n = 1, s = def\nShell> ", RunConsole("test 1\n", "def"));
    }

    [Fact]
    public void CommandRules()
    {
        Shell shell = new Shell();
        Collector comm = new Collector();
        shell.BindComm(comm);
        System.Func<string, string> run = line =>
        {
            comm.Text.Clear();
            shell.OnCommand(line);
            return comm.Text.ToString();
        };

        Assert.Equal("hello 4 5\n", run("com12 4 5"));
        Assert.Equal("hello 4 3\n", run("ch 4"));
        // cmd_tell gives 'te' a second candidate here, whereas the console's plain target resolves
        // 'te 4' to test.
        Assert.StartsWith("Ambguous command: te candidated: ", run("te 1"));
        Assert.Equal("Bad command: zz.\n", run("zz"));
        Assert.Contains("com12_hello         : a b[=3] \n", run("help"));
        Assert.Equal("Missed argument 1 for command: test.\n", run("test"));
        Assert.Equal("Too many arguments 3 to command: test.\n", run("test 1 2 3"));
        Assert.Equal("Bad int argument 1 for command: test, got x.\n", run("test x"));
        // The argument as typed is backslash, quote, backslash, x; each backslash takes the next
        // character literally, so s is a quote followed by x.
        Assert.Equal("n = 1, s = \"x\n", run("test 1 \\\"\\x"));

        run("cc on");
        Assert.Equal("", run("test 1"));
        Assert.Equal("CodeCompile:True\n", run("cc"));
        Assert.StartsWith("Command list:", run("help"));
        run("cc off");
        // Only 'test 1' was handed to RunCode: cc and help still answered while the mode was on,
        // and 'cc off' was not recorded either.
        Assert.Equal(new[] { "test 1" }, shell.Code);
        Assert.Equal("n = 1, s = def\n", run("test 1"));
        Assert.Equal("Bye.\n", run("."));
        Assert.True(comm.Closed);
    }
}
