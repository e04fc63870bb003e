/*
 * The ordered field list of a record, with lookup by name.
 */
using System.Collections.Generic;

namespace CaltaTro
{
	public class IsoRecordFieldsCollection : List<IsoRecordField>
	{
		public IsoRecordFieldsCollection(IEnumerable<IsoRecordField> fields): base(fields)
		{}

		public IsoRecordFieldsCollection() : base()
		{}

		/// <summary>
		/// Returns the values of every field with that name, in field order, or an empty list when
		/// none match.
		/// </summary>
		public List<string> this[string name]
		{
			get
			{
				var result = new List<string>();
				for (int i = 0; i < Count; i++)
				{
					var f = this[i];
					if (f.Name == name) result.Add(f.Value);
				}
				return result;
			}
		}
	}
}
