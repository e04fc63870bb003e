using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CaltaTro.Tests
{
	/// <summary>
	/// Gives each test a folder of its own and writes the files the tests read.
	/// </summary>
	public abstract class TempFolderTests : IDisposable
	{
		readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		int _fileCount;

		protected TempFolderTests()
		{
			Directory.CreateDirectory(_folder);
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		protected static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

		protected string NewPath()
		{
			return Path.Combine(_folder, (_fileCount++) + ".iso");
		}

		protected static IsoRecord Record(params string[] tagsAndTexts)
		{
			return new IsoRecord(Enumerable.Range(0, tagsAndTexts.Length / 2)
				.Select(i => new IsoRecordField(tagsAndTexts[2 * i], tagsAndTexts[2 * i + 1])));
		}

		protected string Write(params IsoRecord[] records)
		{
			var path = NewPath();
			using (var file = new IsoFile())
			{
				foreach (var record in records) file.Records.Add(record);
				file.Save(path, p => { });
			}
			return path;
		}

		/// <summary>
		/// A file of the given records with a damaged record put in after the first one.
		/// </summary>
		protected string WriteWithDamagedRecord(params IsoRecord[] records)
		{
			var path = Write(records);
			var text = File.ReadAllText(path, Cp1251);
			File.WriteAllText(path, text.Insert(text.IndexOf('\x1D') + 1, "damaged\x1D"), Cp1251);
			return path;
		}
	}
}
