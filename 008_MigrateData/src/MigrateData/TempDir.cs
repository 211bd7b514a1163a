/*
 * Creates a uniquely named scratch directory under the system temp folder and lets callers place
 * files in it through Filepath. Archive packs the directory's contents and a config.xml into a zip
 * file, and Dispose deletes the directory recursively.
 */
using System;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace MigrateData
{
	public class TempDir: IDisposable
	{
		string path;

		public TempDir()
		{
			this.path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(this.path);
		}

		public string Filepath(string name) => Path.Combine(this.path, name);

		public void Archive(string filepath, XElement config)
		{
			using (var stream = new FileStream(filepath, FileMode.Create))
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
			{
				foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
				{
					// The temp directory prefix and the separator after it are removed.
					// Backslashes become "/", so sub\t.dat is stored as Data/sub/t.dat.
					string tail = file.Substring(path.Length + 1);
					string entryName = Path.Combine("Data", tail).Replace('\\', '/');
					zip.CreateEntryFromFile(file, entryName);
				}
				// Written after the data files. A file named config.xml in the directory would add
				// a second entry with the same name.
				using (var writer = new StreamWriter(zip.CreateEntry("Data/config.xml").Open()))
					writer.Write(config.ToString());
			}
		}

		public void Dispose()
		{
			if (string.IsNullOrEmpty(this.path)) return;
			Directory.Delete(this.path, true);
			// Clearing path makes a later Dispose return early instead of deleting again.
			this.path = null;
		}
	}
}
