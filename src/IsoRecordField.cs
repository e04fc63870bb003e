/*
 * An immutable name-value pair used as one field of a record.
 */
namespace CaltaTro
{
	public class IsoRecordField
	{
		public IsoRecordField(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public string Value { get; private set; }

		#region Equals implementation block

		public bool Equals(IsoRecordField other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			return Equals(other.Name, Name) && Equals(other.Value, Value);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Only objects of exactly this type can be equal, so an instance of a subclass never
			// equals a field.
			return obj.GetType() == typeof (IsoRecordField) && Equals((IsoRecordField) obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Combines the two strings' hashes with factor 397, taking null as 0, in line with
				// the Name-and-Value equality.
				return ((Name != null ? Name.GetHashCode() : 0)*397) ^ (Value != null ? Value.GetHashCode() : 0);
			}
		}

		#endregion
	}
}
