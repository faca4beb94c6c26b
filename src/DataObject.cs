/*
 * Keeps keyed attribute data, records which fields change, and hands those changes to registered
 * sync callbacks. A DataObject holds its values in a Dbase. When dirty marking is on, the first
 * Set or Remove creates a dirty-field Dbase and registers the object with its domain, and each
 * change records the new value, or null for a removal. Sync(index) passes the object, its full
 * data and the dirty fields to each routine registered under that index, then resets the dirty
 * state. Container owns a keyed set of Entity objects built through a creator callback, and
 * SubEntity is a nested Dbase whose writes mark its owner dirty.
 */
using System;
using System.Collections.Generic;
using Swift;
using Swift.Lib;

public abstract class IDirtyObject {
	/// <summary>
	/// Callback run by Sync; the last argument holds only the fields changed since the previous
	/// sync, and is null if nothing was marked dirty.
	/// </summary>
	public delegate void SyncRoutine(IDirtyObject d, Dbase db, Dbase dirtyFields);
	public const int MAX_SYNC_LENGTH = 3;
	/// <summary>
	/// One routine table per sync index 0 to 2, shared by every object and created on first
	/// registration; an index with no table is skipped by Sync.
	/// </summary>
	protected static Dictionary<string, SyncRoutine>[] syncRoutineDicArr = new Dictionary<string, SyncRoutine>[MAX_SYNC_LENGTH];
	/// <summary>
	/// Null means clean; otherwise it maps each changed field to its new value, with null marking a
	/// removed field.
	/// </summary>
	protected Dbase dirtyFields = null;
	public abstract void SetToDirty();
	public abstract void Sync(int syncIndex);
	public static void RegisterSyncRoutine(int syncIndex, string id, SyncRoutine syncRoutine) {
		if(syncIndex < 0 || syncIndex >= MAX_SYNC_LENGTH) throw new Exception(string.Format("not support more syncType {0}", syncIndex));
		if(syncRoutineDicArr[syncIndex] == null) syncRoutineDicArr[syncIndex] = new Dictionary<string, SyncRoutine>();
		// A duplicate id is only logged, and the next line replaces the earlier routine.
		if(syncRoutineDicArr[syncIndex].ContainsKey(id)) LogManager.Instance.Info("Duplicated {0} registerSyncRoutine", id);
		syncRoutineDicArr[syncIndex][id] = syncRoutine;
	}

	public static void UnregisterSyncRoutine(int syncIndex, string id) {
		if(syncIndex < 0 || syncIndex >= MAX_SYNC_LENGTH) throw new Exception(string.Format("not support more syncType {0}", syncIndex));
		if(syncRoutineDicArr[syncIndex] != null) syncRoutineDicArr[syncIndex].Remove(id);
	}

	public static void ClearSynRoutine(int syncIndex) {
		if(syncIndex < 0 || syncIndex >= MAX_SYNC_LENGTH) throw new Exception(string.Format("not support more syncType {0}", syncIndex));
		if(syncRoutineDicArr[syncIndex] != null) syncRoutineDicArr[syncIndex].Clear();
	}
}

public class DataObject : IDirtyObject {
	public const string NoIndex = null;
	/// <summary>
	/// db holds the tracked attributes; dbTemp holds values that never enter dirty tracking or
	/// sync.
	/// </summary>
	private Dbase db, dbTemp;
	protected IDataDomain domain;
	protected string index;
	private bool removed;
	///<summary> 是否有脏数据需要记录 </summary>
	protected readonly bool isMarkAsDirty;

	public bool IsInit { get; private set; }
	public IDataDomain Domain { get {return domain;} }
	public string Index { get {return index;} }
	public bool Removed { get {return removed;} }

	public DataObject(IDataDomain domain, string index = NoIndex, Dbase db = null, bool isMarkAsDirty = true) {
		this.domain = domain;
		this.index = index;
		dirtyFields = null;
		dbTemp = new Dbase();
		this.isMarkAsDirty = isMarkAsDirty;
		// A passed Dbase is stored by reference, so the caller and this object share the same
		// instance.
		if(db != null)
			this.db = db;
		else
			this.db = new Dbase();
	}

	/// <summary> 初始化函数 </summary>
	public virtual void Init() {
		IsInit = true;
	}

	public virtual Dbase GetDefaultDb() { return null; }

	/// <summary> 释放所有被这个对象引用的资源 </summary>
	public virtual void Dispose() { }

	/// <summary>
	/// Writes straight into db without marking any field dirty.
	/// </summary>
	public void ImportDbase(Dbase db) {
		this.db.ImportDbase(db);
	}

	public void CopyDbase(Dbase db) {
		this.db.CopyDbase(db);
	}

	/// <summary>
	/// Each entry goes through Set or Remove, so with dirty marking on every refreshed key is
	/// recorded; a null value deletes the key. Init runs last so it sees the updated data.
	/// </summary>
	public void Refresh(Dbase db) {
		foreach(var iter in db) {
			if(iter.Value == null)
				Remove(iter.Key);
			else
				Set(iter.Key, iter.Value);
		}
		Init();
	}

	/// <summary>
	/// Falls back to GetDefaultDb; the base returns null, so no defaults exist unless a subclass
	/// supplies them.
	/// </summary>
	protected virtual bool TryGetDefaultValue(string key, out object value) {
		var defaultDbase = GetDefaultDb();
		if(defaultDbase != null && defaultDbase.TryGetValue(key, out value)) return true;
		value = null;
		return false;
	}

	/// <summary>
	/// A stored key wins even when its value is null; a missing key falls back to the default
	/// table, then to default(T). The cast unboxes exactly, so a boxed long read as int throws.
	/// </summary>
	public virtual T Get<T>(string attribName) {
		if(!db.ContainsKey(attribName)) {
			object obj;
			if(TryGetDefaultValue(attribName, out obj)) {
				return (T)obj;
			}
			return default(T);
		}
		return (T)db.Query(attribName);
	}
	/// <summary>
	/// Returns the stored array itself when it is already T[], so writes to it bypass dirty
	/// tracking; any other IList is copied element by element into a new array.
	/// </summary>
	public T[] GetArray<T>(string key) {
		var value = Get<object>(key);
		if(value == null) return null;
		if(value is T[]) return (T[])value;
		var list = (System.Collections.IList)value;
		var ret = new T[list.Count];
		var i = 0;
		foreach(var v in list) {
			ret[i++] = (T)v;
		}
		return ret;
	}

	/// <summary>
	/// Unlike GetArray, reads db directly and ignores default values.
	/// </summary>
	public List<T> QueryList<T>(string key) {
		var value = db.Query(key);
		if(value == null) return null;
		if(value is List<T>) return (List<T>)value;
		var arrayValue = (System.Collections.IList)value;
		var ret = new List<T>(arrayValue.Count);
		foreach(var v in arrayValue) {
			ret.Add((T)v);
		}
		return ret;
	}
	public virtual void Set<T>(string name, T v) {
		// SetToDirty runs first because it creates dirtyFields before the write.
		if(isMarkAsDirty) {
			SetToDirty();
			dirtyFields[name] = v;
			db.Set(name, v);
		} else {
			SetWithoutDirty(name, v);
		}
	}

	/// <summary>
	/// Does nothing when the value is missing, not a T[], or the index is out of range; otherwise
	/// it writes in place and records the whole array as the dirty value.
	/// </summary>
	public void SetArray<T>(string key, int index, T value) {
		var listValue = Get<object>(key);
		if(listValue == null) return;
		if(listValue is T[]) {
			var list = (T[])listValue;
			if(index >=0 && index < list.Length) {
				list[index] = value;
				// With dirty marking off, the in-place write has already changed the stored array,
				// so nothing more is needed.
				if(!isMarkAsDirty) return;
				SetToDirty();
				dirtyFields[key] = list;
			}
		}
	}

	/// <summary>
	/// Same as SetArray, but accepts any IList, arrays included.
	/// </summary>
	public void SetList<T>(string key, int index, T value) {
		var listValue = Get<object>(key);
		if(listValue == null) return;
		if(listValue is System.Collections.IList) {
			var list = (System.Collections.IList)listValue;
			if(index >=0 && index < list.Count) {
				list[index] = value;
				if(!isMarkAsDirty) return;
				SetToDirty();
				dirtyFields[key] = list;
			}
		}
	}

	protected void SetWithoutDirty<T>(string attribName, T v) {
		db.Set(attribName, v);
	}

	public T GetTemp<T>(string name) {
		// For a primitive T a missing key yields default(T) instead of casting Query's result.
		if(!dbTemp.ContainsKey(name) && typeof(T).IsPrimitive) return default(T);
		return (T)dbTemp.Query(name);
	}
	public void SetTemp<T>(string name, T v) {
		dbTemp.Set(name, v);
	}

	/// <summary>
	/// The returned object is a separate Dbase filled by import; null once the object is marked
	/// removed.
	/// </summary>
	public virtual ReadOnlyDbase GetReadOnlyDbase () {
		if (removed) return null;
		return new ReadOnlyDbase(db);
	}

	public virtual void Remove(string attribName) {
		if(!isMarkAsDirty) { RemoveWithoutDirty(attribName); return; }
		SetToDirty();
		// Null in the dirty fields lets sync routines tell a deletion from a change.
		dirtyFields[attribName] = null;
		db.Remove(attribName);
	}
	public void RemoveWithoutDirty(string attribName) {
		db.Remove(attribName);
	}

	public void MarkSelfRemoved() {
		// A second call throws. Marking dirty with no field queues the object so the next Sync
		// still reports it, and routines can check Removed.
		if(removed) throw new Exception(string.Format("Entity {0} of player {1} was removed.", Index, domain.DomainKey));
		removed = true;

		SetToDirty();
	}

	public override void SetToDirty() {
		// dirtyFields also acts as the registered flag: the domain is told once per dirty period,
		// until Sync resets it.
		if(dirtyFields == null) {
			dirtyFields = new Dbase();
			if(Domain != null) Domain.AddDirtyObject(this);
		}
	}

	protected Dbase GetDbase() {
		return db;
	}

	public T GetOwner<T>() {
		if(domain is T) return (T)domain;
		return default(T);
	}

	public override void Sync (int syncIndex) {
		if(syncIndex < 0 || syncIndex >= MAX_SYNC_LENGTH) throw new Exception(string.Format("not support more syncType {0}", syncIndex));
		if(syncRoutineDicArr[syncIndex] != null) {
			foreach(var syncFunc in syncRoutineDicArr[syncIndex].Values) {
				syncFunc(this, db, dirtyFields);
			}
		}
		// Cleared even when no routine ran, so syncing one index also discards the changes for the
		// other indexes, and the next change registers with the domain again.
		dirtyFields = null;
	}

	public override string ToString() {
		if(dirtyFields != null) {
			// A leading asterisk shows unsynced changes.
			return string.Format("*{0}", db.ToString());
		} else {
			return db.ToString();
		}
	}
}

public class Container {
	public delegate bool CheckEntity(Entity entity);
	private IDataDomain domain;
	/// <summary>
	/// Maps each container key to its Entity.
	/// </summary>
	protected Dbase entities;
	protected CreatEntityCallback creator;

	public bool IsInit { get; private set; }
	public IDataDomain Domain { get { return domain; } }

	public Container(IDataDomain domain, CreatEntityCallback creator, Dbase db = null) {
		this.domain = domain;
		this.creator = creator;
		if(db != null) {
			entities = new Dbase(db.Count);
			ImportDbase(db);
		}
		else entities = new Dbase();
	}

	/// <summary>
	/// Initialises each child before flagging the container itself as initialised.
	/// </summary>
	public virtual void Init() {
		foreach(Entity entity in entities.Values) {
			entity.Init();
		}
		IsInit = true;
	}

	public virtual void Dispose() {
		foreach(Entity entity in entities.Values) {
			entity.Dispose();
		}
	}

	public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { return entities.GetEnumerator(); }
	public virtual ICollection<string> Keys { get { return entities.Keys; } }
	public virtual ICollection<object> Values { get { return entities.Values; } }
	public virtual int Count { get { return entities.Count; } }

	public void Remove(string index) {
		// A missing key or non-Entity value is ignored. The entry leaves the container before
		// MarkSelfRemoved, which throws if the entity was already removed.
		var entity = entities.Query(index) as Entity;
		if(entity == null)
			return;

		entities.Remove(index);
		entity.MarkSelfRemoved();
	}

	/// <summary>
	/// Drops the entry without marking the entity removed, so no sync reports the deletion.
	/// </summary>
	public void RemoveWithoutDirty(string index) {
		var entity = entities.Query(index) as Entity;
		if(entity == null) {
			LogManager.Instance.Warning("Not found entity {0} in container of owner {1}.", index, domain.DomainKey);
			return;
		}

		entities.Remove(index);
	}

	public void Clear() {
		// Marks each entity removed before emptying; if any was already removed the exception
		// leaves the container unchanged.
		foreach(Entity entity in entities.Values)entity.MarkSelfRemoved();
		entities.Clear();
	}

	/// <summary>
	/// Values that are not a Dbase reach the creator as null, and an existing key is replaced by
	/// the new entity.
	/// </summary>
	public void ImportDbase (Dbase db, bool isDirty = true) {
		foreach(KeyValuePair<string, object> entityKV in db) {
			CreateChildEntity(entityKV.Key, isDirty, entityKV.Value as Dbase);
		}
	}

	/// <summary>
	/// A non-null entry updates an existing entity in place or creates one; ImportDbase marks no
	/// fields, so SetToDirty forces the entity into the next sync. A null entry disposes and
	/// removes the entity.
	/// </summary>
	public virtual void Refresh(Dbase db) {
		foreach(var kv in db) {
			if(kv.Value != null) {
				var entity = Query(kv.Key);
				if(entity != null) {
					entity.ImportDbase(kv.Value as Dbase);
					entity.SetToDirty();
				} else {
					entity = New(kv.Key, kv.Value as Dbase);
				}
				entity.Init();
			} else {
				var entity = Query(kv.Key);
				if(entity != null) {
					entity.Dispose();
				}
				Remove(kv.Key);
			}
		}
	}

	/// <summary>
	/// Replaces any entity already at this index without marking the old one removed.
	/// </summary>
	public Entity New(string index, Dbase entityDB) {
		var entity = CreateChildEntity(index, true, entityDB);
		entity.SetToDirty();
		return entity;
	}

	public Entity NewEmptyEntity(string index) {
		var entity = CreateChildEntity(index, true, null);
		entity.SetToDirty();
		return entity;
	}

	public Dbase GetReadOnlyDbase() {
		Dbase ret = new Dbase(entities.Count);
		// Keys the result by each entity's Index rather than its container key.
		foreach(Entity entity in entities.Values) ret.Add(entity.Index, entity.GetReadOnlyDbase());
		return ret;
	}

	virtual protected Entity DefaultCreateChildEntity(string index, bool isDirty, Dbase entityDB) { return null; }
	private Entity CreateChildEntity(string index, bool isDirty = true, Dbase entityDB = null) {
		Entity entity = null;
		// The creator is tried first; DefaultCreateChildEntity is used when there is none or it
		// returns null, and even a null result is stored.
		if(creator != null) entity = creator(this, index, entityDB, isDirty);
		if(entity == null) entity = DefaultCreateChildEntity(index, isDirty, entityDB);
		entities.Set(index, entity);
		return entity;
	}

	public bool Contains(string index) { return entities.ContainsKey(index); }
	public Entity Query(string index) { return entities.Query(index) as Entity; }

	public Entity QueryOrNew(string index) {
		var entity = Query(index);
		if(entity == null) {
			entity = NewEmptyEntity(index);
		}
		return entity;
	}

	public T GetOwner<T>() {
		if(domain is T) return (T)domain;
		return default(T);
	}

	/// <summary>
	/// Must be overridden: the base throws, so every refresh payload built from this container
	/// fails without it.
	/// </summary>
	public virtual string RefreshKey { get { throw new Exception("this method must implement"); } }
	/// <summary>
	/// rKey names the container and rInfo maps each index to a snapshot of that entity.
	/// </summary>
	public Dbase GetRefreshDb() {
		return new Dbase {
			["rKey"] = RefreshKey,
			["rInfo"] = GetReadOnlyDbase()
		};
	}

	public Dbase GetRefreshDb(CheckEntity checkCallback) {
		Dbase data = new Dbase();
		foreach(Entity entity in entities.Values) {
			if(checkCallback(entity))
				data.Add(entity.Index, entity.GetReadOnlyDbase());
		}
		return new Dbase {
			["rKey"] = RefreshKey,
			["rInfo"] = data
		};
	}
}

public abstract class Entity : DataObject {
	private Container container;
	public Container Container { get { return container; } }
	public int DClass { get { return Get<int>("dclass"); } }

	public Entity(Container container, string index, Dbase db, bool isDirty):
	base(container == null ? null : container.Domain, index, db, isDirty) {
		this.container = container;
		this.index = index;
	}

	public Dbase GetRefreshDb() {
		Dbase info = new Dbase();
		info[index] = GetReadOnlyDbase();
		return new Dbase {
			["rKey"] = container.RefreshKey,
			["rInfo"] = info
		};
	}

	/// <summary>
	/// Copies db directly instead of going through GetReadOnlyDbase, so the data is included even
	/// after removal.
	/// </summary>
	public Dbase GetFixedRefresDb() {
		Dbase info = new Dbase();
		Dbase entity = new Dbase(GetDbase());
		info[index] = entity;
		return new Dbase {
			["rKey"] = container.RefreshKey,
			["rInfo"] = info
		};
	}

	public static Dbase GetRemovedRefreshDb(string refreshKey, string index) {
		Dbase info = new Dbase();
		// A null value under the index tells the receiver the entity was deleted, matching the
		// null branch of Container.Refresh.
		info[index] = null;
		return new Dbase {
			["rKey"] = refreshKey,
			["rInfo"] = info
		};
	}
}

/// <summary>
/// A Dbase stored inside an owner's field, whose write overrides push the change up to that owner.
/// </summary>
public abstract class SubEntity : Dbase {
	public string Index { get; protected set; }
	public DataObject Owner { get; set; }

	public T GetOwner<T>() {
		if(Owner is T owner) return owner;
		return default(T);
	}

	public SubEntity(string index = null, DataObject entity = null):base() {
		Index = index;
		Owner = entity;
	}

	public override void Set(string key, object value) {
		base.Set(key, value);
		SetToDirty();
	}

	public override void SetNum(string key, Float value) {
		base.SetNum(key, value);
		SetToDirty();
	}

	public override void SetString(string key, string value) {
		base.SetString(key, value);
		SetToDirty();
	}

	public override void SetInt(string key, int value) {
		base.SetInt(key, value);
		SetToDirty();
	}

	void SetToDirty() {
		if(Owner == null) return;
		// An Entity owner is queued without naming a field.
		if(Owner is Entity) {
			Owner.SetToDirty();
		} else {
			// Any other owner re-sets its field at Index to the same value, recording that field
			// as changed when the owner marks dirt.
			Owner.Set(Index, Owner.Get<object>(Index));
		}
	}
}
