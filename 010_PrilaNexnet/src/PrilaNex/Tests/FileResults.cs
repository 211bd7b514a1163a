using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.net;

namespace PrilaNex.Tests
{
    /// <summary>
    /// One file a test case checks: a workbook it runs or a file the run writes, both below the
    /// test folder. The reference a run is compared with is kept under the folder's _RefDumps
    /// (TestContext.AddTest puts it there): a workbook's engine dump in a folder named after the
    /// workbook, another file as a copy.
    /// </summary>
    abstract class FileResult : PropertyChangedNotifier
    {
        protected readonly TestCaseInfo test;
        protected readonly string relativePath;

        protected FileResult(TestCaseInfo test, string relativePath)
        {
            this.test = test;
            this.relativePath = relativePath;
        }

        public string FilePath => Path.Combine(test.FolderPath, relativePath);

        protected string ReferencePath => Path.Combine(test.FolderPath, "_RefDumps", relativePath);

        TestRunStatus _Match;
        public TestRunStatus Match
        {
            get { return _Match; }
            set { _Match = value; RaisePropertyChanged("Match"); }
        }

        public void LoadRunState(XElement element)
        {
            TestRunStatus match;
            Match = Enum.TryParse((string)element.Attribute("Match"), out match) ? match : TestRunStatus.NotRun;
        }

        public XElement ToRunStateElement()
        {
            var element = new XElement("Result");
            element.SetAttributeValue("File", relativePath);
            element.SetAttributeValue("Match", Match);
            return element;
        }

        /// <summary>Removes what a run produced, so that no stale file is compared.</summary>
        public abstract void DeleteFile();

        public abstract Task RunAndCompare(bool inExcel);

        protected void Report(bool same, string what)
        {
            Match = same ? TestRunStatus.Passed : TestRunStatus.Failed;
            test.AppendMessage(relativePath + (same ? ": matches its reference" : ": " + what), Match);
        }
    }

    /// <summary>
    /// A workbook: the run opens it, lets the engine calculate it and saves the engine's dump
    /// next to it (the folder of its extension-less name), then compares that dump with the
    /// reference dump, sheet file by sheet file. A workbook the run writes (an output) is deleted
    /// before a run; a workbook that is run is kept.
    /// </summary>
    class ExcelFileResult : FileResult
    {
        readonly bool isOutput;

        public ExcelFileResult(TestCaseInfo test, string relativePath, bool isOutput)
            : base(test, relativePath)
        {
            this.isOutput = isOutput;
        }

        public string DumpPath => Path.Combine(Path.GetDirectoryName(FilePath), Path.GetFileNameWithoutExtension(FilePath).Trim());

        string ReferenceDumpPath => Path.Combine(Path.GetDirectoryName(ReferencePath), Path.GetFileNameWithoutExtension(ReferencePath).Trim());

        public override void DeleteFile()
        {
            if (Directory.Exists(DumpPath))
                Directory.Delete(DumpPath, true);
            if (isOutput && File.Exists(FilePath))
                File.Delete(FilePath);
            Match = TestRunStatus.NotRun;
        }

        /// <summary>In Excel the workbook is shown while it runs; otherwise screen updating is off.</summary>
        public override Task RunAndCompare(bool inExcel)
        {
            if (!File.Exists(FilePath))
            {
                Report(false, "the file was not found");
                return Task.FromResult(0);
            }
            var app = (Application)ExcelDnaUtil.Application;
            bool screenUpdating = app.ScreenUpdating;
            app.ScreenUpdating = inExcel;
            Microsoft.Office.Interop.Excel.Workbook book = app.Workbooks.Open(FilePath);
            try
            {
                Directory.CreateDirectory(DumpPath);
                CalculationHandler._saveDump(DumpPath);
            }
            finally
            {
                book.Close(false);
                app.ScreenUpdating = screenUpdating;
            }
            string difference = CompareDumps(ReferenceDumpPath, DumpPath);
            Report(difference == null, difference);
            return Task.FromResult(0);
        }

        /// <summary>Null when both folders hold the same files with the same text, else what differs.</summary>
        static string CompareDumps(string reference, string dump)
        {
            if (!Directory.Exists(reference))
                return "no reference dump " + reference;
            foreach (string file in Directory.EnumerateFiles(reference, "*.txt"))
            {
                string other = Path.Combine(dump, Path.GetFileName(file));
                if (!File.Exists(other))
                    return Path.GetFileName(file) + " is missing from the dump";
                if (!File.ReadAllLines(file).SequenceEqual(File.ReadAllLines(other)))
                    return Path.GetFileName(file) + " differs from the reference";
            }
            return null;
        }
    }

    /// <summary>A file the run writes, compared byte for byte with its reference copy.</summary>
    class OtherFileResult : FileResult
    {
        public OtherFileResult(TestCaseInfo test, string relativePath)
            : base(test, relativePath)
        {
        }

        public override void DeleteFile()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
            Match = TestRunStatus.NotRun;
        }

        public override Task RunAndCompare(bool inExcel)
        {
            if (!File.Exists(FilePath))
                Report(false, "the run did not write it");
            else if (!File.Exists(ReferencePath))
                Report(false, "no reference copy " + ReferencePath);
            else
                Report(File.ReadAllBytes(FilePath).SequenceEqual(File.ReadAllBytes(ReferencePath)), "differs from its reference copy");
            return Task.FromResult(0);
        }
    }
}
