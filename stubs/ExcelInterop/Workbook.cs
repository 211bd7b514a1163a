// Stand-in for the Workbook, Workbooks, Sheets, Names and Name objects of
// Microsoft.Office.Interop.Excel: an in-memory workbook with its sheets and defined names.
// Save and SaveCopyAs write no Excel file: this stand-in has no file format; they mark the
// book saved and, for a copy, write the sheets' values as tab-separated text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    public class _Workbook
    {
        internal _Workbook(Application app, string fullName)
        {
            Application = app;
            FullName = fullName;
            Worksheets = new Sheets((Workbook)this);
            Names = new Names((Workbook)this, null);
            Styles = new Styles();
            TableStyles = new TableStyles();
            Theme = new Theme();
        }

        public Application Application { get; }
        public string FullName { get; private set; }
        public string Name => System.IO.Path.GetFileName(FullName);
        public string Path => System.IO.Path.GetDirectoryName(FullName) ?? "";
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        public Sheets Charts => new Sheets((Workbook)this);
        public Names Names { get; }
        public Styles Styles { get; }
        public TableStyles TableStyles { get; }
        public Theme Theme { get; }
        public bool Saved { get; set; } = true;
        /// <summary>The workbook's 56-colour palette (BGR ints).</summary>
        public dynamic Colors { get; set; } = new object[56];

        /// <summary>The pivot caches of the pivot tables on the workbook's sheets.</summary>
        public dynamic PivotCaches() => Worksheets.Cast<Worksheet>().SelectMany(s => s.pivotTables).Select(p => p.PivotCache()).ToList();
        public dynamic ActiveSheet { get; internal set; }

        /// <summary>Whether the workbook's structure is protected (Protect).</summary>
        public bool ProtectStructure { get; private set; }
        string protectPassword;

        public void Protect(object Password = null, object Structure = null, object Windows = null)
        {
            ProtectStructure = !(Structure is bool structure) || structure;
            protectPassword = Password as string;
        }

        /// <summary>Unprotects the workbook; a wrong password is refused, as Excel does.</summary>
        public void Unprotect(object Password = null)
        {
            if (ProtectStructure && !string.IsNullOrEmpty(protectPassword) && protectPassword != Password as string)
                throw new System.Runtime.InteropServices.COMException("The password you supplied is not correct.");
            ProtectStructure = false;
            protectPassword = null;
        }

        public void Activate()
        {
            var previous = Application.ActiveWorkbook;
            if (previous == this)
                return;
            Application.ActiveWorkbook = (Workbook)this;
            if (previous != null)
                Application.OnWorkbookDeactivate(previous);
            Application.OnWorkbookActivate((Workbook)this);
        }

        public void Save()
        {
            if (!Application.OnWorkbookBeforeSave((Workbook)this, false))
                return;
            Saved = true;
            Application.OnWorkbookAfterSave((Workbook)this, true);
        }

        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (!Application.OnWorkbookBeforeSave((Workbook)this, false))
                return;
            if (Filename is string name)
                FullName = System.IO.Path.GetFullPath(name);
            SaveCopyAs(FullName);
            Saved = true;
            Application.OnWorkbookAfterSave((Workbook)this, true);
        }

        public void SaveCopyAs(object Filename)
        {
            var text = new StringBuilder();
            foreach (Worksheet ws in Worksheets)
            {
                text.AppendLine("[" + ws.Name + "]");
                foreach (var row in ws.CellRows())
                    text.AppendLine(string.Join("\t", row.Select(v => v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));
            }
            File.WriteAllText((string)Filename, text.ToString());
        }

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (!Application.OnWorkbookBeforeClose((Workbook)this))
                return;
            Application.Workbooks.Remove((Workbook)this);
        }
    }

    public class Workbook : _Workbook
    {
        internal Workbook(Application app, string fullName)
            : base(app, fullName)
        {
        }
    }

    public class Workbooks : IEnumerable
    {
        readonly Application app;
        readonly List<Workbook> books = new List<Workbook>();

        internal Workbooks(Application app)
        {
            this.app = app;
        }

        public int Count => books.Count;

        /// <summary>By 1-based index or by name.</summary>
        public Workbook this[object Index] => Index is string name
            ? books.First(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
            : books[Convert.ToInt32(Index) - 1];

        /// <summary>A new workbook with one sheet, made the active one.</summary>
        public Workbook Add(object Template = null)
        {
            var book = new Workbook(app, System.IO.Path.Combine(Environment.CurrentDirectory, "Book" + (books.Count + 1) + ".xlsx"));
            book.Worksheets.Add();
            books.Add(book);
            book.Activate();
            return book;
        }

        /// <summary>Opens a workbook by name: a new in-memory workbook of that full name.</summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var book = new Workbook(app, System.IO.Path.GetFullPath(Filename));
            book.Worksheets.Add();
            books.Add(book);
            app.OnWorkbookOpen(book);
            book.Activate();
            return book;
        }

        internal void Remove(Workbook book)
        {
            books.Remove(book);
            if (app.ActiveWorkbook == book)
                app.ActiveWorkbook = books.LastOrDefault();
        }

        public IEnumerator GetEnumerator() => books.ToList().GetEnumerator();
    }

    public class Sheets : IEnumerable
    {
        readonly Workbook book;
        internal readonly List<Worksheet> sheets = new List<Worksheet>();

        internal Sheets(Workbook book)
        {
            this.book = book;
        }

        public int Count => sheets.Count;

        /// <summary>By 1-based index or by name.</summary>
        [System.Runtime.CompilerServices.IndexerName("_Index")]
        public dynamic this[object Index]
        {
            get
            {
                if (Index is string name)
                {
                    var sheet = sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (sheet == null)
                        throw new ArgumentException("No sheet named " + name);
                    return sheet;
                }
                return sheets[Convert.ToInt32(Index) - 1];
            }
        }

        /// <summary>Adds a sheet (after the given one, else at the end) and makes it active.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = sheets.Count + 1;
            while (sheets.Any(s => s.Name == "Sheet" + n))
                n++;
            var sheet = new Worksheet(book, "Sheet" + n);
            int at = After is Worksheet a ? sheets.IndexOf(a) + 1 : Before is Worksheet b ? sheets.IndexOf(b) : sheets.Count;
            sheets.Insert(at, sheet);
            book.ActiveSheet = sheet;
            return sheet;
        }

        /// <summary>Copies the sheets (their cells and names) into a new workbook, which becomes the active one.</summary>
        public void Copy(object Before = null, object After = null)
        {
            var target = book.Application.Workbooks.Add();
            var first = target.Worksheets.sheets[0];
            foreach (var sheet in sheets)
            {
                var copy = target.Worksheets.Add(After: target.Worksheets.sheets.Last());
                copy.Name = sheet.Name;
                foreach (var cell in sheet.cells)
                    copy.cells[cell.Key] = new CellData { Value = cell.Value.Value, Formula = cell.Value.Formula, NumberFormat = cell.Value.NumberFormat };
            }
            target.Worksheets.sheets.Remove(first);
            target.ActiveSheet = target.Worksheets.sheets.FirstOrDefault();
        }

        public IEnumerator GetEnumerator() => sheets.ToList().GetEnumerator();
    }

    public class Names : IEnumerable
    {
        readonly Workbook book;
        readonly Worksheet sheet;
        internal readonly List<Name> names = new List<Name>();

        internal Names(Workbook book, Worksheet sheet)
        {
            this.book = book;
            this.sheet = sheet;
        }

        /// <summary>A workbook's names are its own and, as "Sheet!Name", those of its sheets.</summary>
        List<Name> All => sheet != null ? names : names.Concat(book.Worksheets.sheets.SelectMany(ws => ws.Names.names)).ToList();

        public int Count => All.Count;

        /// <summary>By name, or by 1-based index; throws when there is no such name.</summary>
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            var all = All;
            Name found = Index is string s
                ? all.FirstOrDefault(n => string.Equals(n.Name, s, StringComparison.OrdinalIgnoreCase) || (n is DefinedName d && sheet != null && string.Equals(d.LocalName, s, StringComparison.OrdinalIgnoreCase)))
                : Index != null ? all[Convert.ToInt32(Index) - 1] : null;
            if (found == null)
                throw new ArgumentException("No defined name " + Index);
            return found;
        }

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public Name this[object Index] => Item(Index);

        /// <summary>Defines (or redefines) a name; RefersToR1C1 is taken relative to A1.</summary>
        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null, object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            string refersTo = RefersTo as string ?? (RefersTo as Range)?.FullAddress() ?? RefersToLocal as string;
            if (refersTo == null && (RefersToR1C1 ?? RefersToR1C1Local) is string r1c1)
                refersTo = A1.FromR1C1(r1c1, 1, 1);
            names.RemoveAll(n => string.Equals(((DefinedName)n).LocalName, (string)Name, StringComparison.OrdinalIgnoreCase));
            var name = new DefinedName(this, (object)sheet ?? book, (string)Name, refersTo);
            if (Visible is bool visible)
                name.Visible = visible;
            names.Add(name);
            return name;
        }

        internal Workbook Book => book ?? sheet.Parent;

        public IEnumerator GetEnumerator() => All.GetEnumerator();
    }

    public interface Name
    {
        string Name { get; set; }
        /// <summary>The formula, "=Sheet1!$A$1" style.</summary>
        dynamic RefersTo { get; set; }
        string Value { get; }
        bool Visible { get; set; }
        /// <summary>The workbook, or the worksheet of a sheet-level name.</summary>
        dynamic Parent { get; }
        Range RefersToRange { get; }
        void Delete();
    }

    internal class DefinedName : Name
    {
        readonly Names owner;

        internal DefinedName(Names owner, object parent, string name, string refersTo)
        {
            this.owner = owner;
            Parent = parent;
            LocalName = name;
            RefersTo = refersTo;
        }

        internal string LocalName;

        /// <summary>A sheet's name is qualified with its sheet, as Excel gives it: Sheet1!Rate, 'My Sheet'!Rate.</summary>
        public string Name
        {
            get
            {
                if (!(Parent is Worksheet ws))
                    return LocalName;
                string sheetName = ws.Name;
                return (System.Text.RegularExpressions.Regex.IsMatch(sheetName, @"^\w+$") ? sheetName : "'" + sheetName.Replace("'", "''") + "'") + "!" + LocalName;
            }
            set { LocalName = value.Substring(value.LastIndexOf('!') + 1); }
        }
        public dynamic RefersTo { get; set; }
        public string Value => RefersTo as string;
        public bool Visible { get; set; } = true;
        public dynamic Parent { get; }

        public Range RefersToRange
        {
            get
            {
                string refersTo = RefersTo as string;
                if (string.IsNullOrEmpty(refersTo))
                    throw new InvalidOperationException("The name refers to no range");
                return owner.Book.Application.Range[refersTo];
            }
        }

        public void Delete()
        {
            owner.names.Remove(this);
        }
    }
}
