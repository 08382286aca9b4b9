/*
 * The fields of one C++ record initializer as name and value pairs, in the order they were added;
 * written with a collection initializer, and extended by adding more pairs.
 */
using System.Collections;
using System.Collections.Generic;

namespace Unity.IL2CPP.Metadata
{
    public class FieldInitializers : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _fields = new List<KeyValuePair<string, object>>();

        public void Add(string name, object value)
        {
            _fields.Add(new KeyValuePair<string, object>(name, value));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
