namespace Swift
{
    /// <summary>
    /// Finds script objects by file or by name; the caller hands it in.
    /// </summary>
    public interface IScriptObjectProvider
    {
        ICsScriptShell CsScriptShell { get; set; }

        object GetByFile(string f);

        object GetByName(string name);
    }
}
