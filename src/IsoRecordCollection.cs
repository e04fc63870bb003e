/*
 * Presents the native file's records as an editable list without editing the native records.
 * Inserted records sit in _insertions under their current index, and _displacements maps ranges of
 * current indexes to original ones. Insert and RemoveAt rebuild both, and a read either returns an
 * inserted record or moves the native cursor to the mapped original.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CaltaTro
{
	public class IsoRecordCollection : IList<IsoRecord>
	{
		/// <summary>
		/// Keyed by current index; each value holds from its key up to the next key, and original
		/// index equals current index plus that value. The last value equals original count minus
		/// current count.
		/// </summary>
		SortedDictionary<int, int> _displacements = new SortedDictionary<int, int>();
		readonly Dictionary<int, IsoRecord> _insertions = new Dictionary<int, IsoRecord>();
		readonly BIsoWrap _isoObj;
		/// <summary>
		/// -1 means not yet read from the native object; an empty collection starts at 0.
		/// </summary>
		int _originalCount = -1;

		public IsoRecordCollection(BIsoWrap isoObj, bool empty)
		{
			_isoObj = isoObj;
			if (empty) _originalCount = 0;
		}

		public int IndexOf(IsoRecord record)
		{
			for (int i = 0; i < Count; i++)
			{
				if (this[i].Equals(record)) return i;
			}
			return -1;
		}

		public void Insert(int index, IsoRecord record)
		{
			// Insertions at or after index shift up, highest first so that no key collides with
			// one not yet moved.
			foreach (var key in from i in _insertions.Keys
			                    where i >= index
			                    orderby i descending
			                    select i) MoveInsertion(key, key+1);
			_insertions[index] = record;
			var newDisplacements = new SortedDictionary<int, int>();
			foreach (var key in _displacements.Keys)
			{
				if (key >= index) newDisplacements[key + 1] = Displacement(key) - 1;
				else newDisplacements[key] = _displacements[key];
			}
			// With 5 originals and no edits, Insert(2) adds key 3 with value -1, so Count is 6,
			// index 2 is the new record and index 3 maps to original 2.
			newDisplacements[index + 1] = Displacement(index) - 1;
			_displacements = newDisplacements;
		}

		public void RemoveAt(int index)
		{
			if (index >= Count) throw new System.IndexOutOfRangeException();
			if (_insertions.ContainsKey(index)) _insertions.Remove(index);
			var newDispl = new SortedDictionary<int, int>();
			foreach (var key in _displacements.Keys)
			{
				if (key > index) newDispl[key - 1] = Displacement(key) + 1;
				else newDispl[key] = _displacements[key];
			}
			// With 5 originals and no edits, RemoveAt(1) adds key 1 with value 1, so Count is 4
			// and index 1 maps to original 2.
			newDispl[index] = Displacement(index + 1) + 1;
			_displacements = newDispl;
			foreach (var key in from i in _insertions.Keys
			                    where i >= index
			                    orderby i
			                    select i) MoveInsertion(key, key - 1);
		}

		/// <summary>
		/// Returns the value of the greatest key not above index, or 0 when no key is that low.
		/// </summary>
		int Displacement(int index)
		{
			int key = 0;
			foreach (var i in _displacements.Keys)
			{
				if (i > index) break;
				key = i;
			}
			if (!_displacements.ContainsKey(key)) return 0;
			return _displacements[key];
		}

		void MoveInsertion(int indexToChange, int newIndex)
		{
			var record = _insertions[indexToChange];
			_insertions.Remove(indexToChange);
			_insertions.Add(newIndex, record);
		}

		public IsoRecord this[int index]
		{
			get { return DoForRecord(index, i => i, IsoRecord.Current); }
			set
			{
				RemoveAt(index);
				Insert(index, value);
			}
		}

		public void Add(IsoRecord record)
		{
			Insert(Count, record);
		}

		public void Clear()
		{
			for (int i = Count; i > 0; i--) RemoveAt(0);
		}

		public bool Contains(IsoRecord record)
		{
			return IndexOf(record) != -1;
		}

		public void CopyTo(IsoRecord[] array, int arrayIndex)
		{
			for (int i = 0; i < Count; i++) array[i + arrayIndex] = this[i];
		}

		public int Count { get { return OriginalCount - MaxDisplacement; } }

		int MaxDisplacement
		{ 
			get { return _displacements.Count > 0 ? _displacements.Last().Value : 0; } 
		}

		int OriginalCount
		{
			get { return _originalCount < 0 ? (_originalCount = _isoObj.GetRecordCount()) : _originalCount; }
		}
		
		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool IsDirty
		{
			get { return _insertions.Count > 0 || MaxDisplacement > 0; }
		}

		public bool Remove(IsoRecord record)
		{
			var index = IndexOf(record);
			if (index < 0) return false;
			RemoveAt(index);
			return true;
		}

		public IEnumerator<IsoRecord> GetEnumerator()
		{
			return new IsoRecordEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new IsoRecordEnumerator(this);
		}

		public string IsoBuffer(int index)
		{
			return DoForRecord(index, NewIsoBuffer, o => o.GetIsoBuffer());
		}

		T DoForRecord<T>(int index, 
			System.Func<IsoRecord, T> doForInsertion, 
			System.Func<BIsoWrap, T> doForOriginalRecord)
		{
			// Inserted records go to the first function; for others the shared native cursor moves
			// before the second function reads from it.
			if (_insertions.ContainsKey(index)) return doForInsertion(_insertions[index]);
			_isoObj.SetCurRecord(NewIndexToOld(index));
			return doForOriginalRecord(_isoObj);
		}

		public string NewIsoBuffer(IsoRecord record)
		{
			// A temporary native object with no file builds the buffer; Validate runs before any
			// field is added, and the using block closes the object.
			using (var isoWrap = new BIsoWrap())
			{
				_isoObj.CopySeparatorsTo(isoWrap);
				record.Validate();
				foreach (var field in record.Fields) isoWrap.AddField(field.Name, field.Value);
				return isoWrap.GetIsoBuffer();
			}
		}

		/// <summary>
		/// Collects the indexes of records where the name occurs more than once; records that throw
		/// are skipped.
		/// </summary>
		public IList<int> Multivalued(string name)
		{
			var result = new List<int>();
			for (int i = 0; i < Count; i++)
			{
				try
				{
					var rec = this[i];
					if (rec.Fields[name].Count > 1) result.Add(i);
				}
				catch {}
			}
			return result;
		}

		int NewIndexToOld(int i)
		{
			return i + Displacement(i);
		}
	}
}
