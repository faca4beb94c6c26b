/// <summary>
/// What a record belongs to; the caller hands it in.
/// </summary>
public interface IDataDomain {
	string DomainKey { get; }
	/// <summary> A record of this domain has become dirty. </summary>
	void AddDirtyObject(DataObject obj);
}
