/*
 * Checks the CaltaTro class, which opens a file written by TempFolderTests.Write and then serves
 * one record at a time. Setting nCurRecord picks the record that the field readers, the edit calls
 * and the buffers work on. The file-wide calls (check, search, scheme, multivalued list) walk
 * every record and report damaged ones apart. Saving goes through a StreamWriter in code page
 * 1251, and the output is read back with IsoFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Xunit;

namespace CaltaTro.Tests
{
	public class CaltaTroTests : TempFolderTests
	{
		static readonly IsoRecord A = Record("200", "Война и мир", "700", "Толстой");
		/// <summary>
		/// Tag 200 appears three times and "a" twice, so the all-values, distinct and concatenated
		/// readers each give a different result.
		/// </summary>
		static readonly IsoRecord B = Record("200", "a", "700", "x", "200", "b", "200", "a");

		static CaltaTro Open(string path)
		{
			var file = new CaltaTro();
			file.Open(path);
			return file;
		}

		/// <summary>
		/// The records are copied to an array before the file is disposed, so callers can still use
		/// them afterwards.
		/// </summary>
		static IsoRecord[] Load(string path)
		{
			using (var file = IsoFile.Load(path)) return file.Records.ToArray();
		}

		[Fact]
		public void OpenReadsRecordsAndClose()
		{
			var file = Open(Write(A, B));
			Assert.Equal(2, file.nRecordCount);
			// A record has to be made current before any field reader is used. Record 0 is A,
			// whose field 1 is tag 700.
			file.nCurRecord = 0;
			Assert.Equal(0, file.nCurRecord);
			Assert.Equal(2, file.nFieldCount);
			Assert.Equal("700", file.get_sFieldName(1));
			Assert.Equal("Толстой", file.get_sFieldText(1));
			// Index 2 is past A's two fields, and the reader gives null for it rather than
			// throwing.
			Assert.Null(file.get_sFieldText(2));
			Assert.Equal(new[] { new[] { "200", "Война и мир" }, new[] { "700", "Толстой" } }, file.GetCurRecordArrays());
			Assert.Equal(0, file.nErrorCode);
			Assert.Equal("", file.sErrorText);
			file.Close();
			// A second Close is expected not to throw.
			file.Close();
		}

		[Fact]
		public void OpenOfAFileThatCannotBeReadThrows()
		{
			// NewPath only names a file and does not create it, so the path points at nothing.
			Assert.Contains("Cannot read", Assert.Throws<Exception>(() => Open(NewPath())).Message);
		}

		[Fact]
		public void FieldReadersOnARepeatedTag()
		{
			var file = Open(Write(B));
			file.nCurRecord = 0;
			Assert.Equal(new[] { "a", "b", "a" }, file.GetFieldsByName("200"));
			Assert.Equal(new[] { "a", "b" }, file.GetDistinctFieldsByName("200"));
			// Each value is prefixed by a space, so the three values give " a b a".
			Assert.Equal(" a b a", file.GetConcatenatedFieldsByName("200"));
			Assert.Equal(new[] { "a", "b", "a" }, file.GetFieldsByNameStringCollection("200").Cast<string>());
			// The first match is returned, and null is returned when the tag is absent.
			Assert.Equal("a", file.GetSingleFieldByName("200"));
			Assert.Null(file.GetSingleFieldByName("900"));
		}

		[Fact]
		public void DamagedRecordOrANumberPastTheEndCannotBeMadeCurrent()
		{
			// The damaged record sits at index 1, so A is 0, B is 2, and 3 is past the end of the
			// three records.
			var file = Open(WriteWithDamagedRecord(A, B));
			Assert.Contains("damaged", Assert.Throws<Exception>(() => file.nCurRecord = 1).Message);
			Assert.Contains("out of range", Assert.Throws<Exception>(() => file.nCurRecord = 3).Message);
			Assert.Equal(1, Assert.Single(file.CheckFile()).RecordNumber);
			Assert.Equal(1, Assert.Single(file.CheckFile(new BackgroundWorker { WorkerReportsProgress = true })).RecordNumber);
		}

		[Fact]
		public void SearchRecordsFindsFieldsAndListsDamagedRecords()
		{
			var file = Open(WriteWithDamagedRecord(A, B));
			List<Error> errors;
			// The lower-case "a" of B (now record 2) matches "A", which shows the search ignores
			// case. Fields 0 and 3 hold "a", while "x" and "b" do not match. An empty key searches
			// every field.
			var results = file.SearchRecords("A", "", out errors);
			Assert.Equal(2, Assert.Single(results).RecordNumber);
			Assert.Equal(new[] { 0, 3 }, results[0].FieldNumbers);
			Assert.Equal(1, Assert.Single(errors).RecordNumber);
		}

		[Fact]
		public void SchemeOfTheFile()
		{
			var file = Open(Write(A, B));
			var scheme = file.GetScheme();
			Assert.Equal(new[] { "200", "700" }, scheme.Select(f => f.Name));
			Assert.True(scheme["200"].IsMultiValued);
			// Size is the longest text seen under the tag. "Война и мир" (11 characters) beats "a"
			// and "b".
			Assert.Equal("Война и мир".Length, scheme["200"].Size);
			Assert.Equal(2, file.GetScheme(new BackgroundWorker()).Count);
		}

		[Fact]
		public void MultivaluedRecordsString()
		{
			var file = Open(Write(B, A, B));
			// B at records 0 and 2 repeats tag 200 but A at record 1 does not. Each number is
			// followed by ", ".
			Assert.Equal("0, 2, ", file.GetMultivaluedRecordsString("200"));
		}

		[Fact]
		public void SavesSelectedRecordsIntoAStreamWriter()
		{
			var file = Open(Write(A, B, A));
			var selected = NewPath();
			// The output follows the order of the list, so indices 1 and 0 give B and then A.
			using (var writer = new StreamWriter(selected, false, Cp1251)) CaltaTro.SaveSelected(file, new List<int> { 1, 0 }, writer);
			Assert.Equal(new[] { B, A }, Load(selected));
			var others = NewPath();
			using (var writer = new StreamWriter(others, false, Cp1251)) CaltaTro.SaveAllExceptSelected(file, new List<int> { 1 }, writer);
			Assert.Equal(new[] { A, A }, Load(others));
		}

		[Fact]
		public void RebuiltRecordReplacesOneAndTheOriginalStays()
		{
			var file = Open(Write(A, B));
			file.nCurRecord = 0;
			// sOrigIsoBuffer keeps the record as it was read, while sIsoBuffer follows the edits.
			var original = file.sOrigIsoBuffer;
			Assert.Equal(original, file.sIsoBuffer);
			file.RemoveFieldArray();
			file.AddField("300", "Новое");
			var replacement = file.sIsoBuffer;
			Assert.Equal(original, file.sOrigIsoBuffer);
			var path = NewPath();
			// Record 0 is written as the replacement buffer and every other record is copied as it
			// was.
			using (var writer = new StreamWriter(path, false, Cp1251)) CaltaTro.SaveAllReplaceOne(file, 0, replacement, writer);
			Assert.Equal(new[] { Record("300", "Новое"), B }, Load(path));
			// Making record 0 current again reloads its buffer. SetSeparators then shows it with
			// \x1E turned into '#' and \x1D into '\n'.
			file.nCurRecord = 0;
			file.SetSeparators('#', '\n');
			Assert.Equal(original.Replace('\x1E', '#').Replace('\x1D', '\n'), file.sIsoBuffer);
		}
	}
}
