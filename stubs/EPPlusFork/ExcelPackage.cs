// Stand-in for the ExcelPackage of the customised EPPlus build (not served here): EPPlus 4.5.3.3's
// package, opened with the folder for its temporary file, that saves cells holding an error value
// as error cells. The projects that call it name it ExcelPackage through a project-wide using
// alias (EPPlus 4.5.3.3's own class is sealed, and its (FileInfo, string) constructor takes a
// password).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace OfficeOpenXml.Fork
{
    public sealed class ExcelPackage : IDisposable
    {
        private readonly OfficeOpenXml.ExcelPackage package;
        private readonly string tempFolder;

        /// <summary>Opens the file, or starts a new workbook when there is none.</summary>
        public ExcelPackage(FileInfo newFile)
            : this(newFile, null, null)
        {
        }

        public ExcelPackage(FileInfo newFile, string tempFolder)
            : this(newFile, null, tempFolder)
        {
        }

        /// <summary>
        /// Opens the file with its password (null for none), or starts a new workbook that is saved
        /// with that password.
        /// </summary>
        public ExcelPackage(FileInfo newFile, string password, string tempFolder)
        {
            package = password == null ? new OfficeOpenXml.ExcelPackage(newFile) : new OfficeOpenXml.ExcelPackage(newFile, password);
            File = newFile;
            this.tempFolder = tempFolder;
        }

        public FileInfo File { get; }

        public ExcelWorkbook Workbook => package.Workbook;

        public ExcelEncryption Encryption => package.Encryption;

        /// <summary>
        /// Saves the workbook to its file. With a temp folder the package is first written there,
        /// and the file is replaced only once that write has completed.
        /// </summary>
        public void Save()
        {
            var errorCells = ErrorCells();
            if (string.IsNullOrEmpty(tempFolder))
            {
                package.Save();
                WriteErrorCells(File.FullName, errorCells);
                return;
            }
            Directory.CreateDirectory(tempFolder);
            var temp = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(File.Name));
            try
            {
                package.SaveAs(new FileInfo(temp));
                WriteErrorCells(temp, errorCells);
                System.IO.File.Copy(temp, File.FullName, true);
                File.Refresh();
            }
            finally
            {
                System.IO.File.Delete(temp);
            }
        }

        /// <summary>
        /// The error text of each value cell holding an error value, by sheet name and address:
        /// EPPlus 4.5.3.3 saves such a value as text. An encrypted package is no zip to rewrite, so
        /// its error values stay text.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ErrorCells()
        {
            var cells = new Dictionary<string, Dictionary<string, string>>();
            if (package.Encryption.IsEncrypted)
                return cells;
            foreach (var sheet in package.Workbook.Worksheets)
                foreach (var cell in sheet.Cells.Where(c => c.Value is ExcelErrorValue && string.IsNullOrEmpty(c.Formula)))
                {
                    if (!cells.TryGetValue(sheet.Name, out var errors))
                        cells[sheet.Name] = errors = new Dictionary<string, string>();
                    errors[cell.Address] = cell.Value.ToString();
                }
            return cells;
        }

        /// <summary>
        /// Marks the cells of the saved package's sheets as error cells (t="e", the error text as
        /// value); the package is written anew with those sheets changed.
        /// </summary>
        private static void WriteErrorCells(string path, Dictionary<string, Dictionary<string, string>> cells)
        {
            if (cells.Count == 0)
                return;
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace package = "http://schemas.openxmlformats.org/package/2006/relationships";
            var rewritten = new MemoryStream();
            using (var zip = new ZipArchive(System.IO.File.OpenRead(path), ZipArchiveMode.Read))
            using (var output = new ZipArchive(rewritten, ZipArchiveMode.Create, true))
            {
                var targets = Load(zip, "xl/_rels/workbook.xml.rels").Root.Elements(package + "Relationship")
                    .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target"));
                var sheets = new Dictionary<string, Dictionary<string, string>>();
                foreach (var sheet in Load(zip, "xl/workbook.xml").Root.Element(main + "sheets").Elements(main + "sheet"))
                {
                    if (cells.TryGetValue((string)sheet.Attribute("name"), out var errors))
                    {
                        var target = targets[(string)sheet.Attribute(relationships + "id")];
                        sheets[target.StartsWith("/") ? target.Substring(1) : "xl/" + target] = errors;
                    }
                }
                foreach (var entry in zip.Entries)
                {
                    using (var stream = output.CreateEntry(entry.FullName).Open())
                    {
                        if (!sheets.TryGetValue(entry.FullName, out var errors))
                        {
                            using (var source = entry.Open())
                                source.CopyTo(stream);
                            continue;
                        }
                        var doc = Load(zip, entry.FullName);
                        foreach (var c in doc.Descendants(main + "c"))
                        {
                            if (errors.TryGetValue((string)c.Attribute("r"), out var text))
                            {
                                c.SetAttributeValue("t", "e");
                                c.SetElementValue(main + "v", text);
                            }
                        }
                        doc.Save(stream, SaveOptions.DisableFormatting);
                    }
                }
            }
            System.IO.File.WriteAllBytes(path, rewritten.ToArray());
        }

        private static XDocument Load(ZipArchive zip, string name)
        {
            using (var stream = zip.GetEntry(name).Open())
                return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }

        public void Dispose()
        {
            package.Dispose();
        }
    }
}
