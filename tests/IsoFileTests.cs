using System;
using System.IO;
using System.Linq;
using CaltaTro;
using Xunit;

namespace CaltaTro.Tests
{
	public class IsoFileTests : IDisposable
	{
		readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public IsoFileTests()
		{
			Directory.CreateDirectory(_folder);
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		static IsoRecord Record(params string[] tagsAndTexts)
		{
			return new IsoRecord(Enumerable.Range(0, tagsAndTexts.Length / 2)
				.Select(i => new IsoRecordField(tagsAndTexts[2 * i], tagsAndTexts[2 * i + 1])));
		}

		[Fact]
		public void RecordsWrittenAndLoadedComeBackTheSame()
		{
			var records = new[] { Record("200", "Война и мир", "700", "Толстой"), Record("200", "War and Peace") };
			var path = Path.Combine(_folder, "a.iso");
			using (var file = new IsoFile())
			{
				foreach (var record in records) file.Records.Add(record);
				file.Save(path, p => { });
			}
			using (var file = IsoFile.Load(path))
			{
				Assert.Equal(records, file.Records.ToArray());
			}
		}
	}
}
