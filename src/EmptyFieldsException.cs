/*
 * Thrown by IsoRecord.Validate when a record has no fields; its message is fixed.
 */
using System;

namespace CaltaTro
{
	public class EmptyFieldsException: Exception
	{
		public override string Message
		{
			get
			{
				return "IsoRecord.Fields cannot be empty";
			}
		}
	}
}
