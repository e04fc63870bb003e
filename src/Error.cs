/*
 * Pairs a record index with the message of the exception raised while reading it; equality
 * compares both.
 */
using System;

namespace CaltaTro
{
	public class Error : IEquatable<Error>
	{
		public int RecordNumber;
		public string Message;

		public Error(int recordNumber, string message)
		{
			RecordNumber = recordNumber;
			Message = message;
		}

		public bool Equals(Error other)
		{
			return Message == other.Message && RecordNumber == other.RecordNumber;
		}
	}
}
