// The shortest host of the add-in: it does Excel's part (an in-memory Excel application with a
// workbook) and the native engine's (stubs/PrilaNexEngine fills the call table and calls
// InteropHelper.Initialize), loads the add-in (xlAutoOpen, the ribbon's OnLoad), presses each button of
// the ribbon definition the add-in gives Excel, then calls
// DataFunctions callbacks the way the engine calls them, on files it makes, and writes each result
// into the sheet and reads it back.
//   ExcelHost.exe [PostgreSQL connection string]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.Engine;
using PrilaNex.net;

namespace ExcelHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            string work = Path.Combine(Path.GetTempPath(), "ExcelHost");
            Directory.CreateDirectory(work);
            EngineState.BaseFolder = work;
            EngineState.TempDataPath = work;

            // Excel: the application and a workbook the add-in works on.
            var app = new Application();
            ExcelApplication.Current = app;
            ExcelDnaUtil.Application = app;
            ExcelDnaUtil.XllPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrilaNex.xll");
            Microsoft.Office.Interop.Excel.Workbook book = app.Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;

            // The engine loads the add-in.
            NativeEngine.Load();
            Console.WriteLine("xlAutoOpen: " + NativeEngine.Call("XlAddIn_XlAutoOpen"));
            try
            {
                new PrilaNexRibbon().OnLoad(new RibbonUI());
                Console.WriteLine("ribbon: loaded");
            }
            catch (TypeInitializationException e) when (e.InnerException is TypeLoadException)
            {
                // The ribbon holds the licence view model, a WPF type: a runtime without WPF
                // (Mono) cannot load it, and Excel would show no ribbon.
                Console.WriteLine("ribbon: not loaded, " + e.InnerException.Message);
            }
            PressRibbon();

            // The engine starts a calculation run (the add-in sets up its connections then)...
            bool started = false;
            try
            {
                var start = new object[] { IntPtr.Zero, IntPtr.Zero, 1, 0, 0 };
                NativeEngine.Call("CalculationHelper_StartCalculation", start);
                Console.WriteLine("StartCalculation: continue " + start[4]);
                started = true;
            }
            catch (System.IO.FileNotFoundException e)
            {
                // Starting a run may prompt the user (WPF): without WPF (Mono) only its set-up of
                // the database connections is done.
                Console.WriteLine("StartCalculation: " + e.Message);
                typeof(CallbackInfo).Assembly.GetType("PrilaNex.net.CalculationHelper")
                    .GetMethod("InitializeDbConnectionProvider").Invoke(null, null);
            }

            int row = 1;
            File.WriteAllText(Path.Combine(work, "people.json"), "{\"people\":[{\"name\":\"Ann\",\"age\":41},{\"name\":\"Bo\",\"age\":7}]}");
            row = Show(sheet, row, "QueryJsonFile", Query("DataFunctions_QueryJsonFile", Path.Combine(work, "people.json"), "people", null, EngineValues.Array(new object[,] { { "name", "age" } })));
            File.WriteAllText(Path.Combine(work, "people.xml"), "<people><person><name>Ann</name><age>41</age></person><person><name>Bo</name><age>7</age></person></people>");
            row = Show(sheet, row, "QueryXmlFile", Query("DataFunctions_QueryXmlFile", Path.Combine(work, "people.xml"), "people/person", IntPtr.Zero, EngineValues.Array(new object[,] { { "name", "age" } })));

            string zip = Path.Combine(work, "notes.zip");
            File.Delete(zip);
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("notes/readme.txt").Open()))
                writer.Write("from the zip");
            LinkSevenZip();
            if (Directory.Exists(Path.Combine(work, "unzipped")))
                Directory.Delete(Path.Combine(work, "unzipped"), true);
            IntPtr extracted = EngineValues.Scalar();
            Console.WriteLine("ExtractZip: " + NativeEngine.Call("DataFunctions_ExtractZip", IntPtr.Zero, zip, null, Path.Combine(work, "unzipped"), 1, extracted));
            row = Show(sheet, row, "ExtractZip", extracted);
            string unzipped = Path.Combine(work, "unzipped", "notes", "readme.txt");
            Console.WriteLine("  " + unzipped + ": " + (File.Exists(unzipped) ? File.ReadAllText(unzipped) : "not extracted"));

            // Export: the rows become copies of the template's Repeat element (GenerateXml).
            File.WriteAllText(Path.Combine(work, "template.xml"), "<people xmlns:sk=\"http://www.prilanex.com/xml-transform\"><person sk:Repeat=\"true\"><name><sk:Replace id=\"1\"/></name><age><sk:Replace id=\"2\"/></age></person></people>");
            IntPtr rows = EngineValues.Array(new object[,] { { "Ann", 41.0 }, { "Bo", 7.0 } });
            Console.WriteLine("GenerateXml: " + NativeEngine.Call("DataFunctions_GenerateXml", Path.Combine(work, "template.xml"), Path.Combine(work, "out.xml"), rows));
            Console.WriteLine("  " + File.ReadAllText(Path.Combine(work, "out.xml")).Replace(Environment.NewLine, " "));
            EngineValues.Free(rows);

            var hash = new object[] { "abc", "SHA256", "Text", "Hex", IntPtr.Zero, 0, IntPtr.Zero, 0, 0 };
            Console.WriteLine("HashText: " + NativeEngine.Call("DataFunctions_HashText", hash) + " " + EngineValues.Message((IntPtr)hash[4], (int)hash[5]));

            if (args.Length > 0)
            {
                IntPtr result = EngineValues.Scalar();
                var call = new object[] { IntPtr.Zero, "PostgreSQL", args[0], "Parameterized", "select 1 as one, 'two' as two", "",
                    EngineValues.Scalar(Type.Missing), EngineValues.Scalar(Type.Missing), IntPtr.Zero, IntPtr.Zero, result, IntPtr.Zero, 0 };
                Console.WriteLine("QueryDatabase: " + NativeEngine.Call("DataFunctions_QueryDatabase", call) + " " + EngineValues.Message((IntPtr)call[11], (int)call[12]));
                row = Show(sheet, row, "QueryDatabase", result);
            }

            ExportBook(book, work);

            // ...and completes it.
            if (started)
                Console.WriteLine("CompleteCalculation: " + NativeEngine.Call("CalculationHelper_CompleteCalculation"));
            foreach (var report in EngineState.StatusReports)
                Console.WriteLine("status " + report.Code + ": " + report.Message);
            return 0;
        }

        /// <summary>
        /// The install layout's part: the add-in runs 7-Zip from Tools/7-zip/7z.exe under the tools
        /// path. Where there is none but p7zip's 7z is installed (Linux), 7z.exe links to it.
        /// </summary>
        static void LinkSevenZip()
        {
            string tool = Path.Combine(EngineState.ToolsParentPath, "Tools", "7-zip", "7z.exe");
            if (File.Exists(tool) || !File.Exists("/usr/bin/7z"))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(tool));
            symlink("/usr/bin/7z", tool);
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int symlink(string target, string linkPath);

        /// <summary>Calls a Query*File export: file, start node, the columns to take (namespaces for XML); gives the result value.</summary>
        static IntPtr Query(string export, string file, string startNode, IntPtr? namespaces, IntPtr columns)
        {
            IntPtr result = EngineValues.Scalar();
            var call = namespaces == null
                ? new object[] { IntPtr.Zero, file, 0, startNode, columns, 0, result, IntPtr.Zero, 0, 0 }
                : new object[] { IntPtr.Zero, file, 0, startNode, columns, 0, namespaces.Value, result, IntPtr.Zero, 0, 0 };
            object code = NativeEngine.Call(export, call);
            int last = call.Length - 1;
            Console.WriteLine(export.Substring(export.IndexOf('_') + 1) + ": " + code + " " + EngineValues.Message((IntPtr)call[last - 2], (int)call[last - 1]));
            return result;
        }

        /// <summary>Writes a result value into the sheet under its label and prints what the sheet holds.</summary>
        static int Show(Worksheet sheet, int row, string label, IntPtr value)
        {
            object[,] cells = EngineValues.Read(value);
            sheet.Cells[row, 1].Value2 = label;
            Range target = sheet.Cells[row + 1, 1].Resize[cells.GetLength(0), cells.GetLength(1)];
            target.Value2 = cells;
            object back = target.Value2;
            if (back is object[,] grid)
                for (int r = grid.GetLowerBound(0); r <= grid.GetUpperBound(0); r++)
                {
                    var line = new string[grid.GetLength(1)];
                    for (int c = 0; c < line.Length; c++)
                        line[c] = Convert.ToString(grid[r, grid.GetLowerBound(1) + c]);
                    Console.WriteLine("  " + string.Join(" | ", line));
                }
            else
                Console.WriteLine("  " + back);
            EngineValues.Free(value);
            return row + cells.GetLength(0) + 2;
        }

        /// <summary>
        /// Office's side of the ribbon: takes the definition the add-in gives (GetCustomUI), checks that
        /// each callback it names is a method of PrilaNexRibbon, asks for the visibility, labels and
        /// images it draws, and presses every button (its onAction called by name with a control
        /// carrying the button's id and tag), printing each press and its outcome.
        /// </summary>
        static void PressRibbon()
        {
            // Excel-DNA makes the ribbon with its (empty) constructor; here it is made without running
            // the class's initializer, so that where that fails (no WPF) each callback reports it.
            var ribbon = (PrilaNexRibbon)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PrilaNexRibbon));
            XElement ui = XElement.Parse(ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            var callbacks = new[] { "onLoad", "getVisible", "getLabel", "getImage", "onAction" };
            int buttons = 0, missing = 0;
            foreach (XElement control in ui.DescendantsAndSelf())
            {
                string id = (string)control.Attribute("id") ?? control.Name.LocalName;
                foreach (XAttribute callback in control.Attributes().Where(a => callbacks.Contains(a.Name.LocalName)))
                {
                    MethodInfo method = typeof(PrilaNexRibbon).GetMethod(callback.Value);
                    if (method == null)
                    {
                        Console.WriteLine("ribbon: " + id + " names " + callback.Value + ", which PrilaNexRibbon does not have");
                        missing++;
                    }
                    else if (callback.Name.LocalName != "onLoad")
                    {
                        if (callback.Name.LocalName == "onAction")
                            buttons++;
                        string call = callback.Name.LocalName == "onAction" ? "press " + id : callback.Name.LocalName + " " + id;
                        Console.WriteLine(call + ((string)control.Attribute("tag") is string tag ? " (" + tag + ")" : "") + ": " +
                            Invoke(method, ribbon, new RibbonControl(id, (string)control.Attribute("tag"))));
                    }
                }
            }
            Console.WriteLine("ribbon: " + buttons + " buttons pressed, " + missing + " callbacks missing");
        }

        /// <summary>Calls a ribbon callback; gives what it returned, or why it failed.</summary>
        static string Invoke(MethodInfo method, object ribbon, RibbonControl control)
        {
            try
            {
                object result = method.Invoke(ribbon, new object[] { control });
                return method.ReturnType == typeof(void) ? "done" : "\"" + result + "\"";
            }
            catch (TargetInvocationException e)
            {
                Exception cause = e.InnerException;
                while (cause.InnerException != null)
                    cause = cause.InnerException;
                // The ribbon and its windows hold WPF types: a runtime without WPF (Mono) cannot load them.
                if (cause.Message.Contains("PresentationFramework"))
                    return "not loadable here, " + (e.InnerException is TypeInitializationException init ? init.TypeName
                        : cause is TypeLoadException load ? load.TypeName : cause.TargetSite?.DeclaringType?.FullName) + " needs WPF";
                return cause.GetType().Name + ": " + cause.Message;
            }
        }

        /// <summary>The control Office hands a callback: the ribbon element's id and tag.</summary>
        class RibbonControl : Microsoft.Office.Core.IRibbonControl
        {
            public RibbonControl(string id, string tag)
            {
                Id = id;
                Tag = tag;
            }

            public string Id { get; }
            public string Tag { get; }
        }

        /// <summary>
        /// ExportToExcel.SK and ExportSheets.SK as the engine calls them on the sheet: the engine's
        /// model of the workbook and the package of it (EngineExport), the add-in's exports, then what
        /// the files written hold.
        /// </summary>
        static void ExportBook(Microsoft.Office.Interop.Excel.Workbook book, string work)
        {
            Worksheet sheet = book.ActiveSheet;
            sheet.Cells[2, 1].Font.Bold = sheet.Cells[2, 2].Font.Bold = true;
            sheet.Cells[3, 2].NumberFormat = sheet.Cells[4, 2].NumberFormat = "0.0";
            IntPtr handle = EngineExport.Book(book);
            IntPtr package = EngineExport.Package(handle);
            string people = Path.Combine(work, "people.xlsx"), copy = Path.Combine(work, "copy.xlsx");
            IntPtr values = EngineValues.Array((object[,])sheet.Range["A2:B4"].Value2);
            var range = new object[] { IntPtr.Zero, package, sheet.Name, values, new Area(1, 3, 0, 1), people, "People", null, 1, null, 0, IntPtr.Zero, 0, IntPtr.Zero, 0, 0, null, new Area(),
                IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero, 0, 0 };
            Console.WriteLine("ExportRangeToExcel: " + NativeEngine.Call("DataFunctions_ExportRangeToExcel", range) + " " + EngineValues.Message((IntPtr)range[24], (int)range[25]));
            IntPtr names = EngineValues.Array(new object[,] { { sheet.Name, "Results", true, false, 0.0, 0.0 } });
            IntPtr used = EngineValues.Array(new object[,] { { (double)sheet.UsedRange.Rows.Count, (double)sheet.UsedRange.Columns.Count } });
            var sheets = new object[] { IntPtr.Zero, handle, names, ExportWorkbookType.Values, package, copy, handle, new int[10], 1, used, EngineValues.Scalar(), "", "", "Results", IntPtr.Zero, 0, 0 };
            Console.WriteLine("ExportSheets: " + NativeEngine.Call("DataFunctions_ExportSheets", sheets) + " " + EngineValues.Message((IntPtr)sheets[14], (int)sheets[15]));
            NativeEngine.Call("DataFunctions_CloseExcelPackage", package);
            EngineExport.Free(handle);
            foreach (string file in new[] { people, copy })
                using (var written = new OfficeOpenXml.ExcelPackage(new FileInfo(file)))
                    foreach (var ws in written.Workbook.Worksheets)
                    {
                        Console.WriteLine("  " + Path.GetFileName(file) + " " + ws.Name + ":");
                        for (int r = 1; r <= Math.Min(4, ws.Dimension?.End.Row ?? 0); r++)
                            Console.WriteLine("    " + string.Join(" | ", new[] { 1, 2 }.Select(c => ws.Cells[r, c].Text + (ws.Cells[r, c].Style.Font.Bold ? " (bold)" : ""))));
                    }
        }

        /// <summary>Excel's side of the ribbon: it redraws a control when asked.</summary>
        class RibbonUI : Microsoft.Office.Core.IRibbonUI
        {
            public void InvalidateControl(string ControlID) => Console.WriteLine("ribbon: redraw " + ControlID);
        }
    }
}
