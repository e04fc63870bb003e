/*
 * Adds a shorthand that sorts a sequence by the default comparer of its own elements.
 */
using System.Collections.Generic;
using System.Linq;

namespace CaltaTro
{
	static class EnumerableExtensions
	{
		public static IOrderedEnumerable<T> OrderAscending<T>(this IEnumerable<T> l)
		{
			return l.OrderBy(o => o);
		}
	}
}
