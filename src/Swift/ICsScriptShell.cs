/*
 * Three script calls, each given a function name and arguments, each returning an object.
 */
namespace Swift
{
    public interface ICsScriptShell
    {
        object RunScriptA(string f, string fun, object[] args);

        object RunScript(string f, string fun, params object[] args);

        object Call(string scriptObjectName, string fun, params object[] args);
    }
}
