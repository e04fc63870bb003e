/*
 * Names one failed field: its index in the record and why its name was rejected.
 */
namespace CaltaTro
{
	public class IsoRecordValidationError
	{
		public int FieldIndex { get; private set; }
		public IsoRecordValidationErrorType Type { get; private set; }

		public IsoRecordValidationError(int fieldIndex, IsoRecordValidationErrorType type)
		{
			FieldIndex = fieldIndex;
			Type = type;
		}
	}
}
