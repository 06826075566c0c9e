using System.Collections;
using System.Collections.Generic;

namespace Privoza.Facilities
{
    /// <summary>
    /// One row of a result: the columns are filled through IDictionary and read as row.column,
    /// where a missing column reads as string.Empty like any Dynamic. The dictionary members are
    /// explicit, so no column name is hidden by a property.
    /// </summary>
    public class DBRow : Dynamic, IDictionary<string, object>
    {
        object IDictionary<string, object>.this[string key] { get => Store[key]; set => Store[key] = value; }

        ICollection<string> IDictionary<string, object>.Keys => Store.Keys;

        ICollection<object> IDictionary<string, object>.Values => Store.Values;

        int ICollection<KeyValuePair<string, object>>.Count => Store.Count;

        bool ICollection<KeyValuePair<string, object>>.IsReadOnly => Store.IsReadOnly;

        void IDictionary<string, object>.Add(string key, object value) => Store.Add(key, value);

        void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item) => Store.Add(item);

        void ICollection<KeyValuePair<string, object>>.Clear() => Store.Clear();

        bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item) => Store.Contains(item);

        bool IDictionary<string, object>.ContainsKey(string key) => Store.ContainsKey(key);

        void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => Store.CopyTo(array, arrayIndex);

        bool IDictionary<string, object>.Remove(string key) => Store.Remove(key);

        bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item) => Store.Remove(item);

        bool IDictionary<string, object>.TryGetValue(string key, out object value) => Store.TryGetValue(key, out value);

        IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator() => Store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Store.GetEnumerator();
    }
}
