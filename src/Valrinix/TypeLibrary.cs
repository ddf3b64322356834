/*
 * Wraps a string-keyed dictionary whose Find returns the type's default, such as null, for a
 * missing key rather than throwing.
 */
using System.Collections.Generic;

namespace Valrinix {
	public class DictionaryPlus<TKey, TValue> : Dictionary<TKey, TValue> {
		public TValue Find(TKey key) {
			TValue val = default(TValue);
			// TryGetValue sets val to default on a miss.
			TryGetValue(key, out val);
			return val;
		}
	}
	
	public class TypeLibrary<T>
	{
		public int Count {
			get { return _library.Count; } 
		}
		
		public void Add(string key, T value) {
			// Dictionary.Add throws on a duplicate key.
			_library.Add(key, value);
		}
		
		public bool Remove(string key) {
			return _library.Remove(key);
		}
		
		public void Clear() {
			_library.Clear();
		}
		
		public bool Contains(string key) {
			return _library.ContainsKey(key);
		}
		
		public T Find(string key) {
			return _library.Find(key);
		}
		
		private DictionaryPlus<string, T> _library = new DictionaryPlus<string, T>();
	}
}
