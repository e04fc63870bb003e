/*
 * Enumerates two kinds of record validation error, both about field names.
 */
namespace CaltaTro
{
    public enum IsoRecordValidationErrorType
    {
	    EmptyFieldName,
	    WrongFieldName
    }
}
