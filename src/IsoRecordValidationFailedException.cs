/*
 * Carries every name error that IsoRecord.Validate found, in one exception.
 */
using System;
using System.Collections.Generic;

namespace CaltaTro
{
	public class IsoRecordValidationFailedException : Exception
	{
		public List<IsoRecordValidationError> Errors { get; private set; }

		public IsoRecordValidationFailedException(List<IsoRecordValidationError> errors)
		{
			Errors = errors;
		}
	}
}
