/*
 * Walks the collection by index and fetches each record through its indexer as it advances. Count
 * is checked at every step, so edits made during enumeration change where it stops; Reset rewinds
 * the index only.
 */
using System.Collections;
using System.Collections.Generic;

namespace CaltaTro
{
	class IsoRecordEnumerator : IEnumerator<IsoRecord>
	{
		readonly IsoRecordCollection _collection;
		int _currentIndex;

		public IsoRecordEnumerator(IsoRecordCollection collection)
		{
			_collection = collection;
			_currentIndex = -1;
			Current = null;
		}

		public IsoRecord Current { get; private set; }
		
		void System.IDisposable.Dispose() { }

		object IEnumerator.Current { get { return Current; } }

		public bool MoveNext()
		{
			if (++_currentIndex >= _collection.Count) return false;
			Current = _collection[_currentIndex];
			return true;
		}

		public void Reset()
		{
			_currentIndex = -1;
		}
	}
}
