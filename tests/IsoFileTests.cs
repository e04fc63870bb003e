/*
 * Checks IsoFile end to end: records are saved, loaded back and compared by content. The Records
 * collection is used as a list (index, copy, insert, remove, clear) whose edits mark the file
 * dirty. The tests also cover separators other than \x1E and \x1D, field-name validation and
 * damaged records, which are listed and also stop a save. Scheme, Search and Multivalued are shown
 * on small files built from the records A, B, C and X.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CaltaTro.Tests
{
	public class IsoFileTests : TempFolderTests
	{
		static readonly IsoRecord A = Record("200", "Война и мир", "700", "Толстой");
		static readonly IsoRecord B = Record("200", "War and Peace");
		static readonly IsoRecord C = Record("200", "Anna", "200", "Karenina");
		static readonly IsoRecord X = Record("010", "Inserted");

		[Fact]
		public void RecordsWrittenAndLoadedComeBackTheSame()
		{
			var path = Write(A, B);
			using (var file = IsoFile.Load(path))
			{
				Assert.Equal(2, file.Records.Count);
				Assert.Equal("700", file.Records[0].Fields[1].Name);
				Assert.Equal("Толстой", file.Records[0].Fields[1].Value);
				// The Fields indexer by tag gives every value stored under that tag.
				Assert.Equal(new[] { "Толстой" }, file.Records[0].Fields["700"]);
				Assert.Equal(new[] { A, B }, file.Records.Select(r => r));
				Assert.Equal(1, file.Records.IndexOf(B));
				// A loaded record equals A and hashes the same, so the set holds a single item.
				Assert.Single(new HashSet<IsoRecord> { file.Records[0], A });
				Assert.DoesNotContain(X, file.Records);
				var array = new IsoRecord[3];
				// Copying at offset 1 leaves slot 0 as null.
				file.Records.CopyTo(array, 1);
				Assert.Equal(new[] { null, A, B }, array);
				Assert.Contains("out of range", Assert.Throws<Exception>(() => file.Records[2]).Message);
			}
			// The native reader opened on the same path gives null for field 0 when no other call
			// has been made.
			using (var native = new BIsoWrap(path)) Assert.Null(native.GetFieldText(0));
		}

		[Fact]
		public void FileWithOtherSeparatorsIsWrittenAndRead()
		{
			var path = NewPath();
			using (var file = new IsoFile('#', '\n'))
			{
				file.Records.Add(A);
				file.Records.Add(B);
				file.Save(path, p => { });
			}
			// With '\n' as the record separator, each record ends a line, so two records give two
			// lines.
			Assert.Equal(2, File.ReadAllLines(path).Length);
			using (var file = IsoFile.Load(path, '#', '\n'))
			{
				Assert.Equal(new[] { A, B }, file.Records.ToArray());
			}
		}

		[Fact]
		public void RecordsWithBadTagsOrNoFieldsAreRefusedOnSave()
		{
			using (var file = new IsoFile())
			{
				// "20", "" and "2a0" are refused, while "200" passes. Save wraps the validation
				// exception as the InnerException of a plain Exception.
				file.Records.Add(Record("20", "x", "", "y", "200", "z", "2a0", "w"));
				var failed = Assert.IsType<IsoRecordValidationFailedException>(
					Assert.Throws<Exception>(() => file.Save(NewPath(), p => { })).InnerException);
				Assert.Equal(new[] { 0, 1, 3 }, failed.Errors.Select(e => e.FieldIndex));
				Assert.Equal(new[] { IsoRecordValidationErrorType.WrongFieldName, IsoRecordValidationErrorType.EmptyFieldName, IsoRecordValidationErrorType.WrongFieldName },
					failed.Errors.Select(e => e.Type).ToArray());
				// A record with no fields fails with its own exception type.
				file.Records[0] = new IsoRecord();
				Assert.IsType<EmptyFieldsException>(Assert.Throws<Exception>(() => file.Save(NewPath(), p => { })).InnerException);
			}
			Assert.Null(IsoRecord.ValidateFieldName("200"));
		}

		[Fact]
		public void EditsOfALoadedFileAreSavedElsewhere()
		{
			using (var file = IsoFile.Load(Write(A, B, C)))
			{
				Assert.False(file.IsDirty);
				// Trace: A,B,C becomes A,X,B,C after the insert, then A,X,C after RemoveAt(2),
				// then B,X,C once index 0 is set to B.
				file.Records.Insert(1, X);
				file.Records.RemoveAt(2);
				file.Records[0] = B;
				Assert.True(file.IsDirty);
				Assert.Equal(new[] { B, X, C }, file.Records.ToArray());
				var saved = NewPath();
				var reports = new List<int>();
				// The progress callback takes ints, and at least one report arrives.
				file.Save(saved, reports.Add);
				Assert.NotEmpty(reports);
				var only = NewPath();
				// From B,X,C, SaveOnly of 0 and 2 writes B,C, and SaveExcept of 0 writes X,C.
				file.SaveOnly(only, new[] { 0, 2 }, p => { });
				var except = NewPath();
				file.SaveExcept(except, new[] { 0 }, p => { });
				// These edits come after the saves, and the check at the end shows they do not
				// reach the saved files.
				Assert.True(file.Records.Remove(X));
				Assert.Equal(new[] { B, C }, file.Records.ToArray());
				file.Records.Clear();
				Assert.Empty(file.Records);
				Assert.Equal(new[] { B, X, C }, IsoFile.Load(saved).Records.ToArray());
				Assert.Equal(new[] { B, C }, IsoFile.Load(only).Records.ToArray());
				Assert.Equal(new[] { X, C }, IsoFile.Load(except).Records.ToArray());
			}
		}

		[Fact]
		public void SavingOverTheSourceFileReopensTheNewFile()
		{
			var path = NewPath();
			// A default file is rewritten with '#' between fields and '\n' between records.
			File.WriteAllText(path, File.ReadAllText(Write(A, B), Cp1251).Replace('\x1E', '#').Replace('\x1D', '\n'), Cp1251);
			using (var file = IsoFile.Load(path, '#', '\n'))
			{
				file.Records.RemoveAt(0);
				file.Records.Add(C);
				// After saving over its own source, the file is clean again, keeps its records and
				// reloads as B,C.
				file.Save(path, p => { });
				Assert.False(file.IsDirty);
				Assert.Equal(new[] { B, C }, file.Records.ToArray());
			}
			Assert.Equal(new[] { B, C }, IsoFile.Load(path, '#', '\n').Records.ToArray());
		}

		[Fact]
		public void DamagedRecordIsListedAndLeftOutAndStopsASave()
		{
			// The damaged record is at index 1, between two copies of C.
			using (var file = IsoFile.Load(WriteWithDamagedRecord(C, C)))
			{
				var error = Assert.Single(file.Check(p => { }));
				Assert.Equal(1, error.RecordNumber);
				Assert.Contains("damaged", error.Message);
				List<Error> errors;
				// "anna" matches "Anna" regardless of case in records 0 and 2, and the damaged
				// record is reported in errors.
				Assert.Equal(new[] { 0, 2 }, file.Search("anna", "", out errors, p => { }).Select(r => r.RecordNumber));
				Assert.Equal(1, Assert.Single(errors).RecordNumber);
				Assert.Equal(new[] { "200" }, file.Scheme.Select(f => f.Name));
				Assert.Equal(new[] { 0, 2 }, file.Records.Multivalued("200"));
				// The message starts with a prefix that carries the damaged record's number, 1.
				Assert.StartsWith("Запись № 1 ", Assert.Throws<Exception>(() => file.Save(NewPath(), p => { })).Message);
			}
		}

		[Fact]
		public void SchemeMarksRepeatedTagsAndKeepsTheLongestText()
		{
			using (var file = IsoFile.Load(Write(A, B, C)))
			{
				var scheme = file.GetScheme(p => { });
				Assert.Equal(new[] { "200", "700" }, scheme.Select(f => f.Name));
				Assert.True(scheme["200"].IsMultiValued);
				// The longest text under tag 200 is "War and Peace" (13), longer than "Война и
				// мир" (11) and "Karenina" (8).
				Assert.Equal("War and Peace".Length, scheme["200"].Size);
				Assert.False(scheme["700"].IsMultiValued);
				Assert.False(file.Scheme.ContainsField("010"));
			}
		}

		[Fact]
		public void SearchIgnoresCaseAndAnEmptyKeySearchesEveryField()
		{
			using (var file = IsoFile.Load(Write(A, B, C)))
			{
				List<Error> errors;
				var results = file.Search("ТОЛСТОЙ", "", out errors, p => { });
				Assert.Equal(0, Assert.Single(results).RecordNumber);
				Assert.Equal(new[] { 1 }, results[0].FieldNumbers);
				// The key "200" limits the search to that tag, so the 700 value is not found.
				Assert.Empty(file.Search("толстой", "200", out errors, p => { }));
				// "Karenina" is field 1 of record C.
				Assert.Equal(new[] { 1 }, Assert.Single(file.Search("karenina", "200", out errors, p => { })).FieldNumbers);
				Assert.Empty(errors);
			}
		}

		[Fact]
		public void MultivaluedGivesTheRecordsInWhichTheTagRepeats()
		{
			using (var file = IsoFile.Load(Write(C, A, C)))
			{
				// C at records 0 and 2 repeats tag 200, while A has it only once.
				Assert.Equal(new[] { 0, 2 }, file.Records.Multivalued("200"));
			}
		}
	}
}
