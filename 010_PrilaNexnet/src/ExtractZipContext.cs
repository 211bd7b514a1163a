/*
 * Backs an Excel dialog that builds an =ExtractZip.SK formula from an archive path, an optional
 * password, an optional output directory and an overwrite flag. State comes either from the
 * current selection or from parsing an existing formula. Both paths reset the arguments through
 * initialize while the initializing flag holds off UpdateFormula. Property setters raise change
 * notifications, and UpdateFormula rebuilds FormulaText from the current values. On accept, the
 * chosen file names can be written into cells below an optional label.
 */
using System;
using System.Linq;
using System.Text;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net {
    class ExtractZipContext : FunctionContextBase {
        public FilePathsArgument FilePaths { get; private set; }

        /// <summary>
        /// While true, UpdateFormula returns at once, so half-reset or half-loaded arguments never
        /// replace FormulaText during a load.
        /// </summary>
        private bool initializing = false;

        public ExtractZipContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false) : base(selection, formulaNodePtr, minimalContext) {
            
        }

        private void initialize() {
            FilePaths = new FilePathsArgument(this, () => { }, "All Files (*.*)|*.*", false, false, false);

            _Directory = RefEditValue.Empty(this);
            _Password = RefEditValue.Empty(this);
        }

        protected override void LoadFromSelection(Range selection) {
            initializing = true;
            initialize();

            // If the selection cannot be read as a path once its quotes are stripped, the browse
            // control is shown instead.
            if (!FilePaths.InterpretRangeAsPath(selection, dequote: true)) {
                FilePaths.ShowBrowse = true;
            }

            initializing = false;
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader) {
            initializing = true;
            initialize();

            FilePaths.Load(loader, 0);

            // The argument positions match the order UpdateFormula writes them: path 0, password
            // 1, directory 2, overwrite 3.
            loader.GetRangeArgument(1, out _Password);
            loader.GetRangeArgument(2, out _Directory);

            // Sets the backing field directly, so no change notification fires while loading.
            if (!Directory.IsBlank) _IsDirectorySelected = true;

            var overwrite = loader.GetScalarArgumentValue(3, out var errorValue, typeof(bool));
            // A null result restores the default of true.
            if (overwrite == null) _Overwrite = true;
            else _Overwrite = (bool)overwrite;

            initializing = false;
        }

        private RefEditValue _Password;
        public RefEditValue Password {
            get { return _Password; }
            set {
                if (_Password != value) {
                    _Password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }
        private RefEditValue _Directory;
        public RefEditValue Directory {
            get { return _Directory;  }
            set {
                if (_Directory != value) {
                    _Directory = value;
                    // Whether a directory is selected follows from its blankness, and both
                    // properties are announced so that bound views refresh together.
                    _IsDirectorySelected = !Directory.IsBlank;
                    RaisePropertyChanged("Directory");
                    RaisePropertyChanged("IsDirectorySelected");
                }
            }
        }

        private bool _IsDirectorySelected;
        public bool IsDirectorySelected {
            get { return _IsDirectorySelected; }
            set {
                _IsDirectorySelected = value;
                RaisePropertyChanged("IsDirectorySelected");
            }
        }

        private bool _Overwrite = true;
        public bool Overwrite {
            get { return _Overwrite; }
            set {
                _Overwrite = value;
                RaisePropertyChanged("Overwrite");
            }
        }

        private string _Message;
        public string Message {
            get { return _Message; } set { _Message = value; RaisePropertyChanged("Message"); }
        }

        private string _GlobalError = string.Empty;
        public string GlobalError {
            get { return _GlobalError; } set { _GlobalError = value; RaisePropertyChanged("GlobalError"); }
        }

        /// <summary>
        /// The checks run in order and return the first failure: global error, then no file
        /// selected, then the path argument's file error, then the base checks.
        /// </summary>
        protected override string Validate() {
            if (!string.IsNullOrEmpty(GlobalError)) return GlobalError;

            if (!FilePaths.HasFile) return "Please select a file";
            if (!string.IsNullOrEmpty(FilePaths.FileError)) return FilePaths.FileError;

            return base.Validate();
        }


        protected override string OnTargetCellSelected(ref Range range) {
            int row = 0, col = 0;

            // An unset path argument is bound to the cell one column right of the chosen cell (row
            // 0 and col 1 give Cells[1,2]). The target is then narrowed to the first cell of its
            // first row.
            if (FilePaths.PathRange.EvaluatedValue == null) {
                col++;


                FilePaths.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[row+1, col+1] as Range, this));
            }
            range = range.Cells[row+1, 1] as Range;
            
            return null;
        }

        protected override void OnAccept() {          
            if (FilePaths.PathRange.EvaluatedValue is Range pathRange) {
                var target = pathRange.Cells[1, 1] as Range;

                // The "Filename" or "Filenames" label goes into the cell above the first path cell
                // only when that row exists (row above 1) and the cell is empty.
                if (FilePaths.WriteFileNamesLabel && target.Row > 1 && (target.Offset[-1].Value2 == null)) {
                    target.Offset[-1].Value2 = (FilePaths.HasMultipleFiles ? "Filenames" : "Filename");
                    SetCellStyle(target.Offset[-1], LabelStyle);
                }

                if (FilePaths.WriteFileName) {
                    var path = (ExcelDnaUtil.Application as Application).ActiveWorkbook.FullName;
                    path = System.IO.Path.GetDirectoryName(path);
                    // FileNames holds one name per line, and each name goes into the next cell
                    // down, stepping with Cells[2,1]. With relative paths, each cell gets a
                    // RelativePath.SK formula relative to the active workbook's folder.
                    var files = FilePaths.FileNames.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (var file in files) {
                        if (FilePaths.UseRelativePath) {
                            target.Formula = "=RelativePath.SK(\"" + PathHelper.RelativePath(file, path) + "\")";
                        } else {
                            target.Value = file;
                        }
                        SetCellStyle(target, ValueStyle);
                        target = target.Cells[2, 1] as Range;

                    }
                }
            }
        }

        public override void UpdateFormula() {
            if (initializing) return;

            var sb = new StringBuilder();
            sb.Append("=ExtractZip.SK(");

            sb.Append(FilePaths.PathRange.FormulaText);

            // Trailing arguments are dropped when blank. With no password and no directory the
            // result is =ExtractZip.SK(path), and a password alone gives
            // =ExtractZip.SK(path,password). A directory always brings the password slot and the
            // overwrite flag with it, as in =ExtractZip.SK(path,password,dir,true).
            if (Password.IsBlank && Directory.IsBlank) {
                sb.Append(")");
            } else {
                sb.Append(",");
                sb.Append(Password.FormulaText);
                if (!Directory.IsBlank) {
                    sb.Append(",");
                    sb.Append(Directory.FormulaText).Append(",");
                    if (Overwrite) sb.Append("true");
                    else sb.Append("false");
                }
                sb.Append(")");

            }
                       
            FormulaText = sb.ToString();
        }
    }
}
