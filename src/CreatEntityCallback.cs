using Swift.Lib;

/// <summary>
/// Creates a container's child entity; Container falls back to DefaultCreateChildEntity on null.
/// </summary>
public delegate Entity CreatEntityCallback(Container container, string index, Dbase entityDB, bool isDirty);
