/*
 * A list of scheme fields looked up by name; the string indexer returns the first match, or null
 * when absent.
 */
using System.Collections.Generic;
using System.Linq;

namespace CaltaTro
{
	public class IsoFileScheme : List<IsoFileField>
	{
		public bool ContainsField(string name)
		{
			return this.Any(field => field.Name == name);
		}

		public IsoFileField this[string name]
		{ get { return this.FirstOrDefault(field => field.Name == name); }}
	}
}
