/*
 * Models one test case kept in a folder, whose meta.txt lists attributes, called functions,
 * workbooks to run, expected outputs and a description; a case can also be built from an XElement,
 * a single file or a folder listing. Every factory fills the Run and Outputs lists and then calls
 * Initialize, which turns them into result objects in the same order and restores LastRun.xml by
 * position. RunTest deletes earlier results, runs and compares each result in turn, derives the
 * overall status, stamps the timing and saves LastRun.xml. ExcelAvailable is an awaiter that
 * resumes its continuation as a queued Excel macro.
 */
using QuickGraph;
using PrilaNex.AppModel;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace PrilaNex.Tests
{
    /// <summary>
    /// Bindable view model for one test case; property setters raise PropertyChanged so a UI can
    /// follow name, selection, category, speed and status changes.
    /// </summary>
    internal class TestCaseInfo : PropertyChangedNotifier
    {
        private TestContext context;
        private String _Name;
        private Boolean _IsSelected;
        private String _Description;
        private String _Category;
        private String _Speed;
        private TestRunStatus _OverallRunStatus;

        /// <summary>
        /// Keys compare case-insensitively, so "speed" and "Speed" name the same entry; Category
        /// and Speed setters write through to this dictionary, and Initialize reads their defaults
        /// from it.
        /// </summary>
        public Dictionary<String, String> Attributes { get; } =
            new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Sorted names of functions found in formulas of the dumped sheets, rebuilt by
        /// IdentifyFunctions; FromXElement fills it by splitting on commas, so an empty element
        /// yields one empty-string entry.
        /// </summary>
        public List<String> Functions { get; } = new List<string>();

        /// <summary>
        /// Paths relative to FolderPath; Initialize creates one ExcelFileResult per entry in this
        /// order, and LoadLastRunState matches saved results to them by that same position.
        /// </summary>
        public List<String> Run { get; } = new List<string>();

        public List<String> Outputs { get; } = new List<string>();

        public ObservableCollection<ExcelFileResult> RunResults { get; } =
            new ObservableCollection<ExcelFileResult>();

        public ObservableCollection<FileResult> OutputResults { get; } =
            new ObservableCollection<FileResult>();

        public ObservableCollection<TestLogEntry> LogEntries { get; } =
            new ObservableCollection<TestLogEntry>();

        /// <summary>
        /// Sets only the folder, name and commands; the factories fill the lists and must call
        /// Initialize afterwards to create the result objects.
        /// </summary>
        private TestCaseInfo(TestContext context, String folderPath)
        {
            this.context = context;
            this.FolderPath = folderPath;
            // Name is the last path segment, so a folder "C:\T\Sum" gives the name "Sum".
            this._Name = Path.GetFileName(folderPath);

            TestCommand = new DelegateCommand(OnTestCommandExecuted);
            TestInExcelCommand = new DelegateCommand(OnTestInExcelCommandExecuted);
            CleanCommand = new DelegateCommand(OnCleanCommandExecuted);
            RefreshMetaCommand = new DelegateCommand(OnRefreshMetaCommandExecuted);
            OpenFolderCommand = new DelegateCommand(OnOpenFolderCommandExecuted);
        }

        public String Name
        {
            get => _Name;
            set
            {
                _Name = value;
                RaisePropertyChanged("Name");
            }
        }

        public String FolderPath { get; }

        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                _IsSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Splits at the first '=' only: "Speed=Slow" stores Speed -&gt; "Slow", "a=b=c" stores a
        /// -&gt; "b=c", and a line without '=' such as "Manual" stores Manual -&gt; "true"; a blank
        /// line stores an empty key with "true".
        /// </summary>
        private void AddAttributeValue(String line)
        {
            int colonPos = line.IndexOf('=');
            if (colonPos < 0)
            {
                Attributes[line] = "true";
            }
            else
            {
                Attributes[line.Substring(0, colonPos)] = line.Substring(colonPos + 1);
            }
        }

        public String Description
        {
            get => _Description;
            set
            {
                _Description = value;
                RaisePropertyChanged("Description");
            }
        }

        /// <summary>
        /// An empty or null value removes the key, so the next Initialize falls back to the default
        /// category instead of storing an empty one.
        /// </summary>
        public String Category
        {
            get => _Category;
            set
            {
                _Category = value;
                if (!String.IsNullOrEmpty(value))
                {
                    Attributes["Category"] = value;
                }
                else
                {
                    Attributes.Remove("Category");
                }
                RaisePropertyChanged("Category");
            }
        }

        public String Speed
        {
            get => _Speed;
            set
            {
                _Speed = value;
                if (!String.IsNullOrEmpty(value))
                {
                    Attributes["Speed"] = value;
                }
                else
                {
                    Attributes.Remove("Speed");
                }
                RaisePropertyChanged("Speed");
            }
        }

        public String EndTime { get; set; }
        public String RunTime { get; set; }

        /// <summary>
        /// Any exception while building, such as a missing or unreadable meta.txt, yields null, so
        /// callers must check the result.
        /// </summary>
        public static TestCaseInfo FromMetaFile(TestContext context, String folder)
        {
            try
            {
                TestCaseInfo testCase = new TestCaseInfo(context, folder);
                testCase.LoadMeta();
                testCase.Initialize();
                return testCase;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the layout written by ToXElement; the folder is rebuilt as context.TestFolder
        /// combined with the Name attribute.
        /// </summary>
        public static TestCaseInfo FromXElement(TestContext context, XElement element)
        {
            var name = (String)element.Attribute("Name");
            TestCaseInfo test = new TestCaseInfo(context, Path.Combine(context.TestFolder, name));
            foreach (XElement el in element.Elements("Functions"))
            {
                test.Functions.AddRange(el.Value.Split(','));
            }

            foreach (XElement el in element.Elements("Attribute"))
            {
                test.Attributes[(String)el.Attribute("Name")] = el.Value;
            }

            foreach (XElement el in element.Elements("Run"))
            {
                test.Run.Add(el.Value);
            }

            foreach (XElement el in element.Elements("Output"))
            {
                test.Outputs.Add(el.Value);
            }

            test.Description = element.Element("Description")?.Value ?? String.Empty;

            test.Initialize();
            return test;
        }

        public static TestCaseInfo FromSingleFile(TestContext context, String folderPath,
            String run)
        {
            TestCaseInfo testCase = new TestCaseInfo(context, folderPath);
            testCase.Run.Add(run);
            testCase.Initialize();
            return testCase;
        }

        /// <summary>
        /// Turns absolute paths into ones relative to the case folder by cutting the source folder
        /// and its separator: with srcFolderPath "C:\T\Sum" (8 chars, no trailing backslash) len
        /// becomes 9, so "C:\T\Sum\a.xlsx" becomes "a.xlsx"; every path must start with
        /// srcFolderPath.
        /// </summary>
        public static TestCaseInfo FromFolder(TestContext context, String folderPath,
            String srcFolderPath, List<String> run, List<String> outputs)
        {
            int len = srcFolderPath.Length;
            if (!srcFolderPath.EndsWith("\\"))
            {
                len++;
            }

            TestCaseInfo testCase = new TestCaseInfo(context, folderPath);
            testCase.Run.AddRange(run.Select(r => r.Substring(len)));
            testCase.Outputs.AddRange(outputs.Select(r => r.Substring(len)));
            testCase.Initialize();
            return testCase;
        }

        /// <summary>
        /// Saved entries are applied by position; run entries use ElementAtOrDefault so extra saved
        /// ones are skipped, but output entries are indexed directly, so more saved outputs than
        /// OutputResults holds throws.
        /// </summary>
        public void LoadLastRunState()
        {
            String runStateFilePath = Path.Combine(FolderPath, "LastRun.xml");
            if (!File.Exists(runStateFilePath))
            {
                return;
            }

            XElement runState = XElement.Load(runStateFilePath);
            RunTime = (String)runState.Attribute("RunTime");
            EndTime = (String)runState.Attribute("EndTime");

            int count = 0;
            foreach (XElement el in runState.Element("RunResults").Elements())
            {
                RunResults.ElementAtOrDefault(count)?.LoadRunState(el);
                count++;
            }

            count = 0;
            foreach (XElement el in runState.Element("OutputResults").Elements())
            {
                OutputResults[count].LoadRunState(el);
                count++;
            }

            UpdateRunStatus();
        }

        /// <summary>
        /// Element order must follow RunResults and OutputResults, because LoadLastRunState reads
        /// the entries back by index.
        /// </summary>
        public void SaveLastRunState()
        {
            XElement runState = new XElement("LastRunState");
            runState.SetAttributeValue("RunTime", RunTime);
            runState.SetAttributeValue("EndTime", EndTime);
            var runResults = new XElement("RunResults");
            runState.Add(runResults);
            foreach (ExcelFileResult result in RunResults)
            {
                runResults.Add(result.ToRunStateElement());
            }
            var outputsResults = new XElement("OutputResults");
            runState.Add(outputsResults);
            foreach (FileResult result in OutputResults)
            {
                outputsResults.Add(result.ToRunStateElement());
            }
            runState.Save(Path.Combine(FolderPath, "LastRun.xml"));
        }

        /// <summary>
        /// Attribute names go into a Name attribute rather than element names, so keys holding
        /// characters that are not valid in XML names still round-trip through FromXElement.
        /// </summary>
        public XElement ToXElement()
        {
            XElement element = new XElement("TestCase");
            element.SetAttributeValue("Name", Name);
            element.Add(new XElement("Functions", String.Join(",", Functions)));
            foreach (KeyValuePair<String, String> attr in Attributes)
            {
                var attrElement = new XElement("Attribute", attr.Value);
                attrElement.SetAttributeValue("Name", attr.Key);
                element.Add(attrElement);
            }

            foreach (String run in Run)
            {
                element.Add(new XElement("Run", run));
            }

            foreach (String output in Outputs)
            {
                element.Add(new XElement("Output", output));
            }

            element.Add(new XElement("Description", Description ?? String.Empty));
            return element;
        }

        /// <summary>
        /// Reads every dump file whose name parses as an integer (e.g. "3.txt") under each run
        /// result's DumpPath and skips lines starting with a tab. For other lines it takes the text
        /// from the first '=' when '=' is not the first char; if '{' precedes it, the line is an
        /// array formula and its last char is dropped, so "A1{=SUM(B1:B3)}" gives "=SUM(B1:B3)" and
        /// then SUM. The HashSet removes duplicates before sorting.
        /// </summary>
        private void IdentifyFunctions()
        {
            Functions.Clear();
            HashSet<String> functions = new HashSet<String>();
            foreach (ExcelFileResult result in RunResults)
            {
                foreach (var file in Directory.EnumerateFiles(result.DumpPath, "*.txt"))
                {
                    if (Int32.TryParse(Path.GetFileNameWithoutExtension(file), out int sheetIndex))
                    {
                        foreach (String line in File.ReadLines(file, Encoding.UTF8))
                        {
                            if (line.StartsWith("\t"))
                            {
                                continue;
                            }

                            int pos = line.IndexOf("=");
                            if (pos > 0)
                            {
                                Boolean isArray = line[pos - 1] == '{';
                                String formula = line.Substring(pos);
                                if (isArray)
                                {
                                    formula = formula.Substring(0, formula.Length - 1);
                                }

                                foreach (Match m in fnRegex.Matches(formula))
                                {
                                    functions.Add(m.Groups[1].Value);
                                }
                            }
                        }
                    }
                }
            }

            Functions.AddRange(functions.OrderBy(f => f));
        }

        /// <summary>
        /// Captures a name made of letters, digits, '_' or '.' directly before '(' when it starts
        /// the text or follows an operator, '(', ':', ',', '!' or whitespace;
        /// "=IF(A1&gt;0,MAX(B1:B2),0)" yields IF and MAX.
        /// </summary>
        private static Regex fnRegex = new Regex(@"(?<=[+\-^*/%=><&(:,!\s]|^)([A-Za-z_.0-9]+)\(");

        public DelegateCommand RefreshMetaCommand { get; }

        /// <summary>
        /// Results are cleared before Initialize because Initialize appends to them; the rewritten
        /// meta file and context.UpdateConfig then reflect the reloaded lists.
        /// </summary>
        private void OnRefreshMetaCommandExecuted(DelegateCommand cmd)
        {
            LoadMeta();
            RunResults.Clear();
            OutputResults.Clear();
            Initialize();
            IdentifyFunctions();
            WriteMetaFile();
            context.UpdateConfig(this);
        }

        /// <summary>
        /// A trimmed line ending in ':' starts a new section, so a description line ending in ':'
        /// is taken as a header; lines before the first header or under unknown headers are
        /// ignored. All lines are trimmed, so indentation inside the description is lost.
        /// </summary>
        private void LoadMeta()
        {
            Attributes.Clear();
            Functions.Clear();
            Run.Clear();
            Outputs.Clear();
            String section = null;
            String metaFilePath = Path.Combine(FolderPath, "meta.txt");
            var desc = new StringBuilder();
            foreach (String line in File.ReadAllLines(metaFilePath, Encoding.UTF8))
            {
                String trimmedLine = line.Trim();
                if (trimmedLine.EndsWith(":"))
                {
                    section = trimmedLine.Substring(0, trimmedLine.Length - 1);
                    continue;
                }

                switch (section)
                {
                    case "Attributes":
                        AddAttributeValue(trimmedLine);
                        continue;
                    case "Functions":
                        Functions.Add(trimmedLine);
                        continue;
                    case "Run":
                        Run.Add(trimmedLine);
                        continue;
                    case "Outputs":
                        Outputs.Add(trimmedLine);
                        continue;
                    case "Description":
                        desc.AppendLine(trimmedLine);
                        continue;
                }
            }

            // AppendLine adds Environment.NewLine after each line; only the final "\r\n" is cut,
            // so "a" and "b" become "a\r\nb".
            String descStr = desc.ToString();
            if (descStr.EndsWith("\r\n"))
            {
                descStr = descStr.Substring(0, descStr.Length - 2);
            }

            Description = descStr;
        }

        /// <summary>
        /// Writes the sections LoadMeta parses, with entries tab-indented (LoadMeta trims the tab
        /// away); the description is written unindented and can span several lines.
        /// </summary>
        public void WriteMetaFile()
        {
            IdentifyFunctions();

            using (StreamWriter writer =
                new StreamWriter(Path.Combine(FolderPath, "meta.txt"), false, Encoding.UTF8))
            {
                writer.WriteLine("Functions:");
                foreach (String fn in Functions)
                {
                    writer.Write('\t');
                    writer.WriteLine(fn);
                }
                writer.WriteLine("Attributes:");
                foreach (KeyValuePair<String, String> attr in Attributes)
                {
                    writer.Write('\t');
                    writer.Write(attr.Key);
                    writer.Write("=");
                    writer.WriteLine(attr.Value);
                }

                writer.WriteLine("Run:");
                foreach (String run in Run)
                {
                    writer.Write('\t');
                    writer.WriteLine(run);
                }
                writer.WriteLine("Outputs:");
                foreach (String run in Outputs)
                {
                    writer.Write('\t');
                    writer.WriteLine(run);
                }
                writer.WriteLine("Description:");
                writer.WriteLine(Description ?? String.Empty);
            }

            // Written without a byte order mark, unlike meta.txt which uses Encoding.UTF8. Each
            // result path keeps its leading separator after FolderPath is cut off, so with
            // FolderPath "C:\T\Sum" the file "C:\T\Sum\a.xlsx" gives "/a.xlsx", and Excel results
            // also write "/a" without the extension; each FilePath must start with FolderPath.
            using (StreamWriter writer = new StreamWriter(Path.Combine(FolderPath, ".gitignore"), false, new UTF8Encoding(false)))
            {
                foreach (var file in RunResults.Concat(OutputResults.Cast<FileResult>()))
                {
                    if (file is ExcelFileResult)
                    {
                        var name = file.FilePath.Substring(FolderPath.Length);
                        name = name.RemoveSuffix(Path.GetExtension(name)).Trim();
                        writer.WriteLine(name.Replace("\\", "/"));
                    }
                    writer.WriteLine(file.FilePath.Substring(FolderPath.Length).Replace("\\", "/"));
                }
            }
        }

        /// <summary>
        /// Defaults are stored in the backing fields directly, so they raise no PropertyChanged and
        /// are not added to Attributes or written to meta.txt.
        /// </summary>
        private void Initialize()
        {
            if (!Attributes.TryGetValue("Category", out _Category))
            {
                _Category = "UnitTest";
            }

            if (!Attributes.TryGetValue("Speed", out _Speed))
            {
                _Speed = "Fast";
            }

            foreach (var run in this.Run)
            {
                RunResults.Add(new ExcelFileResult(this, run, false));
            }

            foreach (var output in this.Outputs)
            {
                // Creates each output's parent folder in advance so a run can write the output
                // there.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(FolderPath, output)));
                var ext = Path.GetExtension(output);
                if (ext.EqualsI(".xls") || ext.EqualsI(".xlsx"))
                {
                    OutputResults.Add(new ExcelFileResult(this, output, true));
                }
                else
                {
                    OutputResults.Add(new OtherFileResult(this, output));
                }
            }
            // A missing or unreadable LastRun.xml must not stop the case from loading, so its
            // errors are dropped and the results keep their fresh state.
            try
            {
                LoadLastRunState();
            }
            catch { }
        }

        public DelegateCommand TestCommand { get; }

        private async void OnTestCommandExecuted(DelegateCommand cmd)
        {
            await RunTest(false);
        }

        public DelegateCommand TestInExcelCommand { get; }

        /// <summary>
        /// Excel runs must start on Excel's main thread; from another thread the handler re-queues
        /// itself as a macro and returns, and the queued call runs the test.
        /// </summary>
        private async void OnTestInExcelCommandExecuted(DelegateCommand cmd)
        {
            if (!ExcelDnaUtil.IsMainThread)
            {
                ExcelAsyncUtil.QueueAsMacro(() => OnTestInExcelCommandExecuted(cmd));
                return;
            }
            await RunTest(true);
        }

        /// <summary>
        /// Static, so it is shared by every test case; elapsed times are right only while one case
        /// runs at a time.
        /// </summary>
        static readonly Stopwatch watch = new Stopwatch();

        /// <summary>
        /// With singleRun true a run is refused while context.RunInProgress is set, and the flag is
        /// set and reset here; batch callers pass false and manage the flag. Results run one after
        /// another, Excel results first. On an error the message is logged and the method returns,
        /// skipping status, timing and saving, while finally still resets the flag.
        /// </summary>
        public async Task RunTest(Boolean inExcel, Boolean singleRun = true)
        {
            if (singleRun && context.RunInProgress)
            {
                return;
            }

            watch.Restart();
            // The log is cleared through the dispatcher so the UI-bound collection is changed on
            // its own thread.
            context.Dispatcher.BeginInvoke(new Action(() => LogEntries.Clear()));
            CleanCommand.Execute();
            try
            {
                if (singleRun)
                {
                    context.RunInProgress = true;
                }
                foreach (ExcelFileResult res in RunResults)
                {
                    await res.RunAndCompare(inExcel);
                }

                foreach (FileResult res in OutputResults)
                {
                    await res.RunAndCompare(inExcel);
                }
            }
            catch (Exception ex)
            {
                AppendMessage("The run could not be completed. Error details: " + ex.Message, TestRunStatus.NotRun);
                return;
            }
            finally
            {
                if (singleRun)
                {
                    context.RunInProgress = false;
                }
            }
            if (singleRun)
            {
                PrilaNexRibbon.ShowTestRunnerWindow();
            }
            UpdateRunStatus();
            watch.Stop();

            RunTime = watch.Elapsed.ToString();
            RaisePropertyChanged("RunTime");
            // Invariant culture keeps the day/abbreviated-month/year 24-hour stamp independent of
            // the machine's language.
            EndTime = DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            RaisePropertyChanged("EndTime");

            SaveLastRunState();
        }

        /// <summary>
        /// One failure wins over all else; Passed needs every result to pass, which also holds when
        /// the case has no results; any other mix gives NotRun.
        /// </summary>
        public void UpdateRunStatus()
        {
            if (RunResults.Concat(OutputResults).Any(s => s.Match == TestRunStatus.Failed))
            {
                OverallRunStatus = TestRunStatus.Failed;
            }
            else if (RunResults.Concat(OutputResults).All(s => s.Match == TestRunStatus.Passed))
            {
                OverallRunStatus = TestRunStatus.Passed;
            }
            else
            {
                OverallRunStatus = TestRunStatus.NotRun;
            }
        }

        public DelegateCommand CleanCommand { get; }

        /// <summary>
        /// Deletes each result's produced file so a new run cannot compare against output left by
        /// an earlier one.
        /// </summary>
        private void OnCleanCommandExecuted(DelegateCommand cmd)
        {
            foreach (ExcelFileResult res in RunResults)
            {
                res.DeleteFile();
            }

            foreach (FileResult res in OutputResults)
            {
                res.DeleteFile();
            }
        }

        public DelegateCommand OpenFolderCommand { get; }

        private void OnOpenFolderCommandExecuted(DelegateCommand command)
        {
            Process.Start(FolderPath);
        }

        public TestRunStatus OverallRunStatus
        {
            get => _OverallRunStatus;
            set
            {
                _OverallRunStatus = value;
                RaisePropertyChanged("OverallRunStatus");
            }
        }

        /// <summary>
        /// Posts to the dispatcher so it can be called from threads other than the UI thread; the
        /// entry appears in LogEntries later, not on return.
        /// </summary>
        public void AppendMessage(String message, TestRunStatus status)
        {
            context.Dispatcher.BeginInvoke(new Action(() => LogEntries.Add(new TestLogEntry(message, status))));
        }
    }

    /// <summary>
    /// Awaiting an instance always yields, since IsCompleted is false, and resumes the rest of the
    /// async method when Excel runs the queued macro.
    /// </summary>
    struct ExcelAvailable : INotifyCompletion
    {
        public bool IsCompleted => false;

        // Called by C# to schedule continuation. We implement via ExcelAsyncUtil.
        public void OnCompleted(Action continuation)
        {
            ExcelAsyncUtil.QueueAsMacro(new ExcelAction(continuation));
        }

        // Called by C# to get the "result". There is none, really.
        public void GetResult() { }

        // Called by C# to get an awaiter. We implement this on the struct itself.
        public ExcelAvailable GetAwaiter()
        {
            return this;
        }
    }
}
