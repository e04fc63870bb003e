using System;
using System.IO;
using CaltaTro;

namespace Example
{
	/// <summary>
	/// Writes a file of two records when the named file does not exist, then prints every record
	/// of the file.
	/// </summary>
	static class Program
	{
		static void Main(string[] args)
		{
			var filename = args[0];
			if (!File.Exists(filename))
			{
				using (var newFile = new IsoFile())
				{
					newFile.Records.Add(new IsoRecord(new[] { new IsoRecordField("200", "Война и мир"), new IsoRecordField("700", "Толстой Л. Н.") }));
					newFile.Records.Add(new IsoRecord(new[] { new IsoRecordField("200", "War and Peace"), new IsoRecordField("010", "978-5-17-090334-6") }));
					newFile.Save(filename, progress => { });
				}
			}
			using (var file = IsoFile.Load(filename))
			{
				for (var i = 0; i < file.Records.Count; i++)
				{
					Console.WriteLine("Record " + i);
					foreach (var field in file.Records[i].Fields) Console.WriteLine("  " + field.Name + " " + field.Value);
				}
			}
		}
	}
}
