/*
 * Opens an ISO file through a native wrapper, or starts an empty one, and offers its records as an
 * editable collection created on first use. Saving writes each kept record's ISO buffer, taken
 * either from the native object or built from an inserted record; saving over the source goes
 * through a temporary file, then reopens the native object and drops the collection. Check,
 * GetScheme and Search read every record, collect per-record failures instead of stopping, and
 * report progress as a percentage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CaltaTro
{
	public class IsoFile : IDisposable
	{
		BIsoWrap _isoObj;
		IsoRecordCollection _records;
		readonly string _filename;

		IsoFile(string filename, char fieldSeparator, char recordSeparator)
		{
			_filename = filename;
			_isoObj = new BIsoWrap(filename);
			_isoObj.SetSeparator(fieldSeparator, recordSeparator);
		}

		IsoFile(string filename)
		{
			_filename = filename;
			_isoObj = new BIsoWrap(filename);
		}

		/// <summary>
		/// With no file name, Records treats the collection as empty and never asks the native
		/// object for a record count.
		/// </summary>
		public IsoFile()
		{
			_isoObj = new BIsoWrap();
		}

		public IsoFile(char fieldSeparator, char recordSeparator)
		{
			_isoObj = new BIsoWrap();
			_isoObj.SetSeparator(fieldSeparator, recordSeparator);
		}

		public static IsoFile Load(string filename)
		{
			return new IsoFile(filename);
		}

		public static IsoFile Load(string filename, char fieldSeparator, char recordSeparator)
		{
			return new IsoFile(filename, fieldSeparator, recordSeparator);
		}

		static Exception GenerateException(int recordNumber, Exception exception)
		{
			// The record number is placed before the inner message, and the exception itself is kept
			// as the inner exception.
			return new Exception("Запись № " + recordNumber + " " + exception.Message, exception);
		}

		/// <summary>
		/// Turns a keep-list into a skip-list: with 5 records and recordNumbers {1, 3}, records 0,
		/// 2 and 4 are excluded.
		/// </summary>
		public void SaveOnly(string filename, IList<int> recordNumbers, Action<int> notifyProgress)
		{
			var recordsToRemove = new List<int>();
			for (int i = 0; i < Records.Count; i++)
			{
				if (!recordNumbers.Contains(i)) recordsToRemove.Add(i);
			}
			SaveExcept(filename, recordsToRemove, notifyProgress);
		}

		public void SaveExcept(string filename, IList<int> recordNumbers, Action<int> notifyProgress)
		{
			if (!string.IsNullOrEmpty(_filename))
			{
				var sourceFilename = Path.GetFullPath(_filename).TrimEnd('\\');
				// Paths are compared in full form, with the trailing backslash removed and case
				// ignored, so relative and absolute paths to the source match.
				if (string.Compare(sourceFilename, Path.GetFullPath(filename).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0)
				{
					var tempFilename = GetTempFilename(filename, "tmp");
					// The temporary name differs from the source, so this call takes the plain
					// writing branch; it must run before the native object is closed because
					// unchanged records are read from it.
					SaveExcept(tempFilename, recordNumbers, notifyProgress);
					// Closing the native object releases the source so it can be renamed; the
					// backup is deleted only after the temporary file has taken its name.
					_isoObj.Dispose();
					var oldFilename = GetTempFilename(filename, "bak");
					File.Move(filename, oldFilename);
					File.Move(tempFilename, filename);
					File.Delete(oldFilename);
					var isoObj = new BIsoWrap(filename);
					// CopySeparatorsTo reads the managed copies, so it still works on the closed
					// wrapper; clearing _records drops pending edits, which the reopened file now
					// holds.
					_isoObj.CopySeparatorsTo(isoObj);
					_isoObj = isoObj;
					_records = null;
					return;
				}
			}
			var writer = new StreamWriter(new FileStream(filename, FileMode.Create), Encoding.GetEncoding(1251));
			int lastProgress = 0;
			int count = Records.Count;
			for (int i = 0; i < Records.Count; i++)
			{
				if (!recordNumbers.Contains(i))
				{
					try
					{
						writer.Write(Records.IsoBuffer(i));
					}
					catch (Exception exception)
					{
						writer.Close();
						throw GenerateException(i, exception);
					}
				}
				// Progress is i/count rounded, so with 3 records the callback gets 33 and then 67;
				// it fires only when the percentage rises.
				var progress = (int) Math.Round((double) i/count*100);
				if (progress > lastProgress)
				{
					lastProgress = progress;
					notifyProgress(lastProgress);
				}
			}
			writer.Close();
		}

		static string GetTempFilename(string filename, string extension)
		{
			string result;
			var number = 0;
			do
			{
				// For data.iso this tries data.iso.0.tmp, then data.iso.1.tmp, and so on until a
				// name is free.
				result = filename + "." + (number++) + "." + extension;
			}
			while(File.Exists(result));
			return result;
		}

		public void Save(string filename, Action<int> notifyProgress)
		{
			SaveExcept(filename, new List<int>(), notifyProgress);
		}

		public List<Error> Check(Action<int> notifyProgress)
		{
			var errors = new List<Error>();
			var lastProgress = 0;
			for (var i = 0; i < Records.Count; i++)
			{
				try
				{
					// Fetching the record reads all its fields from the native side; an exception
					// there becomes an Error for index i.
					var record = Records[i];
					foreach (var field in record.Fields)
					{
						var name = field.Name;
						var value = field.Value;
					}
				}
				catch (Exception exception)
				{
					errors.Add(new Error(i, exception.Message));
				}
				var progress = (int) Math.Round((double) i/Records.Count*100);
				if (progress > lastProgress)
				{
					lastProgress = progress;
					notifyProgress(lastProgress);
				}
			}
			return errors;
		}

		public IsoRecordCollection Records
		{
			get { return _records ?? (_records = new IsoRecordCollection(_isoObj, string.IsNullOrEmpty(_filename))); }
		}

		public IsoFileScheme Scheme
		{
			get { return GetScheme(x => { }); }
		}

		public IsoFileScheme GetScheme(Action<int> notifyProgress)
		{
			var result = new IsoFileScheme();
			var lastReport = DateTime.Now;
			for (int i = 0; i < Records.Count; i++)
			{
				var scheme = new IsoFileScheme();
				try
				{
					var record = Records[i];
                    // Within one record a repeated name marks the field multi-valued and keeps the
                    // longest value: fields 200 "ab" and 200 "abcd" give 200, multi-valued, size
                    // 4.
                    foreach (var field in record.Fields)
                    {
                        var name = field.Name;
                        var size = field.Value.Length;
                        var f = scheme[name];
                        if (f == null) scheme.Add(new IsoFileField(name, false, size));
                        else
                        {
                            f.IsMultiValued = true;
                            if (f.Size < size) f.Size = size;
                        }
                    }
						
					// The merge keeps a field multi-valued once any record has it so and keeps the
					// largest size seen; a record that throws while being read adds nothing.
					foreach (var f in scheme)
					{
						var resF = result[f.Name];
						if (resF == null) result.Add(f);
						else
						{
							if (!resF.IsMultiValued && f.IsMultiValued) resF.IsMultiValued = true;
							if (resF.Size < f.Size) resF.Size = f.Size;
						}
					}
				}
				catch {}
				var interval = new TimeSpan(0, 0, 1);
				if (DateTime.Now - lastReport > interval)
				{
					notifyProgress((i+1) * 100 / Records.Count);
					lastReport = DateTime.Now;
				}
			}
			return result;
		}

		public List<SearchResult> Search(string query, string key, out List<Error> errors, Action<int> notifyProgress)
		{
			var results = new List<SearchResult>();
			errors = new List<Error>();
			var lastProgress = 0;
			int count = Records.Count;
			for (var i = 0; i < count; i++)
			{
				try
				{
					var record = Records[i];
					var list = new List<int>();
					for (int j = 0; j < record.Fields.Count; j++)
					{
						// An empty or null key matches every field name; the value test is a
						// case-insensitive substring match made by upper-casing both sides.
						if (
							(string.IsNullOrEmpty(key) || record.Fields[j].Name == key) &&
							(record.Fields[j].Value.ToUpper().Contains(query.ToUpper())))
						{
							list.Add(j);
						}
					}
					if (list.Count > 0)
					{
						results.Add(new SearchResult(i, list));
					}
				}
				catch(Exception exception)
				{
					errors.Add(new Error(i, exception.Message));
				}
				var progress = (int) Math.Round((double) i/count*100);
				if (progress > lastProgress)
				{
					lastProgress = progress;
					notifyProgress(lastProgress);
				}
			}
			return results;
		}

		public void Dispose()
		{
			_isoObj.Dispose();
		}

		public bool IsDirty { get { return Records.IsDirty; } }
	}
}
