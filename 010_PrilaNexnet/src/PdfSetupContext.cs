/*
 * Backs a setup window that turns a sample PDF into a saved extraction config. A chosen PDF is
 * copied into the config folder and rendered by an external Java jar into per-page PNG images and
 * a words JSON inside a fresh temp folder. The user draws rectangles and separators on the page
 * images, either one search area or a table's start, end and table areas, plus mask areas inside
 * them. SelectedAreas and Separator push every edit to ImageViewer. Saving crops template images
 * and writes Config.json, Words.json and Files.json into the config folder, and testing runs the
 * matcher against those files. The config folder must be set before anything is copied or
 * rendered.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrilaNex.net
{
    class PdfSetupContext : WindowContext
    {
        #region Constructor

        /// <summary>
        /// configFolder becomes ConfigPath.FileNames, which ParentDirectory reads on demand. With
        /// New false the constructor loads the saved setup at once, and that render needs
        /// ParentDirectory. This is why ConfigPath is built before LoadConfigFiles runs.
        /// </summary>
        public PdfSetupContext(string configFolder = null, bool New = true)
        {
            isSubWindow = true;
            // LoadPreview is this picker's callback, so choosing a sample PDF copies it and
            // triggers the first render. The filter offers PDFs first and then all files.
            SampleFilePath = new FunctionContextBase.FilePathsArgument(this, LoadPreview, "PDF (.pdf)|*.pdf| All Files (*.*)|*.*", false, false, false);
            // The config folder picker has an empty callback. Changing the folder does nothing
            // immediately; later copies, renders and saves pick up the new path through
            // ParentDirectory.
            ConfigPath = new FunctionContextBase.FilePathsArgument(this, (() => { }), "Excel Files (.xlsx)|*.xlsx|All Files (*.*)|*.*", true, false, true)
            {
                FileNames = configFolder
            };
            // The field is set directly. Assigning through PasswordRange would start a render
            // before any sample file exists.
            _PasswordRange = RefEditValue.Empty(this);
            AddFilesCommand = new DelegateCommand(OnAddFilesCommandExecuted);
            LeftCommand = new DelegateCommand(OnLeftCommandExecuted);
            RightCommand = new DelegateCommand(OnRightCommandExecuted);
            AddCommand = new DelegateCommand(OnAddCommandExecuted);
            AddColSeparatorCommand = new DelegateCommand(OnAddColSeparatorCommandExecuted);
            AddRowSeparatorCommand = new DelegateCommand(OnAddRowSeparatorCommandExecuted);
            SaveCommand = new DelegateCommand(OnSaveCommandExecuted);
            TestCommand = new DelegateCommand(OnTestCommandExecuted);
            // Caches matcher results by file name so that moving between pages after a test can
            // redraw without running the matcher again. SaveConfig empties the cache because the
            // results depend on the saved config.
            FileMatches = new Dictionary<string, DataFunctions.Matches>();
            // The DPI choices are strings because they bind to the view. SelectedDpi parses them
            // as doubles to get the rescaling ratio.
            DpiList = new List<string>() { "96", "120", "144", "168", "192" };
            // IsNew decides whether LoadPreview copies the sample and registers it as the first
            // test file. An existing setup is rebuilt from the folder's JSON files instead.
            IsNew = New;
            if (!IsNew)
            {
                LoadConfigFiles();
            }
        }

        /// <summary>
        /// A rectangle whose position and size are kept as text for binding. Its role comes from
        /// AreaName: the search area, the table start, end or table area, or any other name for a
        /// mask area. Setters redraw through ImageViewer, so the back-reference to the owning
        /// context is needed for role names, the shown page and the separators.
        /// </summary>
        internal class SelectedAreas : PropertyChangedNotifier
        {
            private PdfSetupContext context;

            private string _AreaName;
            private string _XStart;
            private string _YStart;
            private string _SelectionWidth;
            private string _SelectionHeight;
            private bool _ViewSelection;
            private bool _IsSelecting;
            private bool _IsPageReadOnly;
            private bool _IsFieldReadOnly;
            /// <summary>
            /// The page on which the area was drawn. An area is drawn and editable only while the
            /// viewer shows this page of the sample file.
            /// </summary>
            private string _SetupPage = "1";
            private bool _IsFieldSelectable = true;
            /// <summary>
            /// While false, the coordinate setters skip ImageViewer.UpdateSelection. ModifyArea
            /// clears it while it rescales all four values, and SelectedDpi redraws afterwards.
            /// </summary>
            public bool Update { get; set; } = true;

            public SelectedAreas(PdfSetupContext context)
            {
                this.context = context;
                DeleteCommand = new DelegateCommand(OnDeleteCommandExecuted);
            }

            /// <summary>
            /// The role checks elsewhere compare this name case-insensitively with the context's
            /// FixedAreaName, TableStartArea, TableEndArea and TableArea. Any other name marks a
            /// mask area, whose name becomes the variable name in the config.
            /// </summary>
            public string AreaName
            {
                get { return _AreaName; }
                set
                {
                    _AreaName = value;
                    if (_AreaName == value) return;
                    ImageViewer.UpdateSelection(context, this);
                    RaisePropertyChanged("AreaName");
                }
            }
            public string XStart
            {
                get { return _XStart; }
                set
                {
                    if (_XStart == value) return;
                    _XStart = value;
                    // The redraw is skipped during bulk rescaling. ViewSelection, in contrast,
                    // redraws unconditionally.
                    if (Update)
                        ImageViewer.UpdateSelection(context, this);
                    RaisePropertyChanged("XStart");
                }
            }
            public string YStart
            {
                get { return _YStart; }
                set
                {
                    if (_YStart == value) return;
                    _YStart = value;
                    if (Update)
                        ImageViewer.UpdateSelection(context, this);
                    // When the end offset is computed rather than typed, it depends on the end
                    // area's Y and on the table area's bottom edge. Moving either area vertically
                    // refreshes EndAreaOffset.
                    if (context.IsEndArea && context.IsEndOffsetReadOnly)
                    {
                        if (_AreaName.EqualsI(context.TableEndArea) || _AreaName.EqualsI(context.TableArea))
                            context.UpdateEndOffset();
                    }
                    RaisePropertyChanged("YStart");
                }
            }
            public string SelectionWidth
            {
                get { return _SelectionWidth; }
                set
                {
                    if (_SelectionWidth == value) return;
                    _SelectionWidth = value;
                    if (Update)
                        ImageViewer.UpdateSelection(context, this);
                    RaisePropertyChanged("SelectionWidth");
                }
            }
            public string SelectionHeight
            {
                get { return _SelectionHeight; }
                set
                {
                    if (_SelectionHeight == value) return;
                    _SelectionHeight = value;
                    if (Update)
                        ImageViewer.UpdateSelection(context, this);
                    // Only the table area's height enters the offset, because the offset is end.Y
                    // minus (table.Y plus table.Height). For example, table Y 100 and height 300
                    // with end Y 450 give an offset of 50.
                    if (context.IsEndArea && context.IsEndOffsetReadOnly && _AreaName.EqualsI(context.TableArea))
                    {
                        context.UpdateEndOffset();
                    }
                    RaisePropertyChanged("SelectionHeight");
                }
            }

            /// <summary>
            /// Moves an area to another page and keeps the drawing and editability in step. The
            /// template image for the requested page is loaded first, even when the page is
            /// unchanged or later rejected, so Start or End image follows the request. Drawings on
            /// the old page are then cleared. The new page is either enabled and redrawn or made
            /// read-only, and finally the end offset mode is re-evaluated.
            /// </summary>
            public string SetupPage
            {
                get { return _SetupPage; }
                set
                {
                    context.LoadTemplateImgSource(this, value);
                    if (_SetupPage == value) return;
                    int page;
                    // On non-numeric text the message is shown and the previous page stays stored.
                    if (!int.TryParse(value, out page))
                    {
                        PrilaNexRibbon.ShowErrorMessage(_AreaName + " Page must be a number", 0);
                        return;
                    }
                    // The page must lie within the sample's page count. For example, with
                    // SamplePages 3, the value "4" is rejected with the range message.
                    if (page < 1 || page > context.SamplePages)
                    {
                        PrilaNexRibbon.ShowErrorMessage(_AreaName + " Page must be a number between 1 and " + context.SamplePages, 0);
                        return;
                    }
                    // Drawings exist only for the page currently shown, so clearing is needed only
                    // when the area was on that page.
                    if (_SetupPage.EqualsI(context._PageNo))
                    {
                        // The table area and its separators are tied to the start area's page, as
                        // UpdateSelection also shows. They are cleared and redrawn together with
                        // the start area.
                        if (_AreaName.EqualsI(context.TableStartArea))
                        {
                            foreach (Separator cs in context.ColumnSeparators)
                            {
                                ImageViewer.ClearSelection(context, null, cs);
                            }
                            if (context.RowSeparators.Count != 0)
                                ImageViewer.ClearSelection(context, null, context.RowSeparators[0]);
                            if (context.TableSelArea != null)
                                ImageViewer.ClearSelection(context, context.TableSelArea);
                        }
                        // Mask areas inside this area move with it, so their drawings are cleared
                        // too.
                        foreach (var m in ChildAreas)
                        {
                            ImageViewer.ClearSelection(context, m);
                        }
                        ImageViewer.ClearSelection(context, this);
                    }
                    // Coordinates become editable again only when the new page is the one shown
                    // and the shown file is the sample; otherwise the area stays stored but
                    // locked.
                    if (value.EqualsI(context._PageNo) && context.IsSampleFile)
                    {
                        IsFieldReadOnly = false;
                        IsFieldSelectable = true;
                        if (_AreaName.EqualsI(context.TableStartArea))
                        {
                            var area = context.TableSelArea;
                            area.IsFieldReadOnly = false;
                            area.IsFieldSelectable = true;
                            ImageViewer.UpdateSelection(context, area);
                            foreach (Separator cs in context.ColumnSeparators)
                            {
                                ImageViewer.UpdateSeparator(context, cs);
                                // Separators take the start area's selectable state so they can be
                                // picked only where the table is visible.
                                cs.IsFieldSelectable = IsFieldSelectable;
                            }
                            if (context.RowSeparators.Count != 0)
                            {
                                ImageViewer.UpdateSeparator(context, context.RowSeparators[0]);
                                context.RowSeparators[0].IsFieldSelectable = IsFieldSelectable;
                            }
                        }
                        foreach (var m in ChildAreas)
                        {
                            ImageViewer.UpdateSelection(context, m);
                            m.IsFieldSelectable = IsFieldSelectable;
                        }
                        ImageViewer.UpdateSelection(context, this);
                    }
                    else
                    {
                        // Moving to a page not on screen locks the coordinates and prevents
                        // picking this area and everything tied to it.
                        IsFieldReadOnly = true;
                        IsFieldSelectable = false;
                        if (_AreaName.EqualsI(context.TableStartArea))
                        {
                            var area = context.TableSelArea;
                            if (area != null)
                            {
                                area.IsFieldReadOnly = true;
                                area.IsFieldSelectable = false;
                                foreach (Separator cs in context.ColumnSeparators)
                                {
                                    cs.IsFieldSelectable = IsFieldSelectable;
                                }
                                if (context.RowSeparators.Count != 0)
                                    context.RowSeparators[0].IsFieldSelectable = IsFieldSelectable;
                            }
                        }
                        foreach (var m in ChildAreas)
                        {
                            m.IsFieldSelectable = IsFieldSelectable;
                        }
                    }
                    // The value is stored only after the clearing above, because that clearing
                    // compares the old page with the shown page.
                    _SetupPage = value;
                    // The end offset is editable only when the start and end areas sit on
                    // different pages, so a page change on either one re-evaluates that mode.
                    if (_AreaName.EqualsI(context.TableStartArea) || _AreaName.EqualsI(context.TableEndArea))
                    {
                        context.UpdateEndOffsetProp();
                    }
                    RaisePropertyChanged("SetupPage");
                }
            }

            public bool ViewSelection
            {
                get { return _ViewSelection; }
                set
                {
                    if (_ViewSelection == value) return;
                    _ViewSelection = value;
                    ImageViewer.UpdateSelection(context, this);
                    RaisePropertyChanged("ViewSelection");
                }
            }

            public bool IsSelecting
            {
                get { return _IsSelecting; }
                set
                {
                    if (_IsSelecting == value) return;
                    _IsSelecting = value;
                    RaisePropertyChanged("IsSelecting");
                }
            }

            public DelegateCommand DeleteCommand { get; private set; }

            /// <summary>
            /// Removes the drawing and then the area from MaskAreas. Mask areas are the only ones
            /// added to that collection; for other areas the Remove finds nothing.
            /// </summary>
            private void OnDeleteCommandExecuted(DelegateCommand command)
            {
                ImageViewer.ClearSelection(context, this, null, true);
                context.MaskAreas.Remove(this);
            }

            /// <summary>
            /// Rebuilt on each read. For the search, start and end areas it returns every mask
            /// whose top-left corner lies inside this area, with edges counted as inside. For
            /// example, with parent X 100 and width 200, a mask at X 300 is included and one at X
            /// 301 is not. A mask can therefore be a child of both the start and end areas. Other
            /// areas get an empty list.
            /// </summary>
            public List<SelectedAreas> ChildAreas
            {
                get
                {
                    var result = new List<SelectedAreas>();
                    if (_AreaName.EqualsI(context.FixedAreaName) || _AreaName.Equals(context.TableStartArea) || _AreaName.EqualsI(context.TableEndArea))
                    {
                        var parentArea = GetAreaProps();
                        foreach (var m in context.MaskAreas)
                        {
                            if (m.GetAreaProps(parentArea) != null)
                                result.Add(m);
                        }
                    }
                    return result;
                }
            }
            public bool IsPageReadOnly
            {
                get { return _IsPageReadOnly; }
                set
                {
                    if (_IsPageReadOnly == value) return;
                    _IsPageReadOnly = value;
                    RaisePropertyChanged("IsPageReadOnly");
                }
            }
            /// <summary>
            /// Only the search, start and end areas carry their own page; mask areas follow their
            /// parent and the table area follows the start area.
            /// </summary>
            public bool IsPageNumVisible
            {
                get { return _AreaName.EqualsI(context.FixedAreaName) || _AreaName.EqualsI(context.TableStartArea) || _AreaName.EqualsI(context.TableEndArea); }
            }
            public bool IsFieldSelectable
            {
                get { return _IsFieldSelectable; }
                set
                {
                    if (_IsFieldSelectable == value) return;
                    _IsFieldSelectable = value;
                    RaisePropertyChanged("IsFieldSelectable");
                }
            }
            public bool IsFieldReadOnly
            {
                get { return _IsFieldReadOnly; }
                set
                {
                    if (_IsFieldReadOnly == value) return;
                    _IsFieldReadOnly = value;
                    RaisePropertyChanged("IsFieldReadOnly");
                }
            }

            /// <summary>
            /// Parses the four text values into an integer Area. ParseError stops at the first
            /// value that does not parse, and the rest stay 0. With a parent, it returns null when
            /// the top-left corner is outside the parent, and otherwise returns coordinates
            /// relative to the parent. For example, parent (100,200) and mask (130,260,50,20) give
            /// (30,60,50,20).
            /// </summary>
            public Area GetAreaProps(Area parentArea = null)
            {
                string error;
                double X, Y, width, height;
                PdfSetupContext.ParseError(this, out error, out X, out Y, out width, out height);
                if (parentArea != null)
                {
                    if ((X < parentArea.X || X > parentArea.X + parentArea.Width) || (Y < parentArea.Y || Y > parentArea.Y + parentArea.Height))
                    {
                        return null;
                    }
                }
                // Convert.ToInt32 rounds half to even, so 12.5 becomes 12 and 13.5 becomes 14.
                return new Area { X = Convert.ToInt32(X - (parentArea != null ? parentArea.X : 0)), Y = Convert.ToInt32(Y - (parentArea != null ? parentArea.Y : 0)), Width = Convert.ToInt32(width), Height = Convert.ToInt32(height) };
            }
        }

        /// <summary>
        /// The config folder chosen in the window. ParentDirectory returns its text, and all copies
        /// and saved files go there.
        /// </summary>
        public FunctionContextBase.FilePathsArgument ConfigPath { get; private set; }

        public FunctionContextBase.FilePathsArgument SampleFilePath { get; private set; }

        /// <summary>
        /// Number of page images in the latest render. RightCommand uses it as the upper bound.
        /// </summary>
        public int TotalPages;

        /// <summary>
        /// Page count of the sample file. It is set only when the sample itself is rendered and
        /// bounds SetupPage.
        /// </summary>
        public int SamplePages;

        /// <summary>
        /// Base name of the words output. The jar writes it into the render folder, and it is
        /// copied to the config folder as the Words.json that TestCommand requires.
        /// </summary>
        public string JsonFileName { get; set; }

        /// <summary>
        /// Folder of the latest render. Page images are read from it as Page{n}.png.
        /// </summary>
        public string TempFolder { get; set; }

        #endregion Constructor

        #region Load Preview

        /// <summary>
        /// Runs when a sample PDF is chosen. If a file is already selected, the previous sample's
        /// entry is removed first so that only one sample stays listed. For a new setup the PDF is
        /// copied into the config folder unless a file with that name is already there, in which
        /// case the existing copy is used. The sample is inserted at index 0, and selecting it
        /// renders it through the SelectedFile setter.
        /// </summary>
        private void LoadPreview()
        {
            if (!string.IsNullOrEmpty(SampleFilePath.FileNames))
            {
                if (_SelectedFile != null)
                {
                    TestFiles.RemoveWhere(f => f.Name == SampleFileName);
                }
                // FileExists stays false until the sample renders successfully in
                // ExportDataToImages.
                FileExists = false;
                SampleFilePath.FileError = null;
                SampleFileName = Path.GetFileNameWithoutExtension(SampleFilePath.FileNames);
                if (IsNew)
                {
                    var Dest = Path.Combine(ParentDirectory, SampleFileName + ".pdf");
                    try
                    {
                        if (!File.Exists(Dest))
                        {
                            File.Copy(SampleFilePath.FileNames, Dest, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A copy failure is shown on the picker, and the sample is neither listed
                        // nor rendered.
                        SampleFilePath.FileError = ex.GetFileReadExceptionMessage();
                        return;
                    }

                    TestFiles.RemoveWhere(f => f.Name == SampleFileName);
                    // Index 0 matters because LoadConfigFiles treats the first entry of Files.json
                    // as the sample.
                    TestFiles.Insert(0, new Files()
                    {
                        Name = SampleFileName
                    });
                    SelectedFile = TestFiles.FirstOrDefault(f => f.Name == SampleFileName);
                }
            }
        }

        #endregion

        #region Executions

        /// <summary>
        /// Renders one file from the config folder by running the Java jar. The arguments are the
        /// image format, an optional password, the output folder, the words file name, the image
        /// prefix, the DPI, the anti-alias switch, the PDF path and -lines. On success it counts
        /// the pages, shows the current page and, for the sample, refreshes the template images and
        /// Words.json. fromDpi marks a re-render after a DPI change.
        /// </summary>
        private void ExportDataToImages(string fileName, string password = null, bool fromDpi = false)
        {
            var jarPath = DataFunctions.GetExportPdfContentJarPath();
            // Every export renders into a new folder named by a GUID, so pages of different files
            // or DPIs never mix. TempFolder always points at the latest render; the previous one
            // is removed (a page image still held open by a loaded image stays).
            if (TempFolder != null)
                try { Directory.Delete(TempFolder, true); } catch { }
            // The folder name is a GUID in "N" format, so it contains only hexadecimal digits.
            TempFolder = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TempFolder);
            JsonFileName = "Words";
            // Page images are named from this prefix; LoadImage and LoadTemplateImgSource read
            // Page{n}.png.
            var ImagePrefix = "Page";
            var imageType = "png";
            var pdfFilePath = Path.Combine(ParentDirectory, fileName + ".pdf");
            // A null or empty password leaves out the -password argument entirely.
            var pass = string.IsNullOrEmpty(password) ? "" : " -password " + password.AsQuoted();
            var command = "-jar " + jarPath.AsQuoted() + " -format " + imageType.AsQuoted() + pass +
                " -outputFolder " + TempFolder.AsQuoted() + " -textFilename " + JsonFileName.AsQuoted() + " -imagePrefix " +
                ImagePrefix.AsQuoted() + " -dpi " + _SelectedDpi + " -noAntiAlias " + pdfFilePath.AsQuoted() + " -lines";

            // After a DPI change while another file is shown, the sample must also be re-rendered
            // at the new DPI. Otherwise the template images and Words.json would keep the old
            // scale while the area coordinates have already been rescaled. This render goes to a
            // separate folder that is deleted afterwards.
            if (fromDpi && !fileName.EqualsI(SampleFileName))
            {
                var tempFolder = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempFolder);
                // The sample's password is taken from its stored entry, because the password
                // passed in belongs to the file being shown.
                var samplePassword = TestFiles.FirstOrDefault(f => f.Name == SampleFileName)?.Password;
                string SamplePdfFilePath = Path.Combine(ParentDirectory, SampleFileName + ".pdf");
                var Spass = string.IsNullOrEmpty(samplePassword) ? "" : " -password " + samplePassword.AsQuoted();
                string cmd = "-jar " + jarPath.AsQuoted() + " -format "
                    + imageType.AsQuoted() + Spass + " -outputFolder " + tempFolder.AsQuoted() + " -textFilename "
                    + JsonFileName.AsQuoted() + " -imagePrefix " + ImagePrefix.AsQuoted() + " -dpi "
                    + _SelectedDpi + " -noAntiAlias " + SamplePdfFilePath.AsQuoted() + " -lines";
                if (RunCommand(cmd, SampleFileName))
                {
                    var jsonFile = Path.Combine(tempFolder, JsonFileName + ".json");
                    var jsonDest = Path.Combine(ParentDirectory, JsonFileName + ".json");
                    // The sample's words file at the new DPI replaces the config folder's copy.
                    File.Copy(jsonFile, jsonDest, true);
                    LoadTmpImgSrcFromDpi(tempFolder);
                }
                try { Directory.Delete(tempFolder, true); } catch { }
            }

            // The requested file is rendered into TempFolder. On failure RunCommand has already
            // reported the problem, and the page count and image stay unchanged.
            if (RunCommand(command, fileName))
            {
                if (fileName.EqualsI(SampleFileName))
                {
                    FileExists = true;
                    var jsonFile = Path.Combine(TempFolder, JsonFileName + ".json");
                    var jsonDest = Path.Combine(ParentDirectory, JsonFileName + ".json");
                    File.Copy(jsonFile, jsonDest, true);
                }
                // The password is kept on the file entry so later re-renders, such as a DPI
                // change, and Files.json reuse it.
                _SelectedFile.Password = password;
                // The pattern "*png" counts the page images and skips the words JSON. For example,
                // a three-page PDF yields Page1.png to Page3.png and TotalPages 3.
                TotalPages = Directory.EnumerateFiles(TempFolder, "*" + imageType).Count();
                LoadImage();
                if (fileName.EqualsI(SampleFileName))
                {
                    SamplePages = TotalPages;
                    if (fromDpi)
                        LoadTmpImgSrcFromDpi();
                    // Until a template page has been loaded, both template images default to the
                    // page now shown, so saving has an image to crop.
                    if (StartImageSource == null)
                        StartImageSource = _ImageSource;
                    if (EndImageSource == null)
                        EndImageSource = _ImageSource;
                }
                Pages = TotalPages.ToString();
            }
        }

        /// <summary>
        /// Reloads the template images for the current mode, using sampleTemp when given and
        /// TempFolder otherwise. The search or start area fills StartImageSource, and the end area
        /// fills EndImageSource. With no mode chosen, both templates fall back to the current page
        /// image.
        /// </summary>
        private void LoadTmpImgSrcFromDpi(string sampleTemp = null)
        {
            if (_IsFixedArea)
            {
                LoadTemplateImgSource(FixedSelArea, FixedSelArea.SetupPage, sampleTemp);
            }
            else if (_IsTable)
            {
                LoadTemplateImgSource(StartSelArea, StartSelArea.SetupPage, sampleTemp);
                if (_IsEndArea)
                {
                    LoadTemplateImgSource(EndSelArea, EndSelArea.SetupPage, sampleTemp);
                }
            }
            else
            {
                StartImageSource = _ImageSource;
                EndImageSource = _ImageSource;
            }
        }

        /// <summary>
        /// Resolves the password entered in a reference edit. A selected Excel cell yields its
        /// value converted to text and quoted. Anything else yields the entered formula text, which
        /// is quoted only when it is null or empty.
        /// </summary>
        private string GetPassword(RefEditValue passwordRange)
        {
            string pass;
            if (passwordRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
            {
                var range = passwordRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                pass = ((string)CellValueFormatter.CellValueToStr(range.Value2)).AsQuoted();
            }
            else
            {
                pass = string.IsNullOrEmpty(passwordRange.FormulaText) ? passwordRange.FormulaText.AsQuoted() : passwordRange.FormulaText;
            }
            return pass;
        }

        /// <summary>
        /// Runs java with the given arguments in a hidden window and reads its error stream to the
        /// end, which in effect waits until the process closes it. The result is false only for a
        /// password exception, a missing file or a failure to start; any other error text still
        /// counts as success.
        /// </summary>
        private bool RunCommand(string command, string fileName)
        {
            try
            {
                System.Diagnostics.Process pro = new System.Diagnostics.Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.FileName = "java";
                startInfo.Arguments = command;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                pro.StartInfo = startInfo;
                pro.Start();

                string Errormesg = pro.StandardError.ReadToEnd();
                if (!String.IsNullOrEmpty(Errormesg))
                {
                    // A protected file discards the render folder. For a file other than the
                    // sample, the user is asked for a cell or value holding the password. The
                    // selection is stored in FilePasswordRange, whose setter renders the file
                    // again with it. The sample's password comes through PasswordRange instead.
                    if (Errormesg.Contains("InvalidPasswordException"))
                    {
                        MessageBox.Show(fileName + " file is password protected.Enter the password to open the file.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        Directory.Delete(TempFolder, true);
                        if (!fileName.EqualsI(SampleFileName))
                        {
                            RefEdit.SelectDataRange(() => RefEditValue.Empty(this), new RefEditWindow.Context("Select a cell containing the password for the file " + fileName + " or enter the password as a fixed value or formula", null, RefEditMode.RawRange, 1, 1, false),
                            null, (RefEditValue selection, bool headers) =>
                            {
                                if (selection == null)
                                    return;
                                FilePasswordRange = selection;
                            }, null, null, false);
                        }
                        return false;
                    }
                    else if (Errormesg.Contains("FileNotFoundException"))
                    {
                        // The file name is matched in the config folder, because every rendered
                        // PDF is read from ParentDirectory.
                        MessageBox.Show(fileName + " file doesnot exist in the specified config folder .", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        Directory.Delete(TempFolder, true);
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                // Start failures, such as no java on the path, are shown on the sample picker.
                SampleFilePath.FileError = ex.GetFileReadExceptionMessage();
                return false;
            }
            return true;
        }

        #endregion Executions

        #region Properties

        private RefEditValue _PasswordRange;

        /// <summary>
        /// Setting a new password range re-renders the sample with the resolved password. An
        /// unchanged reference returns early.
        /// </summary>
        public RefEditValue PasswordRange
        {
            get { return _PasswordRange; }
            set
            {
                if (_PasswordRange == value) return;
                _PasswordRange = value;
                string pass = GetPassword(_PasswordRange);
                ExportDataToImages(SampleFileName, pass);
                RaisePropertyChanged("PasswordRange");
            }
        }

        private RefEditValue _FilePasswordRange;

        /// <summary>
        /// Unlike PasswordRange, there is no equality check, so assigning the same selection
        /// renders again. It renders the selected file, not the sample.
        /// </summary>
        public RefEditValue FilePasswordRange
        {
            get { return _FilePasswordRange; }
            set
            {
                _FilePasswordRange = value;
                string pass = GetPassword(_FilePasswordRange);
                ExportDataToImages(_SelectedFile.Name, pass);
                RaisePropertyChanged("FilePasswordRange");
            }
        }

        private List<string> _DpiList;
        public List<string> DpiList
        {
            get { return _DpiList; }
            set
            {
                _DpiList = value;
                RaisePropertyChanged("DpiList");
            }
        }

        private string _SelectedDpi = "96";
        /// <summary>
        /// Changing the DPI rescales every stored coordinate and size by new/old before
        /// re-rendering, so selections stay on the same content. For example, 96 to 144 gives a
        /// ratio of 1.5, and an XStart of "200" becomes "300". The rescale runs even when no file
        /// is selected yet.
        /// </summary>
        public string SelectedDpi
        {
            get { return _SelectedDpi; }
            set
            {
                if (_SelectedDpi == value)
                    return;
                // The ratio is taken before the new value is stored because it needs the old DPI.
                var ratio = (double.Parse(value) / double.Parse(_SelectedDpi));
                _SelectedDpi = value;
                ModifyValues(ratio);
                if (_SelectedFile == null)
                    return;
                ExportDataToImages(_SelectedFile.Name, _SelectedFile.Password, fromDpi: true);
                // All drawings are removed and redrawn at the new scale; only the sample shows
                // editable areas.
                ClearSelection();
                if (IsSampleFile)
                    UpdateSelection();
                UpdateHeaderFooter();
                RaisePropertyChanged("SelectedDpi");
            }
        }

        /// <summary>
        /// Scales a numeric string and rounds half to even. For example, "101" at ratio 1.5 gives
        /// 151.5, which becomes "152". A null value converts to 0, so unset sizes become "0".
        /// </summary>
        private string ConvertString(string val, double ratio)
        {
            return Convert.ToInt32(Convert.ToInt32(val) * ratio).ToString();
        }

        /// <summary>
        /// Turns redraws off around the four assignments so the viewer is not updated with a
        /// rectangle that is only partly scaled.
        /// </summary>
        private void ModifyArea(ref SelectedAreas area, double ratio)
        {
            area.Update = false;
            area.XStart = ConvertString(area.XStart, ratio);
            area.YStart = ConvertString(area.YStart, ratio);
            area.SelectionHeight = ConvertString(area.SelectionHeight, ratio);
            area.SelectionWidth = ConvertString(area.SelectionWidth, ratio);
            area.Update = true;
        }

        private void ModifySeparator(ref Separator sep, double ratio)
        {
            sep.Update = false;
            sep.Offset = ConvertString(sep.Offset, ratio);
            sep.Size = ConvertString(sep.Size, ratio);
            sep.Update = true;
        }

        /// <summary>
        /// Rescales all areas of the current mode, the separators and the header and footer sizes.
        /// In table mode, the start area's children are collected before the start area changes,
        /// because ChildAreas tests containment with current coordinates. End area children already
        /// scaled as start children are skipped so that no mask is scaled twice. Masks inside
        /// neither area keep their values in table mode.
        /// </summary>
        private void ModifyValues(double ratio)
        {
            if (_IsFixedArea)
            {
                var fixedModeArea = FixedModeAreas[0];
                ModifyArea(ref fixedModeArea, ratio);
                for (int i = 0; i < MaskAreas.Count; i++)
                {
                    var maskArea = MaskAreas[i];
                    ModifyArea(ref maskArea, ratio);
                }
            }
            else if (_IsTable)
            {
                var startModeArea = StartSelArea;
                var endModeArea = EndSelArea;
                var tableModeArea = TableSelArea;
                var startAreaChilds = startModeArea.ChildAreas;
                for (int i = 0; i < startAreaChilds.Count; i++)
                {
                    var maskArea = startAreaChilds[i];
                    ModifyArea(ref maskArea, ratio);
                }
                ModifyArea(ref startModeArea, ratio);
                if (_IsEndArea && endModeArea != null)
                {
                    // The end area is still unscaled here, and the masks left after the filter are
                    // unscaled too, so this containment test compares values of the same scale.
                    var endAreaChilds = endModeArea.ChildAreas.Where(a => !startAreaChilds.Contains(a)).ToList();
                    for (int i = 0; i < endAreaChilds.Count; i++)
                    {
                        var maskArea = endAreaChilds[i];
                        ModifyArea(ref maskArea, ratio);
                    }
                    ModifyArea(ref endModeArea, ratio);
                }
                ModifyArea(ref tableModeArea, ratio);
                for (int i = 0; i < ColumnSeparators.Count; i++)
                {
                    var colSep = ColumnSeparators[i];
                    ModifySeparator(ref colSep, ratio);
                }
                if (RowSeparators.Count != 0)
                {
                    var rowSep = RowSeparators[0];
                    ModifySeparator(ref rowSep, ratio);
                }
            }
            // These setters redraw the header and footer lines for the current page.
            TitleHeaderSize = ConvertString(_TitleHeaderSize, ratio);
            TitleFooterSize = ConvertString(_TitleFooterSize, ratio);
            HeaderSize = ConvertString(_HeaderSize, ratio);
            FooterSize = ConvertString(_FooterSize, ratio);
        }

        /// <summary>
        /// PDFs copied into the config folder, with names stored without extension. The sample is
        /// kept at index 0, and the list is saved as Files.json.
        /// </summary>
        public ObservableCollection<Files> TestFiles { get; private set; } = new ObservableCollection<Files>();

        private Files _SelectedFile;
        /// <summary>
        /// Switching files resets the page to 1 through the field, so the PageNo setter does not
        /// load the page from the old render. The file is then rendered, drawings rebuilt and
        /// editability refreshed. A null selection stops after the page reset.
        /// </summary>
        public Files SelectedFile
        {
            get { return _SelectedFile; }
            set
            {
                if (_SelectedFile == value)
                    return;
                _SelectedFile = value;
                _PageNo = "1";
                RaisePropertyChanged("PageNo");
                if (_SelectedFile == null) return;
                ExportDataToImages(_SelectedFile.Name, _SelectedFile.Password);
                RaisePropertyChanged("SelectedFile");
                RaisePropertyChanged("IsSampleFile");
                ClearSelection();
                if (IsSampleFile)
                    UpdateSelection();
                UpdateHeaderFooter();
                SetEditableProperties();
            }
        }
        /// <summary>
        /// Only the sample's pages allow editing; other files are shown only to preview or test the
        /// config.
        /// </summary>
        public bool IsSampleFile
        {
            get { return _SelectedFile?.Name == SampleFileName; }
        }

        /// <summary>
        /// Set by the caller when the window is confirmed; it decides in OnClosed whether the
        /// render folder is kept.
        /// </summary>
        public bool Accepted { get; set; }

        public override void OnClosed()
        {
            base.OnClosed();
            // After OK the caller saves the setup from the latest render, so only a cancelled
            // setup removes it here.
            if (!Accepted && TempFolder != null)
                try { Directory.Delete(TempFolder, true); } catch { }
        }

        public bool IsNew { get; set; }

        public string ErrorString { get; set; }

        public string ParentDirectory
        {
            get { return ConfigPath.FileNames; }
        }

        public Config config { get; set; }

        /// <summary>
        /// Becomes true once the sample renders successfully and is reset whenever a new sample is
        /// chosen.
        /// </summary>
        private bool _FileExists;
        public bool FileExists
        {
            get { return _FileExists; }
            set
            {
                if (_FileExists == value) return;
                _FileExists = value;
                RaisePropertyChanged("FileExists");
            }
        }

        private bool _IsFixedArea;
        /// <summary>
        /// Turning fixed mode on discards all existing areas and separators and starts with an
        /// empty search area. Turning it off clears nothing. LoadConfigFiles writes the field
        /// directly to avoid that reset.
        /// </summary>
        public bool IsFixedArea
        {
            get { return _IsFixedArea; }
            set
            {
                if (_IsFixedArea == value)
                    return;
                _IsFixedArea = value;
                if (_IsFixedArea)
                {
                    LoadFixedModeAreas();
                }
                RaisePropertyChanged("IsFixedArea");
                RaisePropertyChanged("IsOperationSelected");
            }
        }

        private bool _IsTable;
        /// <summary>
        /// Turning table mode on likewise discards existing areas and creates the start, end and
        /// table areas.
        /// </summary>
        public bool IsTable
        {
            get { return _IsTable; }
            set
            {
                if (_IsTable == value)
                    return;
                _IsTable = value;

                if (_IsTable)
                {
                    LoadTableModeAreas();
                }
                RaisePropertyChanged("IsTable");
                RaisePropertyChanged("IsOperationSelected");
            }
        }

        public bool IsOperationSelected
        {
            get { return _IsFixedArea || _IsTable; }
        }

        public ImageSource StartImageSource { get; set; }

        public ImageSource EndImageSource { get; set; }
        private ImageSource _ImageSource;
        public ImageSource ImageSource
        {
            get { return _ImageSource; }
            set
            {
                if (_ImageSource == value) return;
                _ImageSource = value;
                RaisePropertyChanged("ImageSource");
            }
        }
        /// <summary>
        /// Role names matched case-insensitively against AreaName to tell the template and table
        /// areas apart from mask areas.
        /// </summary>
        public string FixedAreaName = "SearchArea";
        public string TableStartArea = "StartArea";
        public string TableEndArea = "EndArea";
        public string TableArea = "TableArea";

        private string _SampleFileName;
        public string SampleFileName
        {
            get { return _SampleFileName; }
            set
            {
                if (_SampleFileName == value)
                    return;
                _SampleFileName = value;
                RaisePropertyChanged("SampleFileName");
            }
        }

        private string _PageNo = "1";
        /// <summary>
        /// Shows another page of the selected file. It clears the drawings, redraws the areas set
        /// up for this page when the sample is shown, loads the page image, redraws cached test
        /// matches for the file and updates the header and footer lines and editability. A file
        /// must already be selected.
        /// </summary>
        public string PageNo
        {
            get { return _PageNo; }
            set
            {
                if (_PageNo == value)
                    return;
                _PageNo = value;
                ClearSelection();
                if (IsSampleFile)
                    UpdateSelection();
                LoadImage();
                if (FileMatches.ContainsKey(_SelectedFile.Name))
                    DrawTestAreas();
                UpdateHeaderFooter();
                SetEditableProperties();
                RaisePropertyChanged("PageNo");
                RaisePropertyChanged("IsSampleFile");
            }
        }

        private string _Pages;
        /// <summary>
        /// Page count shown in the window, written after each successful render.
        /// </summary>
        public string Pages
        {
            get { return _Pages; }
            set
            {
                _Pages = value;
                RaisePropertyChanged("Pages");
            }
        }
        private string _TitleHeaderSize;
        /// <summary>
        /// Title header and footer sizes apply to page 1 only, and regular ones to later pages, so
        /// a line is drawn only when the shown page uses that size. The indexes 1 to 4 name the
        /// title header, header, title footer and footer lines in ImageViewer.
        /// </summary>
        public string TitleHeaderSize
        {
            get { return _TitleHeaderSize; }
            set
            {
                if (_TitleHeaderSize == value)
                    return;
                _TitleHeaderSize = value;
                if (_PageNo.EqualsI("1"))
                {
                    DrawLine(_TitleHeaderSize, 1);
                }
                RaisePropertyChanged("TitleHeaderSize");
            }
        }
        private string _HeaderSize;
        public string HeaderSize
        {
            get { return _HeaderSize; }
            set
            {
                if (_HeaderSize == value)
                    return;
                _HeaderSize = value;
                if (!_PageNo.EqualsI("1"))
                {
                    DrawLine(_HeaderSize, 2);
                }
                RaisePropertyChanged("HeaderSize");
            }
        }

        private string _TitleFooterSize;
        public string TitleFooterSize
        {
            get { return _TitleFooterSize; }
            set
            {
                if (_TitleFooterSize == value)
                    return;
                _TitleFooterSize = value;
                if (_PageNo.EqualsI("1"))
                {
                    DrawLine(_TitleFooterSize, 3, false);
                }
                RaisePropertyChanged("TitleFooterSize");
            }
        }
        private string _FooterSize;
        public string FooterSize
        {
            get { return _FooterSize; }
            set
            {
                if (_FooterSize == value)
                    return;
                _FooterSize = value;
                if (!_PageNo.EqualsI("1"))
                {
                    DrawLine(_FooterSize, 4, false);
                }
                RaisePropertyChanged("FooterSize");
            }
        }

        #region Fixed Mode
        /// <summary>
        /// Parsed values of the offset texts; these integers, not the texts, are written to the
        /// config.
        /// </summary>
        private int StartOffset;
        private int EndOffset;
        private int PageOffset;

        public ObservableCollection<SelectedAreas> FixedModeAreas { get; private set; } = new ObservableCollection<SelectedAreas>();

        private bool _TableEndsOnPage;
        /// <summary>
        /// Saved as the page-end condition of the table, along with PageOffset.
        /// </summary>
        public bool TableEndsOnPage
        {
            get { return _TableEndsOnPage; }
            set
            {
                if (_TableEndsOnPage == value) return;
                _TableEndsOnPage = value;
                RaisePropertyChanged("TableEndsOnPage");
            }
        }
        #endregion

        /// <summary>
        /// Applies the editing rules for the current file and page. Page fields are editable only
        /// on the sample. Coordinates are editable only on the sample while the area's own page is
        /// shown. The table area follows the start area's page. Mask areas and separators become
        /// selectable together with their parent.
        /// </summary>
        public void SetEditableProperties()
        {
            if (FixedModeAreas.Count != 0)
            {
                var fa = FixedModeAreas[0];
                fa.IsPageReadOnly = !IsSampleFile;
                fa.IsFieldReadOnly = fa.IsPageReadOnly || !fa.SetupPage.EqualsI(_PageNo);
                fa.IsFieldSelectable = !fa.IsFieldReadOnly;
                foreach (var m in fa.ChildAreas)
                {
                    m.IsFieldSelectable = fa.IsFieldSelectable;
                }
            }
            foreach (var ta in TableModeAreas)
            {
                ta.IsPageReadOnly = !IsSampleFile;
                if (ta.AreaName.EqualsI(TableArea))
                {
                    ta.IsFieldReadOnly = !IsSampleFile || !StartSelArea.SetupPage.EqualsI(_PageNo);
                    ta.IsFieldSelectable = !ta.IsFieldReadOnly;
                    foreach (var cs in ColumnSeparators)
                    {
                        cs.IsFieldSelectable = ta.IsFieldSelectable;
                    }
                    if (RowSeparators.Count != 0)
                        RowSeparators[0].IsFieldSelectable = ta.IsFieldSelectable;
                }
                else
                {
                    ta.IsFieldReadOnly = !IsSampleFile || !ta.SetupPage.EqualsI(_PageNo);
                    ta.IsFieldSelectable = !ta.IsFieldReadOnly;
                    foreach (var m in ta.ChildAreas)
                    {
                        m.IsFieldSelectable = ta.IsFieldSelectable;
                    }
                }

            }
        }

        /// <summary>
        /// Draws every area whose page is shown, together with its mask areas. The table area and
        /// its separators are drawn when the start area's page is shown.
        /// </summary>
        public void UpdateSelection()
        {
            foreach (var fa in FixedModeAreas)
            {
                if (fa.SetupPage.EqualsI(_PageNo))
                {
                    ImageViewer.UpdateSelection(this, fa);
                    foreach (var maskArea in fa.ChildAreas)
                    {
                        ImageViewer.UpdateSelection(this, maskArea);
                    }
                }
            }
            foreach (SelectedAreas ta in TableModeAreas)
            {
                if (ta.AreaName.EqualsI(TableArea))
                {
                    if (StartSelArea.SetupPage.EqualsI(_PageNo))
                    {
                        ImageViewer.UpdateSelection(this, ta);
                        foreach (Separator cs in ColumnSeparators)
                        {
                            ImageViewer.UpdateSeparator(this, cs);
                        }
                        if (RowSeparators.Count != 0)
                            ImageViewer.UpdateSeparator(this, RowSeparators[0]);
                    }
                }
                else if (ta.SetupPage.EqualsI(_PageNo))
                {
                    ImageViewer.UpdateSelection(this, ta);
                    foreach (var maskArea in ta.ChildAreas)
                    {
                        ImageViewer.UpdateSelection(this, maskArea);
                    }
                }
            }
        }

        /// <summary>
        /// Page 1 shows the title header and footer lines and hides the regular ones; later pages
        /// do the reverse. Sizes that are empty are not drawn.
        /// </summary>
        public void UpdateHeaderFooter()
        {
            if (_PageNo.EqualsI("1"))
            {
                ImageViewer.ClearLine(this, 2);
                ImageViewer.ClearLine(this, 4);
                if (!string.IsNullOrEmpty(_TitleHeaderSize))
                {
                    DrawLine(_TitleHeaderSize, 1);
                }
                if (!string.IsNullOrEmpty(_TitleFooterSize))
                {
                    DrawLine(_TitleFooterSize, 3, false);
                }
            }
            else
            {
                ImageViewer.ClearLine(this, 1);
                ImageViewer.ClearLine(this, 3);
                if (!string.IsNullOrEmpty(_HeaderSize))
                {
                    DrawLine(_HeaderSize, 2);
                }
                if (!string.IsNullOrEmpty(_FooterSize))
                {
                    DrawLine(_FooterSize, 4, false);
                }
            }
        }

        /// <summary>
        /// A size that is not an integer shows a message and draws nothing. The header flag is
        /// false for both footer lines.
        /// </summary>
        public void DrawLine(string size, int index, bool header = true)
        {
            int lineSize;
            if (!int.TryParse(size, out lineSize))
            {
                MessageBox.Show("Header and footer sizes must be numbers.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            ImageViewer.DrawLine(this, lineSize, index, header);
        }

        private void ClearSelection()
        {
            ImageViewer.ClearSelection(this);
        }

        /// <summary>
        /// Empties every area, separator and column collection, but not the drawings; callers clear
        /// the viewer first.
        /// </summary>
        private void ClearAreas()
        {
            FixedModeAreas.Clear();
            TableModeAreas.Clear();
            MaskAreas.Clear();
            ColumnSeparators.Clear();
            RowSeparators.Clear();
            Columns.Clear();
        }

        /// <summary>
        /// Each role is looked up by name and returns null when absent, for example the end area
        /// after IsEndArea is turned off.
        /// </summary>
        public SelectedAreas FixedSelArea
        {
            get { return FixedModeAreas.FirstOrDefault(a => a.AreaName.EqualsI(FixedAreaName)); }
        }
        public SelectedAreas StartSelArea
        {
            get { return TableModeAreas.FirstOrDefault(a => a.AreaName.EqualsI(TableStartArea)); }
        }
        public SelectedAreas EndSelArea
        {
            get { return TableModeAreas.FirstOrDefault(a => a.AreaName.EqualsI(TableEndArea)); }
        }
        public SelectedAreas TableSelArea
        {
            get { return TableModeAreas.FirstOrDefault(a => a.AreaName.EqualsI(TableArea)); }
        }
        /// <summary>
        /// Drawings are cleared before the collections, while the areas to remove are still
        /// present.
        /// </summary>
        private void LoadFixedModeAreas()
        {
            ClearSelection();
            ClearAreas();
            FixedModeAreas.Add(new SelectedAreas(this)
            {
                AreaName = FixedAreaName
            });
            SetEditableProperties();
            UpdateHeaderFooter();
        }
        /// <summary>
        /// The areas are added in the order start, end, table. IsEndArea inserts an end area at
        /// index 1 only when none exists, and here one already does.
        /// </summary>
        private void LoadTableModeAreas()
        {
            ClearSelection();
            ClearAreas();
            TableModeAreas.Add(new SelectedAreas(this)
            {
                AreaName = TableStartArea
            });
            TableModeAreas.Add(new SelectedAreas(this)
            {
                AreaName = TableEndArea
            });
            TableModeAreas.Add(new SelectedAreas(this)
            {
                AreaName = TableArea
            });
            IsEndArea = true;
            SetEditableProperties();
            UpdateHeaderFooter();
        }
        #region Table Mode
        /// <summary>
        /// Holds the start, end and table areas of table mode; the end area exists only while
        /// IsEndArea is true.
        /// </summary>
        public ObservableCollection<SelectedAreas> TableModeAreas { get; private set; } = new ObservableCollection<SelectedAreas>();

        private bool _IsNextStart;
        /// <summary>
        /// Saved as the next-start condition of the table, with StartOffset.
        /// </summary>
        public bool IsNextStart
        {
            get { return _IsNextStart; }
            set
            {
                if (_IsNextStart == value) return;
                _IsNextStart = value;
                RaisePropertyChanged("IsNextStart");
            }
        }

        private bool _IsEndArea;
        /// <summary>
        /// Turning the end area on inserts it at index 1 if missing, keeping the order start, end,
        /// table. Turning it off removes it. Either way the end offset mode is re-evaluated.
        /// </summary>
        public bool IsEndArea
        {
            get { return _IsEndArea; }
            set
            {
                if (_IsEndArea == value) return;
                _IsEndArea = value;
                if (_IsEndArea)
                {
                    if (EndSelArea == null)
                        TableModeAreas.Insert(1, new SelectedAreas(this)
                        {
                            AreaName = TableEndArea
                        });
                }
                else
                {
                    TableModeAreas.RemoveWhere(a => a.AreaName == TableEndArea);
                }
                UpdateEndOffsetProp();
                RaisePropertyChanged("IsEndArea");
            }
        }

        private string _NextStartOffset = "0";
        public string NextStartOffset
        {
            get { return _NextStartOffset; }
            set
            {
                if (_NextStartOffset == value)
                    return;
                // The parsed number is stored in StartOffset, the value saved in the config.
                int offset;
                if (!int.TryParse(value, out offset))
                {
                    PrilaNexRibbon.ShowMessage("Offset for Next Start must be a number", false);
                    return;
                }
                StartOffset = offset;
                _NextStartOffset = value;
                RaisePropertyChanged("NextStartOffset");
            }
        }

        private string _EndAreaOffset = "0";
        /// <summary>
        /// Non-numeric input shows a message and keeps the previous value and EndOffset.
        /// </summary>
        public string EndAreaOffset
        {
            get { return _EndAreaOffset; }
            set
            {
                if (_EndAreaOffset == value)
                    return;
                int offset;
                if (!int.TryParse(value, out offset))
                {
                    PrilaNexRibbon.ShowMessage("Offset for End Area must be a number", false);
                    return;
                }
                EndOffset = offset;
                _EndAreaOffset = value;
                RaisePropertyChanged("EndAreaOffset");
            }
        }

        /// <summary>
        /// In table mode with an end area, the offset is computed when the start and end areas
        /// share a page and is typed when they do not. Outside that mode it is always read-only. If
        /// either area is missing, the flag keeps its value.
        /// </summary>
        public void UpdateEndOffsetProp()
        {
            if (_IsTable && _IsEndArea)
            {
                var startModeArea = StartSelArea;
                var endModeArea = EndSelArea;
                if (startModeArea != null && endModeArea != null)
                {
                    IsEndOffsetReadOnly = startModeArea.SetupPage.EqualsI(endModeArea.SetupPage);
                }
            }
            else
            {
                IsEndOffsetReadOnly = true;
            }
        }

        /// <summary>
        /// The offset is the gap from the table's bottom edge to the end area's top. For example,
        /// end Y 450 with table Y 100 and height 300 gives "50". Nothing changes if either area is
        /// missing.
        /// </summary>
        private void UpdateEndOffset()
        {
            var pd = EndSelArea?.GetAreaProps();
            var td = TableSelArea?.GetAreaProps();
            if (pd != null && td != null)
            {
                EndAreaOffset = (pd.Y - (td.Y + td.Height)).ToString();
            }
        }

        private bool _IsEndOffsetReadOnly;
        public bool IsEndOffsetReadOnly
        {
            get { return _IsEndOffsetReadOnly; }
            set
            {
                if (_IsEndOffsetReadOnly == value)
                    return;
                _IsEndOffsetReadOnly = value;
                // Switching to computed mode recalculates the offset at once from the current
                // geometry.
                if (_IsTable && _IsEndArea && _IsEndOffsetReadOnly)
                {
                    UpdateEndOffset();
                }
                RaisePropertyChanged("IsEndOffsetReadOnly");
            }
        }

        private string _EndPageOffset = "0";
        /// <summary>
        /// Saved as the page-end offset; non-numeric input shows a message and keeps the old value.
        /// </summary>
        public string EndPageOffset
        {
            get { return _EndPageOffset; }
            set
            {
                if (_EndPageOffset == value)
                    return;
                int offset;
                if (!int.TryParse(value, out offset))
                {
                    PrilaNexRibbon.ShowMessage("Offset for End of Page must be a number", false);
                    return;
                }
                PageOffset = offset;
                _EndPageOffset = value;
                RaisePropertyChanged("EndPageOffset");
            }
        }
        private bool _UseHorzLines;
        /// <summary>
        /// Both line flags are written to the config only in table mode; in fixed mode false is
        /// saved.
        /// </summary>
        public bool UseHorzLines
        {
            get { return _UseHorzLines; }
            set
            {
                if (_UseHorzLines == value) return;
                _UseHorzLines = value;
                RaisePropertyChanged("UseHorzLines");
            }
        }
        private bool _UseVertLines;
        public bool UseVertLines
        {
            get { return _UseVertLines; }
            set
            {
                if (_UseVertLines == value) return;
                _UseVertLines = value;
                RaisePropertyChanged("UseVertLines");
            }
        }
        #endregion
        private bool _IsSelectionChecked = true;
        public bool IsSelectionChecked
        {
            get { return _IsSelectionChecked; }
            set
            {
                if (_IsSelectionChecked == value) return;
                _IsSelectionChecked = value;
                RaisePropertyChanged("IsSelectionChecked");
            }
        }

        private bool _IsStartSelection = true;
        /// <summary>
        /// IsEndSelection is the negation of this flag, so two radio buttons share one stored
        /// value.
        /// </summary>
        public bool IsStartSelection
        {
            get { return _IsStartSelection; }
            set
            {
                if (_IsStartSelection == value) return;
                _IsStartSelection = value;
                RaisePropertyChanged("IsStartSelection");
            }
        }
        public bool IsEndSelection
        {
            get { return !IsStartSelection; }
            set { IsStartSelection = !value; }
        }

        /// <summary>
        /// Mask areas for all templates share this collection. Which template each mask belongs to
        /// is decided by containment when saving and drawing.
        /// </summary>
        public ObservableCollection<SelectedAreas> MaskAreas { get; private set; } = new ObservableCollection<SelectedAreas>();

        public ObservableCollection<Separator> ColumnSeparators { get; private set; } = new ObservableCollection<Separator>();

        public ObservableCollection<Separator> RowSeparators { get; private set; } = new ObservableCollection<Separator>();

        /// <summary>
        /// Once any column separator exists, the count is one more than the number of separators.
        /// </summary>
        public ObservableCollection<Column> Columns { get; private set; } = new ObservableCollection<Column>();

        #endregion Properties

        #region File Methods

        /// <summary>
        /// The local variable holds the page image path, built as Page{page}.png in the given
        /// folder or in TempFolder. The search and start areas fill StartImageSource and other
        /// areas fill EndImageSource. Errors are swallowed, so a missing page leaves the previous
        /// image in place.
        /// </summary>
        public void LoadTemplateImgSource(SelectedAreas area, string page, string tempFolder = null)
        {
            var TempFolder = Path.Combine(string.IsNullOrEmpty(tempFolder) ? this.TempFolder : tempFolder, "Page" + page + ".png");
            try
            {
                BitmapImage imgSrc = new BitmapImage(new Uri(TempFolder, UriKind.Absolute));
                if (area.AreaName.EqualsI(FixedAreaName) || area.AreaName.EqualsI(TableStartArea))
                    StartImageSource = imgSrc;
                else
                    EndImageSource = imgSrc;
            }
            catch { }
        }

        /// <summary>
        /// The shown page is read from the latest render. A failure is reported on the sample
        /// picker, and the previous image stays.
        /// </summary>
        private void LoadImage()
        {
            string TempFolder = Path.Combine(this.TempFolder, "Page" + _PageNo + ".png");
            try
            {
                SampleFilePath.FileError = null;
                BitmapImage imgSrc = new BitmapImage(new Uri(TempFolder, UriKind.Absolute));
                ImageSource = imgSrc;
            }
            catch
            {
                SampleFilePath.FileError = "Error Reading File";
            }
        }

        /// <summary>
        /// Crops the area's rectangle from the rendered page and saves it as PNG in the config
        /// folder, overwriting any file of that name. Coordinates are pixels at the current DPI,
        /// the same DPI written to the config.
        /// </summary>
        private void SaveImage(BitmapImage src, SelectedAreas area, string fileName)
        {
            string error;
            double X, Y, width, height;
            ParseError(area, out error, out X, out Y, out width, out height);
            CroppedBitmap cImage = new CroppedBitmap(src, new Int32Rect(Convert.ToInt32(X), Convert.ToInt32(Y), Convert.ToInt32(width), Convert.ToInt32(height)));
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(cImage));
            using (System.IO.FileStream fs = new System.IO.FileStream(Path.Combine(ParentDirectory, fileName), System.IO.FileMode.Create, FileAccess.Write, FileShare.None))
            {
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// A null size counts as valid because it was never entered; WriteToFile converts it to 0.
        /// </summary>
        private static bool IsValidSize(string size)
        {
            return size == null || int.TryParse(size, out _);
        }

        /// <summary>
        /// Checks that header and footer sizes are numbers, drops cached test results, redraws, and
        /// saves the template images. Fixed mode writes Template1.png, and table mode writes
        /// Template1.png for the start area and Template2.png for the end area. If a needed
        /// template image is missing, it returns before the config is written.
        /// </summary>
        private void SaveConfig()
        {
            if (!IsValidSize(_TitleHeaderSize) || !IsValidSize(_HeaderSize) || !IsValidSize(_TitleFooterSize) || !IsValidSize(_FooterSize))
            {
                MessageBox.Show("Header and footer sizes must be numbers.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            FileMatches.Clear();
            ClearSelection();
            if (IsSampleFile)
                UpdateSelection();
            UpdateHeaderFooter();
            if (_IsFixedArea)
            {
                if (StartImageSource == null)
                    return;
                var startImage = StartImageSource as BitmapImage;
                SaveImage(startImage, FixedModeAreas[0], "Template1.png");
            }
            else if (_IsTable)
            {
                foreach (var ta in TableModeAreas)
                {
                    if (ta.AreaName.EqualsI(TableStartArea))
                    {
                        var imageName = "Template1.png";
                        if (StartImageSource == null)
                            return;
                        var startImage = StartImageSource as BitmapImage;
                        SaveImage(startImage, ta, imageName);
                    }
                    else if (ta.AreaName.EqualsI(TableEndArea))
                    {
                        var imageName = "Template2.png";
                        if (EndImageSource == null)
                            return;
                        var endImage = EndImageSource as BitmapImage;
                        SaveImage(endImage, ta, imageName);
                    }
                }
            }
            WriteToFile();
        }

        /// <summary>
        /// Returns true on failure, with the message in error. Parsing stops at the first bad
        /// value, so later outputs remain 0. Width and height also reject "NaN", which double
        /// parsing accepts.
        /// </summary>
        public static bool ParseError(SelectedAreas area, out string error, out double X, out double Y, out double width, out double height)
        {
            error = null;
            X = 0; Y = 0; width = 0; height = 0;
            if (!Double.TryParse(area.XStart, out X))
            {
                error = "X Coordinate of " + area.AreaName + " must be a number";
                return true;
            }
            if (!Double.TryParse(area.YStart, out Y))
            {
                error = "Y Coordinate of " + area.AreaName + " must be a number";
                return true;
            }
            if (!Double.TryParse(area.SelectionWidth, out width) || double.IsNaN(width))
            {
                error = "Width of " + area.AreaName + " must be a number";
                return true;
            }
            if (!Double.TryParse(area.SelectionHeight, out height) || double.IsNaN(height))
            {
                error = "Height of " + area.AreaName + " must be a number";
                return true;
            }
            return false;
        }

        /// <summary>
        /// The same contract as ParseError for a separator's offset and size; separatorText only
        /// labels the message.
        /// </summary>
        public static bool ParseSeparatorError(Separator separator, out string error, out double offset, out double size, string separatorText = null)
        {
            error = null;
            offset = 0; size = 0;
            if (!Double.TryParse(separator.Offset, out offset))
            {
                error = "Offset of " + separatorText + " must be a number";
                return true;
            }
            if (!Double.TryParse(separator.Size, out size))
            {
                error = "Size of  " + separatorText + " must be a number";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the config from the current state and writes Config.json, then Files.json, into
        /// the config folder. The image width and height come from the start template's pixel size.
        /// Mask areas are saved relative to the template area that contains their top-left corner.
        /// Any mode other than fixed is saved as "Table".
        /// </summary>
        private void WriteToFile()
        {
            config = new Config();
            config.Mode = _IsFixedArea ? "Fixed" : "Table";
            config.Width = (StartImageSource as BitmapImage).PixelWidth;
            config.Height = (StartImageSource as BitmapImage).PixelHeight;
            config.dpi = Convert.ToInt32(_SelectedDpi);
            // A null size converts to 0 here, because IsValidSize lets null through.
            config.TitleHeaderSize = Convert.ToInt32(_TitleHeaderSize);
            config.HeaderSize = Convert.ToInt32(_HeaderSize);
            config.EndsOnNextStart = new TableEnd { IsEnd = _IsNextStart, Offset = StartOffset };
            config.EndsOnEndTemplate = new TableEnd { IsEnd = _IsEndArea, Offset = EndOffset };
            config.EndsOnPage = new TableEnd { IsEnd = _TableEndsOnPage, Offset = PageOffset };
            config.UseHorizontalSeparatorLines = _IsTable ? _UseHorzLines : false;
            config.UseVerticalSeparatorLines = _IsTable ? _UseVertLines : false;
            config.TitleFooterSize = Convert.ToInt32(_TitleFooterSize);
            config.FooterSize = Convert.ToInt32(_FooterSize);
            if (_IsFixedArea)
            {
                var fixedArea = FixedModeAreas[0].GetAreaProps();
                // Only masks whose top-left lies inside the search area are saved, with
                // coordinates relative to it.
                config.Template1 = new Template
                {
                    Area = fixedArea,
                    PageNumber = FixedModeAreas[0].SetupPage,
                    Variables = MaskAreas.Where(m => m.GetAreaProps(fixedArea) != null).Select(m => new Variables
                    {
                        Name = m.AreaName,
                        Area = m.GetAreaProps(fixedArea)
                    }).ToArray()
                };
            }
            else if (_IsTable)
            {
                Area endArea = null;
                Area startArea = StartSelArea.GetAreaProps();
                if (_IsEndArea && EndSelArea != null)
                {
                    endArea = EndSelArea.GetAreaProps();
                }
                var tableArea = TableSelArea.GetAreaProps();
                config.Template1 = new Template
                {
                    Area = startArea,
                    PageNumber = StartSelArea.SetupPage,
                    Variables = MaskAreas.Where(m => m.GetAreaProps(startArea) != null).Select(m => new Variables
                    {
                        Name = m.AreaName,
                        Area = m.GetAreaProps(startArea)
                    }).ToArray()
                };
                // A mask inside both the start and end areas appears in both templates, each time
                // relative to its own template.
                if (_IsEndArea && EndSelArea != null)
                {
                    config.Template2 = new Template
                    {
                        Area = endArea,
                        PageNumber = EndSelArea.SetupPage,
                        Variables = MaskAreas.Where(m => m.GetAreaProps(endArea) != null).Select(m => new Variables
                        {
                            Name = m.AreaName,
                            Area = m.GetAreaProps(endArea)
                        }).ToArray()
                    };
                }
                // The row separator and the column list are null when none exist.
                config.Table = new Table
                {
                    Area = tableArea,
                    ColumnSeparators = ColumnSeparators.Select(cs => cs.GetSeparatorProps()).ToArray(),
                    RowSeparator = RowSeparators.Count != 0 ? RowSeparators[0].GetSeparatorProps() : null,
                    Columns = (Columns.Count != 0 ? Columns.ToArray() : null),
                };
            }
            File.WriteAllText(Path.Combine(ParentDirectory, "Config.json"), JsonConvert.SerializeObject(config));
            // Words.json is refreshed only while the sample is shown, because TempFolder then
            // holds the sample's render.
            if (IsSampleFile)
            {
                var jsonFile = Path.Combine(TempFolder, JsonFileName + ".json");
                var jsonDest = Path.Combine(ParentDirectory, JsonFileName + ".json");
                File.Copy(jsonFile, jsonDest, true);
            }
            var filesJson = Path.Combine(ParentDirectory, "Files.json");
            // Files.json lists every test file with its stored password, the sample first; it is
            // null when the list is empty.
            var fileProps = new FileProps() { 
                Files = (TestFiles.Count != 0 ? TestFiles.ToArray() : null),
            };
            File.WriteAllText(filesJson, JsonConvert.SerializeObject(fileProps));
        }

        /// <summary>
        /// A column or row separator inside the table area, with offset and size kept as text.
        /// Offset, Size, Inferred and ViewSelection redraw it through ImageViewer on each change.
        /// </summary>
        internal class Separator : PropertyChangedNotifier
        {
            private PdfSetupContext context;

            private string _Offset;
            private string _Size;
            private bool _Inferred;
            private bool _ViewSelection;
            private bool _IsSelecting;
            private bool _IsFieldSelectable = true;

            /// <summary>
            /// ModifySeparator clears this flag while it rescales offset and size and sets it again
            /// afterwards.
            /// </summary>
            public bool Update { get; set; } = true;

            public Separator(PdfSetupContext context, bool rowSeparator = false)
            {
                this.context = context;
                IsRowSep = rowSeparator;
                DeleteCommand = new DelegateCommand(OnDeleteCommandExecuted);
            }

            public string Offset
            {
                get { return _Offset; }
                set
                {
                    if (_Offset == value) return;
                    _Offset = value;
                    ImageViewer.UpdateSeparator(context, this);
                    RaisePropertyChanged("Offset");
                }
            }
            public string Size
            {
                get { return _Size; }
                set
                {
                    if (_Size == value) return;
                    _Size = value;
                    ImageViewer.UpdateSeparator(context, this);
                    RaisePropertyChanged("Size");
                }
            }
            public bool Inferred
            {
                get { return _Inferred; }
                set
                {
                    if (_Inferred == value) return;
                    _Inferred = value;
                    ImageViewer.UpdateSeparator(context, this);
                    RaisePropertyChanged("Inferred");
                }
            }

            public bool ViewSelection
            {
                get { return _ViewSelection; }
                set
                {
                    if (_ViewSelection == value) return;
                    _ViewSelection = value;
                    ImageViewer.UpdateSeparator(context, this);
                    RaisePropertyChanged("ViewSelection");
                }
            }
            public bool IsSelecting
            {
                get { return _IsSelecting; }
                set
                {
                    if (_IsSelecting == value) return;
                    _IsSelecting = value;
                    RaisePropertyChanged("IsSelecting");
                }
            }

            public bool IsRowSep { get; set; }

            public DelegateCommand DeleteCommand { get; private set; }

            /// <summary>
            /// Deleting column separator i removes column i+1. Deleting the last remaining
            /// separator also removes column i, which mirrors AddColSeparatorCommand. For example,
            /// with separators [a,b] and columns [c0,c1,c2], deleting b leaves [c0,c1]; deleting a
            /// single separator leaves no columns.
            /// </summary>
            private void OnDeleteCommandExecuted(DelegateCommand command)
            {
                ImageViewer.ClearSelection(context, null, this, true);
                if (IsRowSep)
                {
                    context.RowSeparators.Remove(this);
                }
                else
                {
                    var index = context.ColumnSeparators.IndexOf(this);
                    context.Columns.RemoveAt(index + 1);
                    if (context.ColumnSeparators.Count == 1)
                    {
                        context.Columns.RemoveAt(index);
                    }
                    context.ColumnSeparators.Remove(this);
                }
            }

            public bool IsFieldSelectable
            {
                get { return _IsFieldSelectable; }
                set
                {
                    if (_IsFieldSelectable == value) return;
                    _IsFieldSelectable = value;
                    RaisePropertyChanged("IsFieldSelectable");
                }
            }

            /// <summary>
            /// Parse failures leave the value at 0, and Inferred is saved as false whatever the
            /// separator shows.
            /// </summary>
            public SeparatorParams GetSeparatorProps()
            {
                string error;
                double offset, size;
                ParseSeparatorError(this, out error, out offset, out size);
                return new SeparatorParams { Offset = Convert.ToInt32(offset), Size = Convert.ToInt32(size), Inferred = false };
            }
        }
        /// <summary>
        /// A named output column of the table; each new column is fixed-width by default.
        /// </summary>
        internal class Column : PropertyChangedNotifier
        {
            private string _Name;
            public string Name
            {
                get { return _Name; }
                set
                {
                    _Name = value;
                    RaisePropertyChanged("Name");
                }
            }
            public bool IsFixedWidth
            {
                get { return _IsFixedWidth; }
                set
                {
                    _IsFixedWidth = value;
                    RaisePropertyChanged("IsFixedWidth");
                }
            }
            private bool _IsFixedWidth = true;
        }

        #endregion

        #region On Click and mouse events
        public DelegateCommand AddFilesCommand { get; private set; }

        /// <summary>
        /// Copies each chosen PDF into the config folder, overwriting a file of the same name, and
        /// lists it unless a file with that name is already listed. A copy failure shows a message
        /// and skips the remaining files. The dialog starts in the current activity's folder when
        /// one is known.
        /// </summary>
        private void OnAddFilesCommandExecuted(DelegateCommand command)
        {
            LocalActivityInfo lai = WindowContext.GetCurrentActivityInfo();
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "PDF (.pdf)|*.pdf| All Files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.Multiselect = true;
            if (lai != null)
                dlg.InitialDirectory = lai.DirectoryPath;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                foreach (var fileName in dlg.FileNames)
                {
                    var pdfName = Path.GetFileNameWithoutExtension(fileName);
                    var Dest = Path.Combine(ParentDirectory, pdfName + ".pdf");
                    try
                    {
                        File.Copy(fileName, Dest, true);
                    }
                    catch
                    {
                        MessageBox.Show("Specified file does not exist.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        break;
                    }
                    if (TestFiles.FirstOrDefault(f => f.Name == pdfName) == null)
                    {
                        TestFiles.Add(new Files()
                        {
                            Name = pdfName,
                        });
                    }
                }
            }
        }

        public DelegateCommand AddCommand { get; private set; }

        private void OnAddCommandExecuted(DelegateCommand command)
        {
            // A new mask area has no name or coordinates and starts in selecting mode so the user
            // can draw it.
            MaskAreas.Add(new SelectedAreas(this) { IsSelecting = true });
        }

        public DelegateCommand AddColSeparatorCommand { get; private set; }

        /// <summary>
        /// The first separator creates two columns and each later one adds one, so n separators
        /// give n+1 columns.
        /// </summary>
        private void OnAddColSeparatorCommandExecuted(DelegateCommand command)
        {
            ColumnSeparators.Add(new Separator(this) { IsSelecting = true });
            if (ColumnSeparators.Count == 1) Columns.Add(new Column());
            Columns.Add(new Column());
        }

        public DelegateCommand AddRowSeparatorCommand { get; private set; }

        private void OnAddRowSeparatorCommandExecuted(DelegateCommand command)
        {
            // At most one row separator exists; further requests are ignored.
            if (RowSeparators.Count == 0)
                RowSeparators.Add(new Separator(this, true) { IsSelecting = true });
        }

        public DelegateCommand RightCommand { get; private set; }

        /// <summary>
        /// Moves one page forward but stays on the last page; for example, at page 5 of 5 the page
        /// stays 5. Non-numeric page text does nothing.
        /// </summary>
        private void OnRightCommandExecuted(DelegateCommand command)
        {
            int CurrentPage;
            if (!int.TryParse(_PageNo, out CurrentPage))
            {
                return;
            }
            PageNo = (CurrentPage >= TotalPages) ? CurrentPage.ToString() : (CurrentPage + 1).ToString();
        }

        public DelegateCommand LeftCommand { get; private set; }

        /// <summary>
        /// Moves one page back but stays on page 1.
        /// </summary>
        private void OnLeftCommandExecuted(DelegateCommand command)
        {
            int CurrentPage;
            if (!int.TryParse(_PageNo, out CurrentPage))
            {
                return;
            }
            PageNo = (CurrentPage <= 1) ? CurrentPage.ToString() : (CurrentPage - 1).ToString();
        }

        public DelegateCommand SaveCommand { get; private set; }

        private void OnSaveCommandExecuted(DelegateCommand command)
        {
            SaveConfig();
        }

        private bool _SetupMode;
        public bool SetupMode
        {
            get { return _SetupMode; }
            set
            {
                if (_SetupMode == value)
                    return;
                _SetupMode = value;
                RaisePropertyChanged("SetupMode");
            }
        }
        #endregion

        #region edit
        /// <summary>
        /// Draws matcher results for the shown page from the saved config. Normally it uses the
        /// cached results of the selected file; in edit mode it uses the given matches and stays
        /// silent when the page has none. End matches are drawn first, then start matches, then
        /// tables, each numbered from 1. Mask areas are placed by adding their relative offset to
        /// each found point.
        /// </summary>
        public void DrawTestAreas(DataFunctions.Matches matches=null, bool edit = false)
        {
            if (config != null)
            {
                DataFunctions.MatchesInPage mp=null;
                int page;
                if (!int.TryParse(_PageNo, out page))
                    return;
                if (edit)
                {
                    // Pages is indexed from 0, so page 1 reads Pages[0].
                    mp = matches.Pages[page-1];
                }
                else
                    mp = FileMatches[_SelectedFile.Name].Pages[page-1];
                
                if (mp == null)
                {
                    if (edit) return;
                    MessageBox.Show("No matches for the given config.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                var countStart = 1;
                var countMask = 1;
                if (config.EndsOnEndTemplate.IsEnd && config.Template2 != null)
                {
                    var template = config.Template2.Area;
                    foreach (var pt in mp.EndPoints)
                    {
                        var area = new Area() { X = pt.X, Y = pt.Y, Height = template.Height, Width = template.Width };
                        ImageViewer.UpdateAreas(this, area, countStart, "endArea", edit);
                        countStart++;
                        foreach (var variable in config.Template2.Variables)
                        {
                            var maskArea = variable.Area;
                            var mArea = new Area() { X = area.X + maskArea.X, Y = area.Y + maskArea.Y, Height = maskArea.Height, Width = maskArea.Width };
                            ImageViewer.UpdateAreas(this, mArea, countMask, "maskEndArea", edit);
                            countMask++;
                        }
                    }
                }
                if (config.Template1 != null)
                {
                    // Counters restart for the start template so that its areas and masks are
                    // numbered separately from the end template's.
                    countStart = 1; countMask = 1;
                    var template = config.Template1.Area;
                    foreach (var pt in mp.StartPoints)
                    {
                        var area = new Area() { X = pt.X, Y = pt.Y, Height = template.Height, Width = template.Width };
                        ImageViewer.UpdateAreas(this, area, countStart, "startArea", edit);
                        countStart++;
                        foreach (var variable in config.Template1.Variables)
                        {
                            var maskArea = variable.Area;
                            var mArea = new Area() { X = area.X + maskArea.X, Y = area.Y + maskArea.Y, Height = maskArea.Height, Width = maskArea.Width };
                            ImageViewer.UpdateAreas(this, mArea, countMask, "maskStartArea", edit);
                            countMask++;
                        }
                    }
                }
                if (config.Table != null)
                {
                    var countSep = 1;
                    var countCol = 1;
                    countStart = 1;
                    foreach (var tm in mp.Tables)
                    {
                        PdfImageRect ir = tm.Area;
                        var area = new Area() { X = ir.X, Y = ir.Y, Height = ir.Height, Width = ir.Width };
                        ImageViewer.UpdateAreas(this, area, countStart, "tableArea", edit);
                        countStart++;
                        // Row separators come from the match found for each table, while column
                        // separators come from the saved config.
                        if (tm.RowSeparators != null)
                        {
                            foreach (var row in tm.RowSeparators)
                            {
                                SeparatorParams separator = new SeparatorParams()
                                {
                                    Offset = row.Offset,
                                    Size = row.Size,
                                    Inferred = row.Inferred
                                };
                                ImageViewer.UpdateTestSeparators(this, area, separator, countSep, true, edit);
                                countSep++;
                            }
                        }
                        foreach (var col in config.Table.ColumnSeparators)
                        {
                            ImageViewer.UpdateTestSeparators(this, area, col, countCol, false, edit);
                            countCol++;
                        }
                    }
                }
            }
        }

        public DelegateCommand TestCommand { get; private set; }

        /// <summary>
        /// Testing needs the saved Config.json, Words.json and Files.json in the config folder. The
        /// matcher runs once per file and its result is cached, so repeated tests and page changes
        /// only redraw. If no match is found, a message is shown and nothing is drawn.
        /// </summary>
        private void OnTestCommandExecuted(DelegateCommand command)
        {
            var configPath = Path.Combine(ParentDirectory, "Config.json");
            if (!File.Exists(configPath))
            {
                PrilaNexRibbon.ShowErrorMessage("Specified Config.json doesnot exist", 0);
                return;
            }
            var jsonFile = Path.Combine(ParentDirectory, "Words.json");
            if (!File.Exists(jsonFile))
            {
                PrilaNexRibbon.ShowErrorMessage("Specified Words.json doesnot exist", 0);
                return;
            }
            var filesJson = Path.Combine(ParentDirectory, "Files.json");
            if (!File.Exists(filesJson))
            {
                PrilaNexRibbon.ShowErrorMessage("Specified Files.json doesnot exist", 0);
                return;
            }
            var filePath = Path.Combine(ParentDirectory, _SelectedFile.Name + ".pdf");
            if (!FileMatches.ContainsKey(_SelectedFile.Name))
            {
                var matches = DataFunctions.GetMatchedData(IntPtr.Zero, filePath, _SelectedFile.Password, ParentDirectory, 0, 0);
                if (matches != null)
                    FileMatches[_SelectedFile.Name] = matches;
                else
                {
                    MessageBox.Show("No matches for the given config.", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            DrawTestAreas();
        }
        #endregion

        /// <summary>
        /// Rebuilds a saved setup from the config folder. A missing folder, Files.json or
        /// Config.json sets ErrorString and stops. Files.json comes first, so the sample is
        /// selected and rendered before the areas exist. Config.json then restores the mode, DPI,
        /// sizes, end conditions, areas and separators, mostly through fields so that no setter
        /// redraws or resets anything halfway.
        /// </summary>
        private void LoadConfigFiles()
        {
            if (string.IsNullOrEmpty(ParentDirectory))
            {
                ErrorString = "Config folder is not provided";
                return;
            }
            var filesFile = Path.Combine(ParentDirectory, "Files.json");
            if (!File.Exists(filesFile))
            {
                ErrorString = "Specified Files.json doesnot exist";
                return;
            }
            var configFile = Path.Combine(ParentDirectory, "Config.json");
            if (!File.Exists(configFile))
            {
                ErrorString = "Specified Config.json doesnot exist";
                return;
            }
            using (StreamReader file = new StreamReader(filesFile))
            {

                FileProps props = JsonConvert.DeserializeObject<FileProps>(file.ReadToEnd());

                TestFiles = new ObservableCollection<Files>(props.Files);
                // The first entry is taken as the sample, which is why new samples are inserted at
                // index 0.
                SampleFilePath.FileNames = Path.Combine(ParentDirectory, props.Files[0].Name + ".pdf");
                // SampleFileName is assigned only in LoadPreview, so this lookup depends on that
                // having run for the path set just above.
                SelectedFile = TestFiles.FirstOrDefault(f => f.Name == SampleFileName);
                _PasswordRange = RefEditValue.FromFormulaText(_SelectedFile.Password, this, true);
            }
            using (StreamReader file = new StreamReader(configFile))
            {
                string content = file.ReadToEnd();
                config = JsonConvert.DeserializeObject<Config>(content);
                // Mode flags are set through their fields because the setters would replace the
                // areas with empty ones.
                if (config.Mode.EqualsI("Fixed"))
                {
                    _IsFixedArea = true;
                }
                else
                {
                    _IsTable = true;
                }
                // A dpi of 0, which is the default when the value is absent, means 96. The file is
                // then rendered again at the saved DPI so stored pixel coordinates match the
                // images.
                _SelectedDpi = (config.dpi == 0 ? 96 : config.dpi).ToString();
                ExportDataToImages(_SelectedFile.Name, _SelectedFile.Password);
                _TitleFooterSize = config.TitleFooterSize.ToString();
                _TitleHeaderSize = config.TitleHeaderSize.ToString();
                _FooterSize = config.FooterSize.ToString();
                _HeaderSize = config.HeaderSize.ToString();
                _IsEndArea = config.EndsOnEndTemplate.IsEnd;
                _EndAreaOffset = config.EndsOnEndTemplate.Offset.ToString();
                EndOffset = config.EndsOnEndTemplate.Offset;
                StartOffset = config.EndsOnNextStart.Offset;
                PageOffset = config.EndsOnPage.Offset;
                _IsNextStart = config.EndsOnNextStart.IsEnd;
                _NextStartOffset = config.EndsOnNextStart.Offset.ToString();
                _TableEndsOnPage = config.EndsOnPage.IsEnd;
                _EndPageOffset = config.EndsOnPage.Offset.ToString();
                _UseHorzLines = config.UseHorizontalSeparatorLines;
                _UseVertLines = config.UseVerticalSeparatorLines;
                if (config.Template1 != null)
                {
                    var area = config.Template1.Area;
                    if (_IsFixedArea)
                    {
                        var selArea = new SelectedAreas(this) { AreaName = FixedAreaName };
                        FixedModeAreas.Add(selArea);
                        AssignSelArea(area, ref selArea);
                        selArea.SetupPage = config.Template1.PageNumber;
                    }
                    // Template1 masks are restored in both modes, converted back to absolute
                    // coordinates by adding the template area's origin.
                    foreach (var variable in config.Template1.Variables)
                    {
                        var mArea = variable.Area;
                        var mSelArea = new SelectedAreas(this) { AreaName = variable.Name };
                        MaskAreas.Add(mSelArea);
                        AssignSelArea(mArea, ref mSelArea, area);
                    }
                }
                if (_IsTable)
                {
                    if (config.Template1 != null)
                    {
                        var area = config.Template1.Area;
                        var selArea = new SelectedAreas(this) { AreaName = TableStartArea };
                        TableModeAreas.Add(selArea);
                        AssignSelArea(area, ref selArea);
                        selArea.SetupPage = config.Template1.PageNumber;
                    }
                    // The end area and its masks are restored only when the end condition is on
                    // and a second template was saved.
                    if (config.EndsOnEndTemplate.IsEnd && config.Template2 != null)
                    {
                        var area = config.Template2.Area;
                        var selArea = new SelectedAreas(this) { AreaName = TableEndArea };
                        TableModeAreas.Add(selArea);
                        AssignSelArea(area, ref selArea);
                        selArea.SetupPage = config.Template2.PageNumber;
                        foreach (var variable in config.Template2.Variables)
                        {
                            var mArea = variable.Area;
                            var mSelArea = new SelectedAreas(this) { AreaName = variable.Name };
                            MaskAreas.Add(mSelArea);
                            AssignSelArea(mArea, ref mSelArea, area);
                        }
                    }
                    if (config.Table != null)
                    {
                        var area = config.Table.Area;
                        var selArea = new SelectedAreas(this) { AreaName = TableArea };
                        TableModeAreas.Add(selArea);
                        AssignSelArea(area, ref selArea);
                        var cols = config.Table.ColumnSeparators;
                        var row = config.Table.RowSeparator;
                        var columns = config.Table.Columns;
                        // Each separator is added to its collection before its values are set, so
                        // every setter's redraw sees it in place.
                        foreach (var col in cols)
                        {
                            var colSel = new Separator(this);
                            ColumnSeparators.Add(colSel);
                            colSel.Offset = col.Offset.ToString();
                            colSel.Size = col.Size.ToString();
                            colSel.Inferred = col.Inferred;
                            colSel.ViewSelection = true;
                        }
                        if (row != null)
                        {
                            var rowSel = new Separator(this, true);
                            RowSeparators.Add(rowSel);
                            rowSel.Offset = row.Offset.ToString();
                            rowSel.Size = row.Size.ToString();
                            rowSel.Inferred = row.Inferred;
                            rowSel.ViewSelection = true;
                        }
                        if (columns != null)
                        {
                            Columns = new ObservableCollection<Column>(columns);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills an area's text fields from saved integers and shows it. A parent origin turns
        /// relative coordinates back into absolute ones. For example, parent (100,200) with mask
        /// (30,60) gives XStart "130" and YStart "260".
        /// </summary>
        private void AssignSelArea(Area area, ref SelectedAreas selectedArea, Area ParentArea = null)
        {
            selectedArea.XStart = ((ParentArea != null ? ParentArea.X : 0) + area.X).ToString();
            selectedArea.YStart = ((ParentArea != null ? ParentArea.Y : 0) + area.Y).ToString();
            selectedArea.SelectionWidth = area.Width.ToString();
            selectedArea.SelectionHeight = area.Height.ToString();
            selectedArea.ViewSelection = true;
        }

        /// <summary>
        /// Separator values as saved in the config JSON; the property names become the JSON keys.
        /// </summary>
        internal class SeparatorParams
        {
            public int Offset { get; set; }
            public int Size { get; set; }
            public bool Inferred { get; set; }
        }
        /// <summary>
        /// One table-end condition: whether it is used and its pixel offset.
        /// </summary>
        internal class TableEnd
        {
            public bool IsEnd { get; set; }
            public int Offset { get; set; }
        }
        /// <summary>
        /// A rectangle in integer pixels at the config's DPI, either absolute or relative to a
        /// parent template.
        /// </summary>
        internal class Area
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
        internal class Variables
        {
            public string Name { get; set; }
            public Area Area { get; set; }
        }
        /// <summary>
        /// A template area with its page and the mask areas inside it, stored relative to the
        /// template.
        /// </summary>
        internal class Template
        {
            public Area Area { get; set; }
            public string PageNumber { get; set; }
            public Variables[] Variables { get; set; }
        }
        internal class Table
        {
            public Area Area { get; set; }
            public SeparatorParams[] ColumnSeparators { get; set; }
            public SeparatorParams RowSeparator { get; set; }
            public Column[] Columns { get; set; }
        }
        /// <summary>
        /// Root of Config.json; Json.NET maps each property name to a key. Width and Height are the
        /// pixel size of the start template's page image.
        /// </summary>
        internal class Config
        {
            public string Mode { get; set; }
            public double dpi { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int TitleHeaderSize { get; set; }
            public int TitleFooterSize { get; set; }
            public int HeaderSize { get; set; }
            public int FooterSize { get; set; }
            public TableEnd EndsOnNextStart { get; set; }
            public TableEnd EndsOnEndTemplate { get; set; }
            public TableEnd EndsOnPage { get; set; }
            public bool UseHorizontalSeparatorLines { get; set; }
            public bool UseVerticalSeparatorLines { get; set; }
            public Template Template1 { get; set; }
            public Template Template2 { get; set; }
            public Table Table { get; set; }
        }

        /// <summary>
        /// A test file entry saved in Files.json: the PDF name without extension and the password
        /// used to render it.
        /// </summary>
        internal class Files : PropertyChangedNotifier
        {
            private string _Name;
            public string Name
            {
                get { return _Name; }
                set
                {
                    _Name = value;
                    RaisePropertyChanged("Name");
                }
            }
            private string _Password;
            public string Password
            {
                get { return _Password; }
                set
                {
                    _Password = value;
                    RaisePropertyChanged("Password");
                }
            }
        }

        internal class FileProps
        {
            public Files[] Files { get; set; }
        }
        #region edit

        /// <summary>
        /// Keyed by file name; filled by TestCommand and emptied by SaveConfig.
        /// </summary>
        private Dictionary<string, DataFunctions.Matches> FileMatches { get; set; }
        #endregion
    }
}
