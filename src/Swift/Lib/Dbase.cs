using System.Collections.Generic;
using System.Linq;

namespace Swift.Lib
{
    /// <summary>
    /// The string-to-object field set of records, RPC messages and the JSON formats.
    /// </summary>
    public class Dbase : Dictionary<string, object>
    {
        public Dbase()
        {
        }

        public Dbase(int capacity) : base(capacity)
        {
        }

        public Dbase(uint capacity) : base((int)capacity)
        {
        }

        public Dbase(Dbase db) : base(db)
        {
        }

        /// <summary>
        /// The value, or null when the key is missing.
        /// </summary>
        public object Query(string key)
        {
            object value = null;
            TryGetValue(key, out value);
            return value;
        }

        public virtual void Set(string key, object value)
        {
            this[key] = value;
        }

        public virtual void SetNum(string key, Float value)
        {
            this[key] = value;
        }

        public virtual void SetString(string key, string value)
        {
            this[key] = value;
        }

        public virtual void SetInt(string key, int value)
        {
            this[key] = value;
        }

        /// <summary>
        /// Merges: each field of db is set here, the others stay.
        /// </summary>
        public void ImportDbase(Dbase db)
        {
            foreach (KeyValuePair<string, object> kv in db)
            {
                Set(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Makes this a copy of db's fields.
        /// </summary>
        public void CopyDbase(Dbase db)
        {
            Clear();
            ImportDbase(db);
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", this.Select(kv => kv.Key + ": " + kv.Value)) + "}";
        }
    }
}
