/*
 * Checks that CsScriptShellIOS gets script objects from its provider, by file for RunScript and by
 * name for Call. It then invokes the named method on them with the given arguments.
 */
using Swift;
using Xunit;

public class ScriptShellTests
{
    public class Script
    {
        public int Add(int a, int b)
        {
            return a + b;
        }

        public string Greet(string who)
        {
            return "hello " + who;
        }
    }

    class Provider : IScriptObjectProvider
    {
        public ICsScriptShell CsScriptShell { get; set; }
        public string Asked;

        public object GetByFile(string f)
        {
            Asked = f;
            return new Script();
        }

        public object GetByName(string name)
        {
            Asked = name;
            return new Script();
        }
    }

    [Fact]
    public void RunsScriptFunctionsThroughTheProvider()
    {
        CsScriptShellIOS shell = new CsScriptShellIOS();
        Provider first = new Provider();
        Provider second = new Provider();
        shell.SP = first;

        Assert.Equal(5, shell.RunScript("file.cs", "Add", 2, 3));
        Assert.Equal("file.cs", first.Asked);
        Assert.Equal("hello x", shell.Call("greeter", "Greet", "x"));
        Assert.Equal("greeter", first.Asked);

        // Swapping the provider clears the old one's back-reference and points the new one's at
        // the shell.
        shell.SP = second;
        Assert.Null(first.CsScriptShell);
        Assert.Same(shell, second.CsScriptShell);
    }
}
