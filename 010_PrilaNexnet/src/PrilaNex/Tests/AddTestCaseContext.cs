/*
 * Builds the state behind adding a test case: it scans a chosen folder into a tree of Folder and
 * File nodes, lets each file be given a FileType, and checks the entered name and category. The
 * constructor reads categories and the test folder from a TestContext, locks the name when the
 * chosen folder sits directly inside the test folder, and runs the mark command once so recently
 * written files start out marked. MarkAsOutput gives the requested type to files in the top folder
 * and Output to files in subfolders. Collect then splits the marked paths into test, output and
 * copy lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using PrilaNex.AppModel;

namespace PrilaNex.Tests
{
    public class AddTestCaseContext : net.PropertyChangedNotifier
    {
        private string rootPath;
        private string _Name;
        private string _Category = "UnitTest";
        /// <summary>
        /// Day, abbreviated month, four-digit year and 24-hour time; the colons are escaped so they
        /// stay literal rather than being read as the culture's time separator.
        /// </summary>
        public const string DateTimeFormat = "dd-MMM-yyyy HH\\:mm\\:ss";
        /// <summary>
        /// Defaults to midnight today, so the first marking picks up only files written today.
        /// </summary>
        private string _ModifiedThreshold = DateTime.Today.ToString(DateTimeFormat, CultureInfo.InvariantCulture);

        internal AddTestCaseContext(TestContext context, string folderPath)
        {
            // With no Category values in the context, the two built-in categories are used; either
            // way the list is sorted for display.
            context.AttributeValues.TryGetValue("Category", out HashSet<string> cats);
            if (cats == null) cats = new HashSet<string>() { "UnitTest", "UseCase" };
            Categories = cats.OrderBy(c => c).ToList();
            this.rootPath = context.TestFolder;

            if (!string.IsNullOrEmpty(folderPath))
            {
                this.SourceFolder = new Folder(folderPath);
                // Exact string comparison of the parent directory, so the name locks only for an
                // immediate child of the test folder written in the same form as TestFolder.
                if (Path.GetDirectoryName(folderPath) == this.rootPath)
                {
                    this._Name = Path.GetFileName(folderPath);
                    IsNameReadOnly = true;
                }
            }

            MarkAsOutputCommand = new net.DelegateCommand(this.OnMarkAsOutputCommandExecuted);
            // Pre-marks files at construction using the default threshold; nothing happens when no
            // folder was given.
            if (SourceFolder != null) MarkAsOutputCommand.Execute();
        }

        public string Name { get { return _Name; } set { _Name = value; RaisePropertyChanged("Name"); } }
        public string Category { get { return _Category; } set { _Category = value; RaisePropertyChanged("Category"); } }
        public List<string> Categories { get; }
        public bool IsNameReadOnly { get; }

        public Folder SourceFolder { get; }

        public bool Validate()
        {
            if (string.IsNullOrEmpty(Name))
            {
                MessageBox.Show("Please enter a descriptive name for the test case");
                return false;
            }

            if (string.IsNullOrEmpty(Category))
            {
                MessageBox.Show("Please select or enter a category for the test case");
                return false;
            }

            var inv = Path.GetInvalidPathChars();
            if (Name.Any(c => inv.Contains(c)))
            {
                MessageBox.Show("The test case name must be a valid name for a folder");
                return false;
            }

            // Test case names are folder names under the test folder, compared without regard to
            // case. A locked name is the chosen folder's own, so that folder is no duplicate.
            if (!IsNameReadOnly && Directory.EnumerateDirectories(this.rootPath).Any(n => Path.GetFileName(n).EqualsI(Name)))
            {
                MessageBox.Show("A test case with this name already exists");
                return false;
            }

            // With no source folder there is no tree to check, so this rule is skipped.
            if (SourceFolder != null && !SourceFolder.HasTestFiles())
            {
                MessageBox.Show("At least one file must be marked as a test case");
                return false;
            }


            return true;
        }

        public string ModifiedThreshold { get { return _ModifiedThreshold; } set { _ModifiedThreshold = value; RaisePropertyChanged("ModifiedThreshold"); } }

        public net.DelegateCommand MarkAsOutputCommand { get; }
        private void OnMarkAsOutputCommandExecuted(net.DelegateCommand cmd)
        {
            if (SourceFolder == null) return;
            DateTime d;
            // A null threshold becomes empty and fails the parse; AssumeLocal matches the local
            // LastWriteTime it is compared with.
            if (!DateTime.TryParseExact(ModifiedThreshold ?? string.Empty, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
            {
                MessageBox.Show("Threshold cannot be parsed as a date. Use format dd-MMM-yyyy HH:mm:ss");
                return;
            }

            // Top-level files get Test; files in subfolders get Output through the recursion.
            SourceFolder.MarkAsOutput(d, FileType.Test);
        }

        public class Folder : net.PropertyChangedNotifier
        {
            public List<Folder> Folders { get; } = new List<Folder>();
            public List<File> Files { get; } = new List<File>();
            /// <summary>
            /// Holds the same nodes as Folders and Files in one list, subfolders first, each group
            /// in enumeration order.
            /// </summary>
            public List<object> Children { get; } = new List<object>();

            public Folder(string path)
            {
                Path = path;
                Name = System.IO.Path.GetFileName(path);

                // Recurses through the whole subtree when constructed, so a large or unreadable
                // directory is felt here.
                foreach (var p in Directory.EnumerateDirectories(path))
                {
                    Folders.Add(new Folder(p));
                    Children.Add(Folders.Last());
                }

                foreach (var p in Directory.EnumerateFiles(path))
                {
                    Files.Add(new File(p));
                    Children.Add(Files.Last());
                }
            }

            public string Path { get; }
            public string Name { get; }

            /// <summary>
            /// Depth-first: true as soon as any file at any depth is Test.
            /// </summary>
            public bool HasTestFiles()
            {
                if (this.Files.Any(f => f.FileType == FileType.Test)) return true;
                return this.Folders.Any(f => f.HasTestFiles());
            }

            /// <summary>
            /// Appends to the caller's lists without clearing them; Input goes to copyFiles, Ignore
            /// is dropped, and any other value throws.
            /// </summary>
            public void Collect(List<string> testFiles, List<string> outFiles, List<string> copyFiles)
            {
                foreach (var f in this.Files)
                {
                    switch (f.FileType)
                    {
                        case FileType.Input:
                            copyFiles.Add(f.Path);
                            continue;

                        case FileType.Output:
                            outFiles.Add(f.Path);
                            continue;

                        case FileType.Test:
                            testFiles.Add(f.Path);
                            continue;

                        case FileType.Ignore:
                            continue;

                        default:
                            throw new NotImplementedException();

                    }
                }

                foreach (var f in this.Folders)
                {
                    f.Collect(testFiles, outFiles, copyFiles);
                }
            }

            /// <summary>
            /// The type applies only at this level, since subfolders always receive Output. Files
            /// written strictly before the threshold keep their current type: with a threshold of
            /// midnight today, a file written at 09:15 today is marked and one written yesterday is
            /// untouched.
            /// </summary>
            public void MarkAsOutput(DateTime modifiedTime, FileType type)
            {
                foreach (var sf in this.Folders)
                {
                    sf.MarkAsOutput(modifiedTime, FileType.Output);
                }

                foreach (var f in this.Files)
                {
                    var fi = new FileInfo(f.Path);
                    if (fi.LastWriteTime < modifiedTime) continue;
                    f.FileType = type;
                }
            }
        }

        public class File : net.PropertyChangedNotifier
        {
            /// <summary>
            /// Only .xlsx offers Test; the extension is lower-cased first, so ".XLSX" matches too.
            /// </summary>
            static List<FileType> xlsxFileTypes = new List<FileType>() { FileType.Input, FileType.Test, FileType.Output, FileType.Ignore };
            static List<FileType> xlsFileTypes = new List<FileType>() { FileType.Input, FileType.Output, FileType.Ignore };
            static List<FileType> otherFileTypes = new List<FileType>() { FileType.Input, FileType.Output, FileType.Ignore };

            public File(string path)
            {
                this.Path = path;
                this.Name = System.IO.Path.GetFileName(path);

                switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".xlsx":
                        this.AvlFileTypes = xlsxFileTypes;
                        break;

                    case ".xls":
                        this.AvlFileTypes = xlsFileTypes;
                        break;

                    default:
                        this.AvlFileTypes = otherFileTypes;
                        break;
                }

                // A snapshot taken at construction, in the same format as the threshold so the two
                // read alike.
                this.Modified = new System.IO.FileInfo(path).LastWriteTime.ToString(AddTestCaseContext.DateTimeFormat, CultureInfo.InvariantCulture);
            }

            public string Path { get; }
            public string Name { get; }
            public string Modified { get; }

            public List<FileType> AvlFileTypes { get; }

            /// <summary>
            /// Not set by the constructor, so it holds the enum's default until marked or changed.
            /// </summary>
            private FileType _FileType;
            public FileType FileType
            {
                get { return _FileType; }
                set
                {
                    _FileType = value;
                    RaisePropertyChanged("FileType");
                }
            }
        }
    }
}
