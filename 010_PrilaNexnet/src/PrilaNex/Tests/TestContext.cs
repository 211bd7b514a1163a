/*
 * Keeps the state for a test-runner window: a collection of test cases shown through a filtered,
 * grouped ListCollectionView, plus the function names and attribute values gathered from those
 * tests for building filters. Tests come either from a Tests.config XML file in the test folder or
 * from scanning its subfolders for meta.txt, in which case the config is rewritten from what was
 * found. Running and adding tests are queued as Excel macros, because they drive the Excel object
 * model. AddTest writes reference dumps, a meta file and a config entry, then hands the new test
 * back to the captured dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using PrilaNex.net;

namespace PrilaNex.Tests
{
    /// <summary>
    /// A log message paired with the run status it belongs to.
    /// </summary>
    public class TestLogEntry
    {
        public TestLogEntry(string message, TestRunStatus status)
        {
            Message = message;
            Status = status;
        }
        public string Message { get; set; }
        public TestRunStatus Status { get; set; }
    }

    internal class TestContext : net.WindowContext
    {
        public List<string> Functions { get; } = new List<string>();
        /// <summary>
        /// Keys are compared case-insensitively, so "Region" and "region" share one entry, but each
        /// value set uses the default comparer and stays case-sensitive.
        /// </summary>
        public Dictionary<string,HashSet<string>> AttributeValues { get; } = new Dictionary<string, HashSet<string>>(StringComparer.InvariantCultureIgnoreCase);
        public List<string> AttributeNames { get; } = new List<string>();
        public ObservableCollection<FilterCondition> Filters { get; } = new ObservableCollection<FilterCondition>();
        /// <summary>
        /// Backing source for TestsView; it is only changed on the thread whose dispatcher is
        /// captured in the constructor, which is why AddTest adds through Dispatcher.BeginInvoke.
        /// </summary>
        ObservableCollection<TestCaseInfo> tests = new ObservableCollection<TestCaseInfo>();

        public TestContext()
        {
            TestsView = new ListCollectionView(tests);
            TestsView.Filter = FilterTestCaseInfo;
            // Grouping by Category and then Speed gives nested groups, which is why SelectItem has
            // to recurse.
            TestsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TestCaseInfo.Category)));
            TestsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(TestCaseInfo.Speed)));
            // Assigns the field rather than the property, so one refresh runs and no change
            // notification is raised during construction.
            if (File.Exists(@"C:\Users\Public\PrilaNexTests\Tests.config"))
            {
                _TestFolder = @"C:\Users\Public\PrilaNexTests";
                RefreshTests(true);
            }
            AddFunctionFilterCommand = new DelegateCommand(OnAddFunctionFilterCommandExecuted);
            AddAttributeFilterCommand = new DelegateCommand(OnAddAttributeFilterCommandExecuted);
            ApplyFilterCommand = new DelegateCommand(OnApplyFilterCommandExecuted);
            ReloadCommand = new DelegateCommand(OnReloadCommandExecuted);
            RunTestsCommand = new DelegateCommand(OnRunTestsCommandExecuted);
            // Both run commands share one handler, which tells them apart by comparing the command
            // instance.
            RunSelectedTestsCommand = new DelegateCommand(OnRunTestsCommandExecuted);
            SelectGroupCommand = new DelegateCommand<CollectionViewGroup>(OnSelectGroupCommandExecuted);
            // Captures the dispatcher of the constructing thread; later additions from macro
            // callbacks are marshalled back to it.
            Dispatcher = Dispatcher.CurrentDispatcher;
        }

        public Dispatcher Dispatcher { get; private set; }

        string _NameSearchText;
        public string NameSearchText
        {
            get { return _NameSearchText; }
            set
            {
                _NameSearchText = value;
                // Re-applies the view filter before notifying, so the list follows each change of
                // the search text.
                ApplyFilterCommand.Execute();
                RaisePropertyChanged(nameof(NameSearchText));
            }
        }

        public DelegateCommand ReloadCommand { get; }
        private void OnReloadCommandExecuted(DelegateCommand cmd)
        {
            RefreshTests(false);
        }

        /// <summary>
        /// Clears the tests and all derived lists, then loads either from the config or by scanning
        /// folders. An exception inside the try stops loading silently, and the tests added so far
        /// are still aggregated below.
        /// </summary>
        private void RefreshTests(bool fromConfig)
        {
            tests.Clear();
            Functions.Clear();
            AttributeNames.Clear();
            AttributeValues.Clear();
            var newFunctions = new HashSet<string>();
            try
            {
                if (fromConfig)
                {
                    var el = XElement.Load(ConfigPath);
                    foreach (XElement testCase in el.Elements(XName.Get("TestCase")))
                    {
                        var info = TestCaseInfo.FromXElement(this, testCase);
                        tests.Add(info);
                    }
                }
                else
                {
                    XElement newConfig = new XElement(XName.Get("TestCases"));
                    foreach (string dir in Directory.EnumerateDirectories(TestFolder))
                    {
                        if (File.Exists(Path.Combine(dir, "meta.txt")))
                        {
                            TestCaseInfo info = TestCaseInfo.FromMetaFile(this, dir);
                            if (info != null)
                            {
                                tests.Add(info);
                                newConfig.Add(info.ToXElement());
                            }
                        }
                    }
                    // The scan overwrites the config with only the tests that parsed, meaning
                    // FromMetaFile returned non-null.
                    newConfig.Save(ConfigPath);
                }
            }
            catch { }
            // Example: test A with functions {SUM, IF} and test B with {IF} give Functions [IF,
            // SUM]; attributes Region=EU and region=US give one key with values {EU, US}, keeping
            // the casing seen first.
            foreach (TestCaseInfo test in tests)
            {
                foreach (string f in test.Functions)
                {
                    newFunctions.Add(f);
                }
                foreach (KeyValuePair<string, string> attr in test.Attributes)
                {
                    if (!AttributeValues.TryGetValue(attr.Key, out var values))
                    {
                        AttributeValues[attr.Key] = values = new HashSet<string>();
                    }
                    values.Add(attr.Value);
                }
            }
            Functions.AddRange(newFunctions.OrderBy(f => f));
            AttributeNames.AddRange(AttributeValues.Keys.OrderBy(k => k));
        }

        /// <summary>
        /// Computed on each access, so it follows TestFolder changes.
        /// </summary>
        string ConfigPath => Path.Combine(TestFolder, "Tests.config");

        string _TestFolder;
        public string TestFolder
        {
            get
            {
                return _TestFolder;
            }
            set
            {
                _TestFolder = value;
                // Switching folders reloads from that folder's config if it exists, otherwise
                // scans it and writes a new config.
                RefreshTests(File.Exists(ConfigPath));
                RaisePropertyChanged(nameof(TestFolder));
            }
        }

        public DelegateCommand ApplyFilterCommand { get; }
        private void OnApplyFilterCommandExecuted(DelegateCommand cmd)
        {
            TestsView.Refresh();
        }

        public DelegateCommand AddFunctionFilterCommand { get; }
        private void OnAddFunctionFilterCommandExecuted(DelegateCommand cmd)
        {
            Filters.Add(new FunctionFilterCondition(this));
        }

        public DelegateCommand AddAttributeFilterCommand { get; }
        private void OnAddAttributeFilterCommandExecuted(DelegateCommand cmd)
        {
            Filters.Add(new AttributeFilterCondition(this));
        }

        /// <summary>
        /// A test passes only if its name contains the search text (an ordinal, case-sensitive
        /// match) and every filter condition accepts it; with no search text and no filters every
        /// test passes. Example: search "Sum" matches "SumTest" but not "sumtest".
        /// </summary>
        bool FilterTestCaseInfo(object o)
        {
            var t = o as TestCaseInfo;
            if (!string.IsNullOrEmpty(NameSearchText) && !(t.Name.Contains(NameSearchText)))
                return false;
            foreach (var filter in Filters)
            {
                if (!filter.Filter(t))
                    return false;
            }
            return true;
        }


        public ListCollectionView TestsView { get; private set; }
        public DelegateCommand RunTestsCommand { get; private set; }
        public DelegateCommand RunSelectedTestsCommand { get; private set; }
        private void OnRunTestsCommandExecuted(DelegateCommand command)
        {
            // Ignores the request while a run is in progress.
            if (RunInProgress)
                return;
            // The logging setting is switched off for the run and restored in finally, even if a
            // test throws.
            ExcelAsyncUtil.QueueAsMacro(async () =>
            {
                var oldShowLog = SKSettings.Instance.ShowLog;
                SKSettings.Instance.ShowLog = false;
                try
                {
                    RunInProgress = true;
                    // Iterates the view, so only tests passing the current filter are considered;
                    // RunTestsCommand runs all of them, the selected-tests command only those with
                    // IsSelected. Tests are awaited one at a time.
                    foreach (TestCaseInfo test in TestsView)
                    {
                        if (command == RunTestsCommand || test.IsSelected)
                            await test.RunTest(true, false);
                    }
                    PrilaNexRibbon.ShowTestRunnerWindow();
                }
                finally
                {
                    RunInProgress = false;
                    SKSettings.Instance.ShowLog = oldShowLog;
                }
            });
        }

        internal bool RunInProgress { get; set; }
        public DelegateCommand<CollectionViewGroup> SelectGroupCommand { get; }
        /// <summary>
        /// Clears the selection on every test, including ones hidden by the filter, then selects
        /// everything under the clicked group; clicking a Category selects the tests in all of its
        /// Speed subgroups.
        /// </summary>
        void OnSelectGroupCommandExecuted(DelegateCommand<CollectionViewGroup> cmd, CollectionViewGroup group)
        {
            foreach (TestCaseInfo test in tests)
            {
                test.IsSelected = false;
            }
            foreach (var item in group.Items)
            {
                SelectItem(item);
            }
        }

        private void SelectItem(object item)
        {
            if (item is TestCaseInfo t)
            {
                t.IsSelected = true;
                return;
            }
            if (item is CollectionViewGroup g)
            {
                foreach (var i in g.Items)
                {
                    SelectItem(i);
                }
            }
        }

        /// <summary>
        /// Creates TestFolder/&lt;Name&gt; with a _RefDumps subfolder, stores reference dumps there
        /// and registers the test. It is queued as a macro because it uses the Excel object model.
        /// </summary>
        public void AddTest(AddTestCaseContext context, bool noCopy)
        {
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                Application app = (Application)ExcelDnaUtil.Application;
                string testFolder = Path.Combine(TestFolder, context.Name);
                string referenceFolder = Path.Combine(testFolder, "_RefDumps");
                Directory.CreateDirectory(referenceFolder);
                TestCaseInfo test;
                // Without a source folder the currently active workbook is dumped into
                // _RefDumps/<Name>, and the test expects a file named <Name>.xlsx.
                if (context.SourceFolder == null)
                {
                    Microsoft.Office.Interop.Excel.Workbook wb = app.ActiveWorkbook;
                    string wbRefFolder = Path.Combine(referenceFolder, context.Name);
                    Directory.CreateDirectory(wbRefFolder);
                    CalculationHandler._saveDump(wbRefFolder);
                    var fileName = context.Name + ".xlsx";
                    test = TestCaseInfo.FromSingleFile(this, testFolder, fileName);
                }
                else
                {
                    List<string> subFolders = new List<string>();
                    List<string> workbooks = new List<string>();
                    List<string> otherFiles = new List<string>();
                    // Collect sorts the source tree into subfolders, workbooks and other files.
                    context.SourceFolder.Collect(subFolders, workbooks, otherFiles);
                    test = TestCaseInfo.FromFolder(this, testFolder, context.SourceFolder.Path, subFolders, workbooks);
                    // noCopy only skips copying the other files; workbooks and subfolders are
                    // still processed below.
                    if (!noCopy)
                    {
                        foreach (var file in otherFiles)
                        {
                            // The relative path keeps its leading separator, so it is joined by
                            // concatenation; Path.Combine would return the rooted second part
                            // alone. Example: source C:\Src and file C:\Src\data\a.csv give
                            // \data\a.csv, copied to testFolder\data\a.csv. Copy failures, such as
                            // an existing destination, are ignored.
                            var relPath = file.Substring(context.SourceFolder.Path.Length);
                            string destPath = testFolder + relPath;
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                            try { File.Copy(file, destPath); }
                            catch { }
                        }
                    }
                    foreach (var file in workbooks.Concat(subFolders))
                    {
                        string ext = Path.GetExtension(file);
                        if (StringUtils.EqualsI(ext,".xls") || StringUtils.EqualsI(ext, ".xlsx"))
                        {
                            Microsoft.Office.Interop.Excel.Workbook wb = app.Workbooks.Open(file);
                            string wbFolder = Path.GetDirectoryName(file);
                            string fileName = Path.GetFileNameWithoutExtension(file).Trim();
                            // Mirrors the workbook's relative folder under _RefDumps and appends
                            // its trimmed name. Example: source C:\Src and C:\Src\sub\Book1.xlsx
                            // give _RefDumps\sub\Book1.
                            string wbRefFolder = Path.Combine(referenceFolder + wbFolder.Substring(context.SourceFolder.Path.Length), fileName);
                            Directory.CreateDirectory(wbRefFolder);
                            // The dump is taken right after Open, which makes the new workbook
                            // active; it is then closed without saving.
                            CalculationHandler._saveDump(wbRefFolder);
                            wb.Close(false);
                        }
                        else
                        {
                            // Entries that are not .xls or .xlsx are copied under _RefDumps with
                            // their relative path kept.
                            var relPath = file.Substring(context.SourceFolder.Path.Length);
                            string destPath = referenceFolder + relPath;
                            Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                            try { File.Copy(file, destPath); }
                            catch { }
                        }
                    }
                }
                test.Category = context.Category;
                test.WriteMetaFile();
                // The config entry is written before the test appears in the list; the list
                // addition is posted to the dispatcher thread.
                UpdateConfig(test);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    tests.Add(test);
                }));
            });
        }

        /// <summary>
        /// Replaces the first TestCase whose Name attribute matches the test name
        /// case-insensitively, or appends a new one, then saves. XElement.Load throws if the config
        /// file does not exist yet.
        /// </summary>
        public void UpdateConfig(TestCaseInfo test)
        {
            var doc = XElement.Load(ConfigPath);
            var el = doc.Elements(XName.Get("TestCase")).FirstOrDefault(e => StringUtils.EqualsI((string)e.Attribute(XName.Get("Name")), test.Name));
            if (el == null)
            {
                doc.Add(test.ToXElement());
            }
            else
            {
                el.ReplaceWith(test.ToXElement());
            }
            doc.Save(ConfigPath);
        }
    }
}
