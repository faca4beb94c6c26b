/*
 * Dbase snapshot filled from another Dbase's entries at construction.
 */
using Swift.Lib;

public class ReadOnlyDbase: Dbase {
	public ReadOnlyDbase(Dbase db) : base() {
		ImportDbase(db);
	}
}
