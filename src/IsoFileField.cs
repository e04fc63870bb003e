/*
 * Describes one field name in a file scheme: whether some record repeats it and the length of its
 * longest value.
 */
namespace CaltaTro
{
	public class IsoFileField
	{
		public string Name;
		public bool IsMultiValued;
		public int Size;

		public IsoFileField(string name, bool isMultiValued)
		{
			Name = name;
			IsMultiValued = isMultiValued;
		}

		public IsoFileField(string name, bool isMultiValued, int size)
		{
			Name = name;
			IsMultiValued = isMultiValued;
			Size = size;
		}

	}
}
