/*
 * Holds one record as an ordered list of name-value fields, built by callers or from the native
 * object's current record. Equality and hashing follow the fields in order, and Validate checks
 * the names before a record is turned into a buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CaltaTro
{
	public class IsoRecord
	{
		readonly IsoRecordFieldsCollection _fields;

		public IsoRecord()
		{
			_fields = new IsoRecordFieldsCollection();
		}

		public IsoRecord(IEnumerable<IsoRecordField> fields)
		{
			_fields = new IsoRecordFieldsCollection(fields);
		}

		public IsoRecordFieldsCollection Fields { get { return _fields; } }

		internal static IsoRecord Current(BIsoWrap isoObj)
		{
			IList<IsoRecordField> result = new List<IsoRecordField>();
			// The field count is asked of the native object on each pass; SetCurRecord must
			// already point at the wanted record.
			for (int j = 0; j < isoObj.GetFieldCount(); ++j)
			{
				result.Add(new IsoRecordField(isoObj.GetFieldName(j), isoObj.GetFieldText(j)));
			}
			return new IsoRecord(result);
		}

		public override bool Equals(object other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			var record = other as IsoRecord;
			return Equals(record);
		}

		public bool Equals(IsoRecord otherRecord)
		{
			// Fields are compared pairwise in order, so the same fields in another order make the
			// records unequal.
			return !ReferenceEquals(null, otherRecord) && (ReferenceEquals(this, otherRecord) || otherRecord.Fields.SequenceEqual(Fields));
		}

		public override int GetHashCode()
		{
			// Combines the fields' hashes in order, so equal records hash alike.
			return _fields == null ? 0 : _fields.Aggregate(0, (hash, field) => unchecked(hash*397 ^ (field != null ? field.GetHashCode() : 0)));
		}

		public void Validate()
		{
			// After the empty check, all name errors are collected with their field index and
			// thrown together.
			if (!Fields.Any()) throw new EmptyFieldsException();
			var errors = new List<IsoRecordValidationError>();
			for (var i = 0; i < Fields.Count; i++)
			{
				var name = Fields[i].Name;
				var nameErrorType = ValidateFieldName(name);
				if (nameErrorType != null)
				{
					errors.Add(new IsoRecordValidationError(i, (IsoRecordValidationErrorType) nameErrorType));
				}
			}
			if (errors.Count > 0) throw new IsoRecordValidationFailedException(errors);
		}

		public static IsoRecordValidationErrorType? ValidateFieldName(string fieldName)
		{
			var result = default(IsoRecordValidationErrorType?);
			// Valid names are exactly three digits: "200" passes, while "20" or "2a0" give
			// WrongFieldName; null means valid.
			if (string.IsNullOrEmpty(fieldName))
			{
				result = IsoRecordValidationErrorType.EmptyFieldName;
			}
			else if (!Regex.IsMatch(fieldName, @"^\d{3}$"))
			{
				result = IsoRecordValidationErrorType.WrongFieldName;
			}
			return result;
		}
	}
}
