using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace PrilaNex.net
{
    class DefineActivityContext : WindowContext
    {
        #region Constructor

        Microsoft.Office.Interop.Excel.Workbook book;
        Dictionary<int, Name> inputNames;
        Dictionary<int, Dictionary<int, Name>> pickerNames;
        Dictionary<int, Name> valNames;
        Dictionary<int, Name> outputNames;

        public ObservableCollection<ActivityInput> Inputs { get; } = new ObservableCollection<ActivityInput>();

        public ObservableCollection<ActivityOutput> Outputs { get; } = new ObservableCollection<ActivityOutput>();

        public DefineActivityContext(LocalActivityInfo info)
        {
            AddInputCommand = new DelegateCommand(OnAddInputCommandExecuted);
            AddOutputCommand = new DelegateCommand(OnAddOutputCommandExecuted);
            AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
            SaveCommand = new DelegateCommand(OnSaveCommandExecuted);
            book = ReferenceCell.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;

            inputNames = new Dictionary<int, Name>();
            pickerNames = new Dictionary<int, Dictionary<int, Name>>();
            valNames = new Dictionary<int, Name>();
            outputNames = new Dictionary<int, Name>();

            foreach (Name name in book.Names)
            {
                if (name.Parent is Microsoft.Office.Interop.Excel.Workbook)
                {
                    string nameText = name.Name;
                    if (nameText.StartsWith(InputPrefix) && int.TryParse(nameText.Substring(InputPrefix.Length), out int number))
                    {
                        inputNames[number] = name;
                    }
                    else if (nameText.StartsWith(OutputPrefix) && int.TryParse(nameText.Substring(OutputPrefix.Length), out number))
                    {
                        outputNames[number] = name;
                    }
                    else if (nameText.StartsWith(PickerPrefix))
                    {
                        string[] nums = nameText.Substring(PickerPrefix.Length).Split('_');
                        if (nums != null && nums.Length == 2 && int.TryParse(nums[0], out number) && int.TryParse(nums[1], out int pickerNumber))
                        {
                            if (!pickerNames.TryGetValue(number, out Dictionary<int, Name> inputPickers))
                            {
                                pickerNames[number] = inputPickers = new Dictionary<int, Name>();
                            }
                            inputPickers[pickerNumber] = name;
                        }
                    }
                    else if (nameText.StartsWith(ValidationPrefix) && int.TryParse(nameText.Substring(ValidationPrefix.Length), out number))
                    {
                        valNames[number] = name;
                    }
                }
            }
            int index = 1;
            foreach (KeyValuePair<int, Name> p in inputNames.OrderBy(p => p.Key))
            {
                pickerNames.TryGetValue(p.Key, out Dictionary<int, Name> name1);
                valNames.TryGetValue(p.Key, out Name name2);
                Inputs.Add(new ActivityInput(this, p.Value, name2, name1, index));
                if (Inputs.Last().HasOldStyleSpecs) NeedsOldStyleSpecs = true;
                index++;
            }
            index = 1;
            foreach (KeyValuePair<int, Name> p in outputNames.OrderBy(p => p.Key))
            {
                Outputs.Add(new ActivityOutput(this, p.Value, index));
                index++;
            }
            _Info = info;
            IsNewActivity = info.PublishedFileHashes == null;
            var hashes = info.FileHashes ?? new[] {
                new FileHash { RelativeName = "Inputs", Hash = "" },
                new FileHash { RelativeName = "Outputs", Hash = "" } };
            Dictionary<string, FileHash> fileHashes = hashes.ToDictionary(fh => fh.RelativeName,
                StringComparer.InvariantCultureIgnoreCase);
            string[] ignore = null;
            try
            {
                ignore = JsonConvert.DeserializeObject<string[]>(File.ReadAllText(Path.Combine(_Info.DirectoryPath, "ignore.json")));
            }
            catch { }
            FolderTreeContext = new AppsFolderTreeContext(book.FullName, fileHashes, 
                new HashSet<string>(ignore ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase));
        }

        public bool NeedsOldStyleSpecs { get; }

        #endregion Constructor

        #region General

        List<string> _Groups;
        List<string> _Functions;

        public List<string> Groups { get { if (_Groups == null) GetGroupsAndFunctions(); return _Groups; } }

        public List<string> Functions { get { if (_Functions == null) GetGroupsAndFunctions(); return _Functions; } }

        private async void GetGroupsAndFunctions()
        {
            (_Groups, _Functions) = await ActivitiesContext.GetGroupsAndFunctions(Schema);
            RaisePropertyChanged("Groups");
            RaisePropertyChanged("Functions");
        }

        LocalActivityInfo _Info;

        public string Description
        {
            get { return _Info.Description; }
            set
            {
                _Info.Description = value;
                RaisePropertyChanged("Description");
            }
        }

        public bool SingleRun
        {
            get { return _Info.SingleRun; }
            set
            {
                _Info.SingleRun = value;
                RaisePropertyChanged("SingleRun");
            }
        }

        public string Group
        {
            get { return _Info.Group; }
            set
            {
                _Info.Group = value;
                RaisePropertyChanged("Group");
            }
        }

        public string Function
        {
            get { return _Info.Function; }
            set
            {
                _Info.Function = value;
                RaisePropertyChanged("Function");
            }
        }

        public string DisplayInfo
        {
            get { return _Info.DisplayInfo; }
            set
            {
                _Info.DisplayInfo = value;
                RaisePropertyChanged("DisplayInfo");
            }
        }

        public string EmailTriggerInfo
        {
            get { return _Info.EmailTriggerInfo; }
            set
            {
                _Info.EmailTriggerInfo = value;
                RaisePropertyChanged("EmailTriggerInfo");
            }
        }

        public string ChangeDescription
        {
            get { return _Info.ChangeDescription; }
            set
            {
                _Info.ChangeDescription = value;
                RaisePropertyChanged("ChangeDescription");
            }
        }

        public string Name { get { return Path.GetFileName(_Info.DirectoryPath); } }

        public string Schema { get { return _Info.Schema; } }

        public bool IsNewActivity { get; private set; }

        public AppsFolderTreeContext.FolderView[] SourceFolder { get { return FolderTreeContext.SourceFolder; } }

        #endregion General

        #region Inputs

        public DelegateCommand AddInputCommand { get; }

        private void OnAddInputCommandExecuted(DelegateCommand command)
        {
            Inputs.Add(new ActivityInput(this, null, null, null, Inputs.Count + 1));
        }

        #endregion Inputs

        #region Outputs

        public DelegateCommand AddOutputCommand { get; }

        private void OnAddOutputCommandExecuted(DelegateCommand command)
        {
            Outputs.Add(new ActivityOutput(this, null, Outputs.Count + 1));
        }

        #endregion Outputs

        #region Save Command

        public AppsFolderTreeContext FolderTreeContext;

        public const string InputPrefix = "PrilaNexInput";
        public const string OutputPrefix = "PrilaNexOutput";
        public const string PickerPrefix = "PrilaNexPicker";
        public const string ValidationPrefix = "PrilaNexInputVal";

        void SaveActivtyConfig(bool writeOldHashes)
        {
            SaveInformation();
            _Info.MainFileName = Path.GetFileName(book.FullName);
            _Info.InputInfos = Inputs.Select(i => i.GetFullInfo()).ToArray();
            _Info.OutputInfos = Outputs.Select(i => i.GetFullInfo()).ToArray();
            if (writeOldHashes)
            {
                SetFileHashesAndWriteIgnoreJson(true);
            }
            _Info.WriteToFile();
            book.Save();
        }

        bool filesReviewed;

        bool CreateUIBinFile()
        {
            bool hasUIFileRanges = false;
            List<Range> singleClickRanges = new List<Range>();
            string binPath = Path.Combine(FolderTreeContext.SourceFolder[0].FullPath, "UpdateUI.xlsx.bin");
            foreach (ActivityOutput output in Outputs)
            {
                if (output.CalculateImmediately)
                {
                    hasUIFileRanges = true;
                    Range resolvedRange = output.Range.EvaluatedValue as Range;
                    singleClickRanges.Add(resolvedRange);
                }
            }
            string wsFunctionName = "UpdateUI0aa94296bb134593a628d94c6eca9a0c";
            var sb = new StringBuilder();
            List<string> dependsArgs = singleClickRanges.Select(o => CalculationHelper.FullAddress(o, true, true, false)).ToList();
            List<string> greyRanges = new List<string>();
            foreach (ActivityInput input in Inputs)
            {
                Range validationRange = input.Validation.EvaluatedValue as Range;
                if (validationRange != null)
                {
                    dependsArgs.Add(CalculationHelper.FullAddress(validationRange, true, true, false));
                    hasUIFileRanges = true;
                }
                if (input.ShowSinglePicker)
                {
                    if (FromPickerString(input.SinglePicker) is WbCellPickerInfo wbPicker)
                    {
                        dependsArgs.Add(WbPickerRange(wbPicker));
                        hasUIFileRanges = true;
                    }
                }
                else
                {
                    foreach (UsageItem m in input.MultipleUsages)
                    {
                        if (FromPickerString(m.Picker) is WbCellPickerInfo wbPicker)
                        {
                            dependsArgs.Add(WbPickerRange(wbPicker));
                            hasUIFileRanges = true;
                        }
                    }
                }
                if (input.RangeTypeDisplay.Value == RangeType.Table)
                {
                    Range resolvedRange = input.Range.EvaluatedValue as Range;
                    int hs = 0, hw = 0;
                    if (input.HasRowHeaders)
                    {
                        int.TryParse(input.HeaderColumns, out hw);
                    }
                    if (input.HasColHeaders)
                    {
                        int.TryParse(input.HeaderRows, out hs);
                    }
                    int indexCol;
                    int startCol;
                    for (indexCol = 0, startCol = 0; indexCol < input.MultipleUsages.Count; indexCol++)
                    {
                        if (input.MultipleUsages[indexCol].Specification > ActivityInputSpecification.NoRestriction)
                        {
                            hasUIFileRanges = true;
                        }
                        if (indexCol + 1 < input.MultipleUsages.Count &&
                               input.MultipleUsages[indexCol + 1].Specification == input.MultipleUsages[startCol].Specification)
                        {
                            continue;
                        }
                        Range columnRange = resolvedRange.Resize[resolvedRange.Rows.Count, indexCol - startCol + 1].Offset[0, hw + startCol];
                        if (input.RowsVariable)
                        {
                            columnRange = columnRange.Resize[1, columnRange.Columns.Count];
                        }
                        string columnAddress = CalculationHelper.FullAddress(columnRange, true, true, false);
                        string columnArgument = input.RowsVariable ?
                            $"RegionDown.SK({columnAddress})" : columnAddress;
                        if (input.MultipleUsages[startCol].Specification <= ActivityInputSpecification.NoRestriction)
                        {
                            greyRanges.Add(columnArgument);
                        }
                        else
                        {
                            dependsArgs.Add(columnArgument);
                        }
                        startCol = indexCol + 1;
                    }
                }
                else
                {
                    string rng = CalculationHelper.FullAddress(input.Range.EvaluatedValue as Range, true, true, false);
                    if (input.SingleSpecification <= ActivityInputSpecification.NoRestriction)
                    {
                        greyRanges.Add(rng);
                    }
                    else
                    {
                        dependsArgs.Add(rng);
                        hasUIFileRanges = true;
                    }
                }
            }
            if (hasUIFileRanges)
            {
                Microsoft.Office.Interop.Excel.Application app = (Microsoft.Office.Interop.Excel.Application) ExcelDnaUtil.Application;
                Worksheet ws = (Worksheet) app.Worksheets.Add();
                if (dependsArgs.Count > 0)
                {
                    sb.Append("=DependsOn.SK(0,").Append(string.Join(",", dependsArgs)).Append(")");
                    ws.Cells[1, 1].Formula = sb.ToString();
                }
                sb.Clear();
                sb.Append("=DefineFunction.SK(").
                            Append(StringUtils.AsQuoted(wsFunctionName)).
                            Append(",").
                            Append(greyRanges.Count > 0 ? string.Join(",", greyRanges) + "," : "").
                            Append("$A$1)");
                string wsSecondOuts = sb.ToString();
                ws.Cells[1, 3].Formula = wsSecondOuts;
                app.Run("PrilaNex.Run");
                CalculationLog log = CalculationHelper.allLogs.FirstOrDefault(l => l.WorkbookName == app.ActiveWorkbook.FullName);
                if (log != null)
                {
                    bool hasErrors = log.LogEntries.Any(l => l.Category == StatusCategory.Error);
                    if (hasErrors)
                    {
                        if (MessageBox.Show(GetWindow(), "There was an error in running the activity file. Do you still want to continue?", "Error", MessageBoxButton.OKCancel, MessageBoxImage.Error) != MessageBoxResult.OK)
                        {
                            app.DisplayAlerts = false;
                            ws.Delete();
                            app.DisplayAlerts = true;
                            return false;
                        }
                    }
                }
                if (File.Exists(binPath)) File.SetAttributes(binPath, File.GetAttributes(binPath) & ~FileAttributes.Hidden);
                DefFuncManager._writeFunctionToBin(wsFunctionName, binPath, ws.Name);
                if (File.Exists(binPath)) File.SetAttributes(binPath, File.GetAttributes(binPath) | FileAttributes.Hidden);
                SourceFolder[0].AddUIFile(binPath);
                app.DisplayAlerts = false;
                ws.Delete();
                app.DisplayAlerts = true;
            }
            else if (File.Exists(binPath))
            {
                File.SetAttributes(binPath, File.GetAttributes(binPath) & ~FileAttributes.Hidden);
                File.Delete(binPath);
                SourceFolder[0].Files.RemoveWhere(f => f.FullPath == binPath);
            }
            return true;
        }

        public DelegateCommand SaveCommand { get; }

        private void OnSaveCommandExecuted(DelegateCommand command)
        {
            if (!Validate(false))
            {
                return;
            }
            SaveActivtyConfig(true);
            RaiseCanceled();
            PrilaNexRibbon.ShowMessage("Activity saved.", false);
        }

        #endregion Save Command

        #region Accept Command

        public DelegateCommand AcceptCommand { get; }

        private void OnAcceptCommandExecuted(DelegateCommand command)
        {
            if (!Validate(true))
            {
                return;
            }
            if (!filesReviewed && SourceFolder[0].CountNewFiles() > 0)
            {
                MessageBox.Show(GetWindow(), "Some new files have been added to the activity folder. "+
                    "Please review the Files tab and decide whether they should be included in the published activity.",
                    "Review Files...", MessageBoxButton.OK);
                filesReviewed = true;
                return;
            }
            if(SourceFolder[0].IsFilesOpen())
            {
                MessageBox.Show(GetWindow(), "Input files are open. Click on Save to retain any changes, close the files and retry.",
                    "Error", MessageBoxButton.OK);
                filesReviewed = true;
                return;
            }
            if (!Path.GetExtension(book.FullName).EqualsI(".xlsx"))
            {
                MessageBox.Show(GetWindow(), "Workbook format must be xlsx. Click on Save to retain any changes, "+
                    "then save the workbook as a .xlsx file and try again.",
                    "Error", MessageBoxButton.OK);
                return;
            }
            SaveActivtyConfig(false);
            string newPath = book.FullName + ".bin";
            if (File.Exists(newPath)) File.SetAttributes(newPath, File.GetAttributes(newPath) & ~FileAttributes.Hidden);
            CalculationHandler._exportBinToPath(newPath);
            File.SetAttributes(newPath, File.GetAttributes(newPath) | FileAttributes.Hidden);
            if (!CreateUIBinFile()) return;
            RaiseCanceled();
            book.Close(true);
            SetFileHashesAndWriteIgnoreJson(false);
            _Info.WriteToFile();
            ActivitiesContext.UpdateSpecificActivity(_Info.UniqueId, false);
            ActivitiesWindow.ShowInOwnThread(_Info.UniqueId, true);
        }

        void SetFileHashesAndWriteIgnoreJson(bool useOldHash)
        {
            var hashes = new List<FileHash>();
            var ignore = new List<string>();
            SourceFolder[0].PushToHashArray(hashes, ignore, true, useOldHash);
            _Info.FileHashes = hashes.ToArray();
            string path = Path.Combine(_Info.DirectoryPath, "ignore.json");
            try
            {
                File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.Hidden);
            }
            catch { }
            File.WriteAllText(path, JsonConvert.SerializeObject(ignore));
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }

        #endregion Accept Command

        #region Implementation

        void SaveInformation()
        {
            DeleteNamesAndComments(inputNames.Values, true);
            foreach (Dictionary<int, Name> d in pickerNames.Values) DeleteNamesAndComments(d.Values, false);
            DeleteNamesAndComments(valNames.Values, false);
            SaveParametersInformation(Inputs, InputPrefix);
            DeleteNamesAndComments(outputNames.Values, true);
            SaveParametersInformation(Outputs, OutputPrefix);
        }

        void DeleteNamesAndComments(IEnumerable<Name> names, bool comment)
        {
            foreach (Name name in names)
            {
                try
                {
                    if (comment)
                    {
                        Range r = name.RefersToRange;
                        if (r != null && r.Comment != null)
                        {
                            r.Comment.Delete();
                        }
                    }
                }
                catch { }
                try
                {
                    name.Delete();
                }
                catch { }
            }
        }

        void SaveParametersInformation<T>(IEnumerable<ActivityParameter<T>> parameters, string prefix)
            where T : ActivityParameter<T>
        {
            foreach (ActivityParameter<T> p in parameters) p.CreateNames(book, prefix);
        }

        #endregion Implementation

        #region Validation

        string _ErrorMessage;

        public string ErrorMessage
        {
            get
            {
                return _ErrorMessage;
            }
            set
            {
                _ErrorMessage = value;
                RaisePropertyChanged("ErrorMessage");
            }
        }

        bool Validate(bool isStrict)
        {
            _ErrorMessage = null;
            if (Inputs.Select(i => i.Name).Distinct().Count() < Inputs.Count)
            {
                ErrorMessage = "All inputs must have distinct names";
                return false;
            }
            if (Outputs.Select(i => i.Name).Distinct().Count() < Outputs.Count)
            {
                ErrorMessage = "All outputs must have distinct names";
                return false;
            }
            foreach (ActivityInput input in Inputs)
            {
                if (!input.Validate(book.Path, isStrict))
                {
                    ErrorMessage = "Please fix the error in Input " + input.Index;
                    return false;
                }
            }
            foreach (ActivityOutput output in Outputs)
            {
                if (!output.Validate(book.Path, isStrict))
                {
                    ErrorMessage = "Please fix the error in Output " + output.Index;
                    return false;
                }
            }
            if (isStrict && !IsNewActivity && string.IsNullOrEmpty(ChangeDescription))
            {
                ErrorMessage = "Change Description must be provided on the Info tab";
                return false;
            }
            if ((Group?.Length ?? 0) > 30)
            {
                ErrorMessage = "Group name must not exceed 30 characters";
                return false;
            }
            if ((Function?.Length ?? 0) > 30)
            {
                ErrorMessage = "Function name must not exceed 30 characters";
                return false;
            }
            if (!string.IsNullOrWhiteSpace(DisplayInfo))
            {
                try
                {
                    JsonConvert.DeserializeObject<ActivityDisplayInfo>(DisplayInfo,
                        new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
                }
                catch (JsonException)
                {
                    ErrorMessage = "DisplayInfo must be valid json";
                    return false;
                }
            }
            if (!string.IsNullOrWhiteSpace(EmailTriggerInfo))
            {
                try
                {
                    JsonConvert.DeserializeObject<ActivityEmailTriggerInfo>(EmailTriggerInfo,
                        new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
                }
                catch (JsonException)
                {
                    ErrorMessage = "Email Trigger must be valid json";
                    return false;
                }
            }
            RaisePropertyChanged("ErrorMessage");
            return true;
        }

        #endregion Validation

        #region Usage Inference

        public static CellValueUsage InferUsageFromRange(Range colRange, WorksheetFunction fn, bool isInput,
            List<CellValueUsage> allowedUsages)
        {
            int numCount = (int)fn.Count(colRange);
            int boolCount = ((int)fn.CountIf(colRange, true)) + ((int)fn.CountIf(colRange, false));
            int naCount = (int)fn.CountIf(colRange, "#N/A");
            int allCount = (int)fn.CountA(colRange);
            int strCount = allCount - numCount - boolCount - naCount;
            int blankCount = colRange.Count - (int)fn.CountA(colRange);
            int emptyCount = (int)fn.CountBlank(colRange) - blankCount;
            return InferUsage(colRange, isInput, numCount, boolCount, naCount, allCount, strCount, blankCount, emptyCount, allowedUsages);
        }

        static CellValueUsage InferUsage(Range colRange, bool isInput,
            int numCount, int boolCount, int naCount, int allCount, int strCount, int blankCount, int emptyCount,
            List<CellValueUsage> allowedUsages)
        {
            int rangeCount = 0;
            int inputCount = 0;
            int pickerCount = 0;
            if (numCount > 0 && boolCount == 0 && strCount - emptyCount == 0)
            {
                int dateCount = 0;
                foreach (Range r in colRange)
                {
                    if (r.Value is DateTime)
                    {
                        dateCount++;
                        if (dateCount > numCount / 2)
                        {
                            return CellValueUsage.Date;
                        }
                    }
                }
                int timeCount = 0;
                foreach (Range r in colRange)
                {
                    if (r.NumberFormat is string numberFormat)
                    {
                        if (numberFormat.Contains("h:mm") || numberFormat.Contains("mm:ss"))
                        {
                            timeCount++;
                            if (timeCount > numCount / 2)
                            {
                                return CellValueUsage.Time;
                            }
                        }
                    }
                }
                return CellValueUsage.Number;
            }
            if (boolCount > 0 && numCount == 0 && strCount - emptyCount == 0)
            {
                return CellValueUsage.Boolean;
            }
            if (allowedUsages.Contains(CellValueUsage.File))
            {
                foreach (Range r in colRange)
                {
                    if (PathHelper.IsFileSystemPath(r.Value as string))
                    {
                        rangeCount++;
                    }
                }
            }
            if (rangeCount > 0 && rangeCount == allCount - emptyCount - naCount)
            {
                return CellValueUsage.File;
            }
            bool inputAllowed = allowedUsages.Contains(CellValueUsage.Range);
            bool pickerAllowed = allowedUsages.Contains(CellValueUsage.Picker);
            if (inputAllowed || pickerAllowed)
            {
                foreach (Range r in colRange)
                {
                    if (r.Value is string s)
                    {
                        string[] ss = s.Split('.');
                        string first3 = ss[0].Trim();
                        if (ss.Length == 3 && Guid.TryParse(ss[2], out Guid guid))
                        {
                            pickerCount++;
                        } 
                        else if (!isInput)
                        {
                            ss = s.Split(':');
                            string first2 = ss[0].Trim();
                            if (ss.Length == 2 && int.TryParse(first2, out int input))
                            {
                                inputCount++;
                            }
                        }
                    }
                }
                if (inputAllowed && inputCount > 0 && inputCount == allCount - numCount - emptyCount - naCount)
                {
                    return CellValueUsage.Range;
                }
                if (pickerAllowed && pickerCount > 0 && pickerCount == allCount - numCount - emptyCount - naCount)
                {
                    return CellValueUsage.Picker;
                }
            }
            return CellValueUsage.Text;
        }

        static List<CellValueUsage> singleOutputUsages = new List<CellValueUsage> {
            CellValueUsage.Text,
            CellValueUsage.Number,
            CellValueUsage.Date,
            CellValueUsage.Boolean,
            CellValueUsage.File,
            CellValueUsage.OutputFolder,
            CellValueUsage.Picker,
            CellValueUsage.Range,
            CellValueUsage.Time,
            CellValueUsage.DateTime
        };

        static List<CellValueUsage> tableOutputUsages = new List<CellValueUsage> {
            CellValueUsage.Text,
            CellValueUsage.Number,
            CellValueUsage.Date,
            CellValueUsage.Boolean,
            CellValueUsage.File,
            CellValueUsage.Picker,
            CellValueUsage.Range,
            CellValueUsage.Time,
            CellValueUsage.DateTime
        };

        static List<CellValueUsage> singleInputUsages = new List<CellValueUsage> {
            CellValueUsage.Text,
            CellValueUsage.Number,
            CellValueUsage.Date,
            CellValueUsage.Boolean,
            CellValueUsage.File,
            CellValueUsage.Condition,
            CellValueUsage.Folder,
            CellValueUsage.Picker,
            CellValueUsage.Range,
            CellValueUsage.Time,
            CellValueUsage.DateTime
        };

        static List<CellValueUsage> tableInputUsages = new List<CellValueUsage> {
            CellValueUsage.Text,
            CellValueUsage.Number,
            CellValueUsage.Date,
            CellValueUsage.Boolean,
            CellValueUsage.File,
            CellValueUsage.Condition,
            CellValueUsage.Picker,
            CellValueUsage.Range,
            CellValueUsage.Time,
            CellValueUsage.DateTime
        };

        static List<ActivityInputSpecification> oldStyleInputSpecifications = new List<ActivityInputSpecification>
        {
            ActivityInputSpecification.Deprecated,
            ActivityInputSpecification.NoRestriction,
            ActivityInputSpecification.ValueWithContext,
            ActivityInputSpecification.ValueLarger,
            ActivityInputSpecification.SingleFile,
            ActivityInputSpecification.FileFolderSet
        };

        static List<ActivityInputSpecification> inputSpecifications = new List<ActivityInputSpecification>
        {
            ActivityInputSpecification.NoRestriction,
            ActivityInputSpecification.ValueWithContext,
            ActivityInputSpecification.ValueLarger,
            ActivityInputSpecification.SingleFile,
            ActivityInputSpecification.FileFolderSet
        };

        static List<ActivityInputSpecification> oldStyleTableInputSpecifications = new List<ActivityInputSpecification>
        {
            ActivityInputSpecification.Deprecated,
            ActivityInputSpecification.NoRestriction,
            ActivityInputSpecification.ValueLarger,
            ActivityInputSpecification.SingleFile,
            ActivityInputSpecification.FileFolderSet
        };

        static List<ActivityInputSpecification> tableInputSpecifications = new List<ActivityInputSpecification>
        {
            ActivityInputSpecification.NoRestriction,
            ActivityInputSpecification.ValueLarger,
            ActivityInputSpecification.SingleFile,
            ActivityInputSpecification.FileFolderSet
        };

        static List<CellValueUsage> columnUsages = new List<CellValueUsage>
        {
            CellValueUsage.File
        };

        #endregion Usage Inference

        #region ActivityParameter

        private class ActivityParameterProps
        {
            public string Name { get; set; }

            public string Description { get; set; }

            public int Height { get; set; }

            public int Width { get; set; }

            public RangeType RangeType { get; set; }

            public bool RowsVariable { get; set; }

            public bool ColsVariable { get; set; }

            public int HeaderRows { get; set; }

            public int HeaderCols { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public double MaxSize { get; set; }

            public CellValueUsage[] CellUsages { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool[] Blanks { get; set; }

            public string[] DisplayFormats { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public object[] Pickers { get; set; }

            public string[] SqlNames { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public ActivityInputDisplayMode Display { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool AllowDefaultValue { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public ActivityInputSpecification[] Specifications { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool CalculateImmediately { get; set; }

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string RightName { get; set; }

            [OnDeserialized]
            void OnDeserialized(StreamingContext context)
            {
                if (Specifications == null)
                {
                    Specifications = ActivityInputInfo.GetDefaultSpecifications(
                        AllowDefaultValue, RangeType, CellUsages);
                }
                if (Blanks == null)
                {
                    Blanks = ActivityInputInfo.GetDefaultBlanks(CellUsages);
                }
            }
        }

        public class ActivityParameter<T> : PropertyChangedNotifier
            where T : ActivityParameter<T>
        {
            readonly bool initialized;

            public ActivityParameter(DefineActivityContext context, Name name, Name valName, 
                Dictionary<int, Name> pickerNames, int index, ObservableCollection<T> parameterList, 
                bool isInput = false, int fixedHeight = 1, int fixedWidth = 1)
            {
                Context = context;
                EditPickerCommand = new DelegateCommand(OnEditPickerCommandExecuted);
                this.parameterList = parameterList;
                FixedHeight = fixedHeight;
                FixedWidth = fixedWidth;
                IsInput = isInput;
                _Index = index;
                if (name != null)
                {
                    try
                    {
                        Range r = name.RefersToRange;
                        if (r != null)
                        {
                            r = r.Resize[1, 1];
                        }
                        string description = r.Comment.Text();
                        int start = description.IndexOf('\n');
                        ActivityParameterProps q = JsonConvert.
                            DeserializeObject<ActivityParameterProps>(description.Substring(start + 1));
                        if (q.Pickers == null) q.Pickers = new object[q.CellUsages.Length];
                        if (q.Specifications == null) q.Specifications = new ActivityInputSpecification[q.CellUsages.Length];
                        if (q.Blanks == null) q.Blanks = new bool[q.CellUsages.Length];
                        if (q.SqlNames == null) q.SqlNames = new string[q.CellUsages.Length];
                        _Name = q.Name;
                        _Description = q.Description;
                        _AllowDefaultValue = q.AllowDefaultValue;
                        RangeType rangeType = q.RangeType;
                        if (rangeType == RangeType.SplitAlongColumns && q.CellUsages[0] != CellValueUsage.File)
                        {
                            rangeType = RangeType.Table;
                        }
                        RangeTypeDisplay = DefineActivityContext.rangeTypes.Single(rt => rt.Value == rangeType);
                        Range resolvedRange = r.Resize[q.Height, q.Width];
                        _RowsVariable = q.RowsVariable;
                        _ColsVariable = q.ColsVariable;
                        _HeaderColumns = Math.Min(1, q.HeaderCols).ToString(CultureInfo.InvariantCulture);
                        _HeaderRows = Math.Min(1, q.HeaderRows).ToString(CultureInfo.InvariantCulture);
                        Range = RefEditValue.FromRange(resolvedRange, context, true, true);
                        _CalculateImmediately = q.CalculateImmediately;
                        _RightName = q.RightName;
                        if (ShowSingleUsage)
                        {
                            _SingleUsage = q.CellUsages[0];
                            _SingleSqlName = q.SqlNames[0];
                            _SingleFormat = q.DisplayFormats[0];
                            _SinglePicker = DefineActivityContext.ToPickerString(q.Pickers[0], out _SinglePickerType);
                            _SinglePicker = FixupWorkbookPicker(_SinglePicker, _SinglePickerType, pickerNames, 0);
                            _SingleSpecification = q.Specifications[0];
                            _SingleAllowBlank = q.Blanks[0];
                        }
                        else
                        {
                            for (int i = 0; i < MultipleUsages.Count; i++)
                            {
                                UsageItem item = MultipleUsages[i];
                                item.Usage = q.CellUsages.ElementAtOrDefault(i);
                                item.Format = q.DisplayFormats.ElementAtOrDefault(i);
                                item.Picker = DefineActivityContext.ToPickerString(q.Pickers.ElementAtOrDefault(i), out item._PickerType);
                                item.Picker = FixupWorkbookPicker(item.Picker, item._PickerType, pickerNames, i);
                                item.SqlName = q.SqlNames.ElementAtOrDefault(i);
                                item.Specification = q.Specifications.ElementAtOrDefault(i);
                                item.AllowBlank = q.Blanks.ElementAtOrDefault(i);
                            }
                        }
                        if (isInput)
                        {
                            _MaxSize = DefineActivityContext.ToDataSizeString(q.MaxSize);
                        }
                        CheckBoxList = q.Display == ActivityInputDisplayMode.CheckBoxList;
                    }
                    catch
                    {
                        name = null;
                    }
                }
                if (name == null)
                {
                    _Range = RefEditValue.Empty(context);
                }
                try
                {
                    Range r = valName?.RefersToRange;
                    if (r != null)
                    {
                        _Validation = RefEditValue.FromRange(r, context, true, true);
                    }
                    else
                    {
                        _Validation = RefEditValue.Empty(context);
                    }
                }
                catch
                {
                    _Validation = RefEditValue.Empty(context);
                }
                MoveUpCommand = new DelegateCommand(OnMoveUpCommandExecuted);
                MoveDownCommand = new DelegateCommand(OnMoveDownCommandExecuted);
                DeleteCommand = new DelegateCommand(OnDeleteCommandExecuted);
                initialized = true;
            }

            private static string FixupWorkbookPicker(string pickerStr, PickerType pickerType, Dictionary<int, Name> names,
                int index)
            {
                Name name = null;
                if (names?.TryGetValue(index, out name) != true) return pickerStr;
                Range resolvedRange = name?.RefersToRange;
                if (resolvedRange == null) return pickerStr;
                WbCellPickerInfo info = JsonConvert.DeserializeObject<WbCellPickerInfo>(pickerStr);
                info.SheetName = resolvedRange.Worksheet.Name;
                info.Row = resolvedRange.Row - 1;
                info.Col = resolvedRange.Column - 1;
                return JsonConvert.SerializeObject(info);
            }

            internal DefineActivityContext Context { get; private set; }

            #region Input or Output

            public bool IsInput { get; }

            public bool IsEditableInput
            {
                get
                {
                    return IsInput &&
                        SingleSpecification != ActivityInputSpecification.SingleFile && 
                        SingleSpecification != ActivityInputSpecification.FileFolderSet;
                }
            }

            public bool IsRestrictableInput
            {
                get
                {
                    return IsInput && 
                        (SingleSpecification == ActivityInputSpecification.NoRestriction && SingleAllowBlank ||
                        SingleSpecification == ActivityInputSpecification.ValueLarger ||
                        SingleSpecification == ActivityInputSpecification.ValueWithContext);
                }
            }

            string _RightName;
            public string RightName
            {
                get
                {
                    return _RightName;
                }
                set
                {
                    _RightName = value;
                    RaisePropertyChanged("RightName");
                }
            }

            public bool ShowSingleAllowBlank
            {
                get { return IsEditableInput && ShowSingleUsage && SingleUsage != CellValueUsage.Condition; }
            }

            int _Index;

            public int Index
            {
                get
                {
                    return _Index;
                }
                set
                {
                    _Index = value;
                    RaisePropertyChanged("Index");
                }
            }

            string _Name;

            public string Name
            {
                get
                {
                    return _Name;
                }
                set
                {
                    _Name = value;
                    RaisePropertyChanged("Name");
                    ErrorMessage = null;
                }
            }

            public int FixedHeight { get; private set; }

            public int FixedWidth { get; private set; }

            public RefEditMode EditMode { get; private set; } = 
                RefEditMode.RawRange;

            RefEditValue _Range;

            public RefEditValue Range
            {
                get
                {
                    return _Range;
                }
                set
                {
                    RefEditValue difAgainst = _Range;
                    _Range = value;
                    if (initialized)
                    {
                        if (!int.TryParse(HeaderRows, out int r))
                        {
                            r = 0;
                        }
                        if (!HasColHeaders)
                        {
                            r = 0;
                        }
                        if (!int.TryParse(HeaderColumns, out int c))
                        {
                            c = 0;
                        }
                        if (!HasRowHeaders)
                        {
                            c = 0;
                        }
                        if (ShowRowsVariable && _Range.IsRegion(RegionFuncType.RegionDown, r, c))
                        {
                            RowsVariable = true;
                        }
                        if (ShowColsVariable && _Range.IsRegion(RegionFuncType.RegionRight, r, c))
                        {
                            ColsVariable = true;
                        }
                    }
                    SetupMultipleUsages(difAgainst);
                    RaisePropertyChanged("Range");
                    RaisePropertyChanged("ShowSingleUsage");
                    RaisePropertyChanged("ShowSingleAllowBlank");
                    RaisePropertyChanged("ShowSinglePicker");
                    RaisePropertyChanged("ShowSingleConditionPicker");
                    RaisePropertyChanged("ShowMaxSize");
                    ErrorMessage = null;
                    RaisePropertyChanged("HasRange");
                }
            }

            public bool HasRange { get { return _Range != null && _Range.EvaluatedValue is Range; } }

            RefEditValue _Validation;

            public RefEditValue Validation
            {
                get
                {
                    return _Validation;
                }
                set
                {
                    _Validation = value;
                    RaisePropertyChanged("Validation");
                }
            }

            string _Description;

            public string Description
            {
                get
                {
                    return _Description;
                }
                set
                {
                    _Description = value;
                    RaisePropertyChanged("Description");
                }
            }

            bool _AllowDefaultValue;

            public bool AllowDefaultValue
            {
                get
                {
                    return _AllowDefaultValue;
                }
                set
                {
                    _AllowDefaultValue = value;
                    RaisePropertyChanged("AllowDefaultValue");
                }
            }

            DisplayValue<RangeType> _RangeType;

            public DisplayValue<RangeType> RangeTypeDisplay
            {
                get
                {
                    return _RangeType;
                }
                set
                {
                    if (_RangeType == value) return;
                    _RangeType = value;
                    Range = RefEditValue.Empty(Context);
                    switch (_RangeType.Value)
                    {
                        case RangeType.Variable:
                            FixedHeight = 1;
                            FixedWidth = 1;
                            break;
                        case RangeType.SplitAlongColumns:
                            FixedWidth = 1;
                            FixedHeight = 0;
                            _HeaderColumns = "0";
                            break;
                        case RangeType.SplitAlongRows:
                            FixedHeight = 1;
                            FixedWidth = 0;
                            break;
                        default:
                            FixedHeight = 0;
                            FixedWidth = 0;
                            break;
                    }
                    if (_RangeType.Value == RangeType.MultipleFiles)
                    {
                        _HeaderRows = "0";
                        _HeaderColumns = "1";
                    }
                    else if (_RangeType.Value == RangeType.Table)
                    {
                        _HeaderRows = "1";
                        _HeaderColumns = "0";
                    }
                    if (_RangeType.Value == RangeType.Variable)
                    {
                        CellValueUsages = IsInput ? singleInputUsages : singleOutputUsages;
                    }
                    else if (_RangeType.Value == RangeType.SplitAlongColumns)
                    {
                        CellValueUsages = columnUsages;
                    }
                    else
                    {
                        CellValueUsages = IsInput ? tableInputUsages : tableOutputUsages;
                    }
                    SetupMultipleUsages(null);
                    RaisePropertyChanged("FixedHeight");
                    RaisePropertyChanged("FixedWidth");
                    RaisePropertyChanged("RangeTypeDisplay");
                    RaisePropertyChanged("ShowRowsVariable");
                    RaisePropertyChanged("ShowColsVariable");
                    RaisePropertyChanged("HasRowHeaders");
                    RaisePropertyChanged("HasColHeaders");
                    RaisePropertyChanged("ShowSingleUsage");
                    RaisePropertyChanged("ShowSingleAllowBlank");
                    RaisePropertyChanged("ShowSinglePicker");
                    RaisePropertyChanged("ShowSingleConditionPicker");
                    RaisePropertyChanged("ShowSingleSpecification");
                    RaisePropertyChanged("ShowAllowDefaultValue");
                    RaisePropertyChanged("HasRangeType");
                    RaisePropertyChanged("CellValueUsages");
                    RaisePropertyChanged("HeaderRows");
                    RaisePropertyChanged("HeaderColumns");
                    RaisePropertyChanged("ShowMaxSize");
                }
            }

            public bool HasRangeType { get { return _RangeType != null; } }

            public List<DisplayValue<RangeType>> RangeTypes { get { return rangeTypes; } }

            public bool ShowRowsVariable
            {
                get
                {
                    return _RangeType != null &&
                        (_RangeType.Value == RangeType.SplitAlongColumns || _RangeType.Value == RangeType.Table) &&
                        HeaderColumns == "0";
                }
            }

            public bool ShowColsVariable
            {
                get
                {
                    return _RangeType != null &&
                        (_RangeType.Value == RangeType.SplitAlongRows || _RangeType.Value == RangeType.MultipleFiles) &&
                        HeaderRows == "0";
                }
            }

            bool _RowsVariable;

            public bool RowsVariable
            {
                get
                {
                    return _RowsVariable;
                }
                set
                {
                    _RowsVariable = value;
                    RaisePropertyChanged("RowsVariable");
                }
            }

            bool _ColsVariable;

            public bool ColsVariable
            {
                get
                {
                    return _ColsVariable;
                }
                set
                {
                    _ColsVariable = value;
                    RaisePropertyChanged("ColsVariable");
                }
            }

            string _HeaderRows;

            public string HeaderRows
            {
                get
                {
                    return _HeaderRows;
                }
                set
                {
                    _HeaderRows = value;
                    SetupMultipleUsages(null);
                    RaisePropertyChanged("HeaderRows");
                    RaisePropertyChanged("ShowColsVariable");
                }
            }

            string _HeaderColumns;

            public string HeaderColumns
            {
                get
                {
                    return _HeaderColumns;
                }
                set
                {
                    _HeaderColumns = value;
                    SetupMultipleUsages(null);
                    RaisePropertyChanged("HeaderColumns");
                    RaisePropertyChanged("ShowRowsVariable");
                }
            }

            public bool HasRowHeaders { get {
                    return _RangeType != null &&
                        (_RangeType.Value == RangeType.MultipleFiles ||
                        _RangeType.Value == RangeType.Table ||
                        _RangeType.Value == RangeType.MultipleTables);
                } }

            public bool HasColHeaders { get {
                    return _RangeType != null &&
                        (_RangeType.Value == RangeType.MultipleFiles ||
                        _RangeType.Value == RangeType.Table ||
                        _RangeType.Value == RangeType.MultipleTables);
                } }

            CellValueUsage _SingleUsage;

            public CellValueUsage SingleUsage
            {
                get
                {
                    return _SingleUsage;
                }
                set
                {
                    if (_SingleUsage == value) return;
                    _SingleUsage = value;
                    if (_SingleUsage == CellValueUsage.Condition)
                    {
                        SinglePickerType = PickerType.Condition;
                    }
                    else
                    {
                        SinglePickerType = PickerType.None;
                    }
                    RaisePropertyChanged("SingleUsage");
                    RaisePropertyChanged("ShowSinglePicker");
                    RaisePropertyChanged("ShowSingleConditionPicker");
                    RaisePropertyChanged("ShowSingleAllowBlank");
                    RaisePropertyChanged("ShowMaxSize");
                }
            }

            string _SingleSqlName;

            public string SingleSqlName
            {
                get
                {
                    return _SingleSqlName;
                }
                set
                {
                    _SingleSqlName = value;
                    RaisePropertyChanged("SingleSqlName");
                }
            }
            
            string _SinglePicker;

            public string SinglePicker
            {
                get
                {
                    return _SinglePicker;
                }
            }

            PickerType _SinglePickerType;

            public PickerType SinglePickerType
            {
                get
                {
                    return _SinglePickerType;
                }
                set
                {
                    if (_SinglePickerType == value) return;
                    _SinglePicker = null;
                    _SinglePickerType = value;
                    RaisePropertyChanged("SinglePicker");
                    RaisePropertyChanged("SinglePickerType");
                }
            }

            public string SingleConditionPicker
            {
                get { 
                    return (FromPickerString(_SinglePicker) as PickerDefinitionRef)?.DefinitionName ?? "";
                }
                set
                {
                    _SinglePicker = DefineActivityContext.ToPickerString(new PickerDefinitionRef { DefinitionName = value }, out PickerType pickerType);
                    RaisePropertyChanged("SinglePicker");
                    RaisePropertyChanged("SingleConditionPicker");
                }
            }

            ActivityInputSpecification _SingleSpecification;

            public ActivityInputSpecification SingleSpecification
            {
                get
                {
                    return _SingleSpecification;
                }
                set
                {
                    _SingleSpecification = value;
                    if (_SingleSpecification == ActivityInputSpecification.SingleFile ||
                        _SingleSpecification == ActivityInputSpecification.FileFolderSet)
                    {
                        SinglePickerType = PickerType.None;
                    }
                    RaisePropertyChanged("SingleSpecification");
                    RaisePropertyChanged("IsEditableInput");
                    RaisePropertyChanged("ShowSingleAllowBlank");
                    RaisePropertyChanged("ShowSinglePicker");
                    RaisePropertyChanged("ShowSingleConditionPicker");
                    RaisePropertyChanged("IsRestrictableInput");
                }
            }

            bool _SingleAllowBlank;

            public bool SingleAllowBlank
            {
                get
                {
                    return _SingleAllowBlank;
                }
                set
                {
                    _SingleAllowBlank = value;
                    RaisePropertyChanged("SingleAllowBlank");
                    RaisePropertyChanged("IsRestrictableInput");
                }
            }

            public bool HasOldStyleSpecs
            {
                get
                {
                    if (MultipleUsages?.Count > 0)
                    {
                        return MultipleUsages.Any(u => u.Specification == ActivityInputSpecification.Deprecated);
                    }
                    return SingleSpecification == ActivityInputSpecification.Deprecated;
                }
            }

            public List<ActivityInputSpecification> InputSpecifications
            { get { return Context.NeedsOldStyleSpecs ? oldStyleInputSpecifications : inputSpecifications; } }

            public List<CellValueUsage> CellValueUsages { get; private set; } = singleInputUsages;

            bool _CalculateImmediately;

            public bool CalculateImmediately
            {
                get
                {
                    return _CalculateImmediately;
                }
                set
                {
                    _CalculateImmediately = value;
                    RaisePropertyChanged("CalculateImmediately");
                }
            }

            internal static List<PickerType> _PickerTypes = new List<PickerType>
            {
                PickerType.None,
                PickerType.List,
                PickerType.Database,
                PickerType.Workbook
            };

            public List<PickerType> PickerTypes
            {
                get { return _PickerTypes; }
            }

            public DelegateCommand EditPickerCommand { get; }

            void OnEditPickerCommandExecuted(DelegateCommand command)
            {
                EditPicker(Context, SinglePicker, SinglePickerType, (t, p) => { _SinglePicker = p; _SinglePickerType = t; });
            }

            internal static void EditPicker(DefineActivityContext context, 
                string picker, PickerType pickerType, Action<PickerType, string> setPicker)
            {
                if (pickerType == PickerType.List)
                {
                    ListPickerWindow.Show(FromPickerString(picker) as object[], newValues =>
                    {
                        string newPicker = DefineActivityContext.ToPickerString(newValues, out PickerType newPickerType2);
                        setPicker(newPickerType2, newPicker);
                    });
                }
                else if (pickerType == PickerType.Database)
                {
                    LaunchDbPickerWindow(FromPickerString(picker) as DbCellPickerInfo, setPicker);
                }
                else if (pickerType == PickerType.Workbook)
                {
                    RefEditValue pickerRange;
                    if (FromPickerString(picker) is WbCellPickerInfo wbPicker)
                    {
                        string pickerFormulaText = context.WbPickerRange(wbPicker);
                        pickerRange = RefEditValue.FromFormulaText(pickerFormulaText, context, true);
                    }
                    else
                    {
                        pickerRange = RefEditValue.Empty(context);
                    }
                    RefEdit.SelectDataRange(() => pickerRange, 
                        new RefEditWindow.Context("Select the range containing values to be used for the picker",
                        "Select picker range", RefEditMode.RangeRegionFormula, 0, 1, true), null,
                        (RefEditValue selection, bool hasHeaders) => {
                            if (selection == null) return;
                            Range range = selection.EvaluatedValue as Range;
                            string newPicker = DefineActivityContext.ToPickerString(
                            new WbCellPickerInfo
                            {
                                SheetName = range.Worksheet.Name,
                                Row = range.Row - 1,
                                Col = range.Column - 1,
                                Height = selection.FormulaText.StartsWith("RegionDown.SK(") ? 0 : range.Rows.Count
                            }, out PickerType newPickerType);
                            setPicker(newPickerType, newPicker);
                        });
                }
            }

            readonly ObservableCollection<T> parameterList;

            static void LaunchDbPickerWindow(DbCellPickerInfo info,
                Action<PickerType, string> setPicker)
            {
                DbPickerWindow.Show(info, context =>
                {
                    if (context.SelectTable)
                    {
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            LaunchDbPickerTableWindow(context, setPicker);
                        }), DispatcherPriority.Input);
                    }
                    else
                    {
                        string newPicker = DefineActivityContext.ToPickerString(context.Info, out PickerType newPickerType);
                        setPicker(newPickerType, newPicker);
                    }
                });
            }

            private static void LaunchDbPickerTableWindow(DbPickerWindow.Context context,
                Action<PickerType, string> setPicker)
            {
                CalculationHelper.InitializeDbConnectionProvider();
                string connectionType = string.IsNullOrEmpty(context.Info.ConnectionName) ? "Application" : context.Info.ConnectionName;
                string[] splits = null;
                DbTableWindow.Show(CalculationHelper.GetTablesFromDatabase(connectionType, null, out string res, false), table =>
                {
                    if (string.IsNullOrEmpty(table))
                    {
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            LaunchDbPickerWindow(context.Info, setPicker);
                        }), DispatcherPriority.Input);
                        return;
                    }
                    splits = StringUtils.SplitCSV(table.Replace("\".\"", "\",\"")).Select(s => s.Substring(1, s.Length - 2)).ToArray();
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        LaunchDbPickerWindow(new DbCellPickerInfo { ConnectionName = connectionType, Schema = splits[0],
                            Table = splits[1] }, setPicker);
                    }), DispatcherPriority.Input);
                });
            }

            string _SingleFormat;

            public string SingleFormat
            {
                get {
                    return _SingleFormat;
                }
                set
                {
                    _SingleFormat = value;
                    RaisePropertyChanged("SingleFormat");
                }
            }

            public bool IsFilePath { get { return SingleUsage == CellValueUsage.File; } }

            public bool ShowSingleUsage {
                get {
                    return _RangeType == null ||
                            _RangeType.Value != RangeType.Table && _RangeType.Value != RangeType.MultipleFiles;
                }
            }

            public bool ShowSinglePicker {
                get {
                    return IsEditableInput && ShowSingleUsage && SingleUsage == CellValueUsage.Text;
                }
            }

            public bool ShowSingleConditionPicker {
                get {
                    return IsEditableInput && ShowSingleUsage && SingleUsage == CellValueUsage.Condition;
                }
            }

            public bool ShowSingleSpecification {
                get {
                    return IsInput && RangeTypeDisplay?.Value == RangeType.Variable;
                }
            }

            public bool ShowAllowDefaultValue {
                get {
                    return IsInput && RangeTypeDisplay?.Value == RangeType.Table &&
                        (!ShowCheckBoxList || !CheckBoxList);
                }
            }

            private void SetupMultipleUsages(RefEditValue oldRangeRef)
            {
                Range resolvedRange, oldResolvedRange;
                bool runObsolete = true;
                try
                {
                    resolvedRange = Range.EvaluatedValue as Range;
                    if (resolvedRange == null) return;
                    oldResolvedRange = (oldRangeRef?.EvaluatedValue as Range);
                    if (oldResolvedRange != null && 
                        CalculationHelper.FullAddress(resolvedRange.Resize[1, 1], true, true, false) ==
                        CalculationHelper.FullAddress(oldResolvedRange.Resize[1, 1], true, true, false))
                    {
                        runObsolete = false;
                    }
                }
                catch { return; }
                Microsoft.Office.Interop.Excel.WorksheetFunction fn = resolvedRange.Application.WorksheetFunction;
                if (resolvedRange.Count == 1)
                {
                    if (resolvedRange.Value is System.DateTime)
                    {
                        SingleUsage = CellValueUsage.Date;
                        return;
                    }
                    string numberFormat = resolvedRange.NumberFormat as string;
                    if (!string.IsNullOrEmpty(numberFormat))
                    {
                        if (numberFormat.Contains("h:mm") || numberFormat.Contains("mm:ss"))
                        {
                            SingleUsage = CellValueUsage.Time;
                            return;
                        }
                    }
                    if (fn.Count(resolvedRange) == 1)
                    {
                        SingleUsage = CellValueUsage.Number;
                        return;
                    }
                    if (((int)fn.CountIf(resolvedRange, true)) +
                        ((int)fn.CountIf(resolvedRange, false)) == 1)
                    {
                        SingleUsage = CellValueUsage.Boolean;
                        return;
                    }
                    if (((IsInput) && Directory.Exists(resolvedRange.Value as string)))
                    {
                        SingleUsage = CellValueUsage.Folder;
                        return;
                    }
                    if (PathHelper.IsFileSystemPath(resolvedRange.Value as string))
                    {
                        SingleUsage = CellValueUsage.File;
                        return;
                    }
                    string s = resolvedRange.Value as string;
                    if (s != null)
                    {
                        string[] ss = s.Split('.');
                        string first3 = ss[0].Trim();
                        if (ss.Length == 3 && Guid.TryParse(ss[2], out Guid guid))
                        {
                            SingleUsage = CellValueUsage.Picker;
                        }
                        else if (!IsInput && (ss = s.Split(':')).Length == 2 && int.TryParse(ss[0].Trim(), out int input))
                        {
                            SingleUsage = CellValueUsage.Range;
                        }
                        else
                        {
                            SingleUsage = CellValueUsage.Text;
                        }
                    }
                    else
                    {
                        SingleUsage = CellValueUsage.Text;
                    }
                    return;
                }
                bool showSingleUsage = ShowSingleUsage;
                int headerRows = 0;
                int headerCols = 0;
                if (HasRowHeaders)
                {
                    if (!int.TryParse(HeaderColumns, out headerCols))
                    {
                        return;
                    }
                }
                if (HasColHeaders)
                {
                    if (!int.TryParse(HeaderRows, out headerRows))
                    {
                        return;
                    }
                }
                int cols = 1;
                if (RangeTypeDisplay.Value == RangeType.MultipleFiles)
                {
                    cols = resolvedRange.Rows.Count - headerRows;
                }
                else if (RangeTypeDisplay.Value == RangeType.Table)
                {
                    cols = resolvedRange.Columns.Count - headerCols;
                }
                if (cols == 0)
                {
                    return;
                }
                if (!showSingleUsage)
                {
                    while (MultipleUsages.Count > cols)
                    {
                        MultipleUsages.RemoveAt(MultipleUsages.Count - 1);
                    }
                    while (MultipleUsages.Count < cols)
                    {
                        MultipleUsages.Add(new UsageItem((object)this as ActivityInput, IsInput));
                    }
                }
                for (int i = 0; i < cols; i++)
                {
                    Range newRange = null;
                    if (RangeTypeDisplay.Value == RangeType.MultipleFiles)
                    {
                        MultipleUsages[i].Header = headerCols < 1 ? "" : (resolvedRange.Cells[i + 1 + headerRows, 1] as Range).Text;
                        newRange = resolvedRange.Columns.Count > 1 ?
                            resolvedRange.Resize[1, resolvedRange.Columns.Count - headerCols].Offset[i + headerRows, headerCols] :
                            null;
                    }
                    else if (RangeTypeDisplay.Value == RangeType.Table)
                    {
                        MultipleUsages[i].Header = headerRows < 1 ? "" : (resolvedRange.Cells[1, i + 1 + headerCols] as Range).Text;
                        newRange = resolvedRange.Rows.Count > 1
                            ? resolvedRange.Resize[resolvedRange.Rows.Count - headerRows, 1].Offset[headerRows, i + headerCols]
                            : null;
                    }
                    else
                    {
                        newRange = resolvedRange.Resize[1, 1].Offset[headerRows, headerCols];
                    }
                    if (newRange != null && runObsolete)
                    {
                        if (showSingleUsage)
                        {
                            SingleUsage = InferUsageFromRange(newRange, fn, IsInput, CellValueUsages);
                        }
                        else
                        {
                            MultipleUsages[i].Usage = InferUsageFromRange(newRange, fn, IsInput, MultipleUsages[i].CellValueUsages);
                        }
                    }
                }
                RefreshDisplayModes();
            }

            public ObservableCollection<UsageItem> MultipleUsages { get; } = new ObservableCollection<UsageItem>();

            internal void RefreshDisplayModes()
            {
                RaisePropertyChanged("ShowCheckBoxList");
                RaisePropertyChanged("ShowAllowDefaultValue");
            }

            public bool ShowCheckBoxList {
                get {
                    return
                        !ShowSingleUsage &&
                        MultipleUsages[0].PickerType != PickerType.None &&
                        MultipleUsages.Count == 1;
                }
            }

            bool _CheckBoxList;

            public bool CheckBoxList {
                get {
                    return _CheckBoxList;
                }
                set {
                    _CheckBoxList = value;
                    RaisePropertyChanged("CheckBoxList");
                    RaisePropertyChanged("ShowAllowDefaultValue");
                }
            }

            private ActivityParameterProps GetInfo()
            {
                Range resolvedRange = _Range.EvaluatedValue as Range;
                CellValueUsage[] usage;
                string[] sqlNames, formats;
                object[] pickers = null;
                bool[] blanks = null;
                ActivityInputSpecification[] specifications = null;
                ActivityInputDisplayMode display = ActivityInputDisplayMode.DropDown;
                ActivityInput input = (object)this as ActivityInput;
                if (ShowSingleUsage)
                {
                    usage = new[] { SingleUsage };
                    sqlNames = new[] { SingleSqlName };
                    formats = new[] { SingleFormat };
                    if (input != null)
                    {
                        pickers = new[] { FromPickerString(SinglePicker) };
                        specifications = new[] { SingleSpecification };
                        blanks = new[] { SingleAllowBlank };
                    }
                }
                else
                {
                    usage = MultipleUsages.Select(m => m.Usage).ToArray();
                    sqlNames = MultipleUsages.Select(m => m.SqlName).ToArray();
                    formats = MultipleUsages.Select(m => m.Format).ToArray();
                    if (input != null)
                    {
                        pickers = MultipleUsages.Select(m => FromPickerString(m.Picker)).ToArray();
                        specifications = MultipleUsages.Select(m => m.Specification).ToArray();
                        blanks = MultipleUsages.Select(m => m.AllowBlank).ToArray();
                        if (input.ShowCheckBoxList && input.CheckBoxList)
                        {
                            display = ActivityInputDisplayMode.CheckBoxList;
                        }
                    }
                }
                double maxSize = 0;
                if (ShowMaxSize)
                {
                    DefineActivityContext.TryParseDataSizeString(MaxSize, out maxSize);
                }
                return new ActivityParameterProps
                {
                    Name = Name,
                    Description = Description,
                    RangeType = RangeTypeDisplay.Value,
                    Height = resolvedRange.Rows.Count,
                    Width = resolvedRange.Columns.Count,
                    RowsVariable = ShowRowsVariable && RowsVariable,
                    ColsVariable = ShowColsVariable && ColsVariable,
                    HeaderRows = HasColHeaders ? int.Parse(HeaderRows) : 0,
                    HeaderCols = HasRowHeaders ? int.Parse(HeaderColumns) : 0,
                    CellUsages = usage,
                    DisplayFormats = formats,
                    Pickers = pickers,
                    SqlNames = sqlNames,
                    Display = display,
                    AllowDefaultValue = ShowAllowDefaultValue && AllowDefaultValue,
                    Specifications = specifications,
                    Blanks = blanks,
                    CalculateImmediately = CalculateImmediately,
                    MaxSize = maxSize,
                    RightName = IsRestrictableInput && 
                        RangeTypeDisplay.Value == RangeType.Variable ? RightName : null,
                };
            }

            public void CreateNames(Microsoft.Office.Interop.Excel.Workbook book, string prefix)
            {
                Range r = (Range.EvaluatedValue as Range).Resize[1, 1];
                book.Names.Add(prefix + Index.ToString(CultureInfo.InvariantCulture),
                    "=INDEX(" + CalculationHelper.FullAddress(r, true, true, false) + ",,)", false);
                ActivityParameterProps p = GetInfo();
                string comment = prefix + ": Do not edit directly\n" + Newtonsoft.Json.JsonConvert.SerializeObject(p);
                if (r.Comment != null)
                {
                    r.Comment.Text(comment);
                }
                else
                {
                    r.AddComment(comment);
                }
                Range vr = Validation.EvaluatedValue as Range;
                if (vr != null)
                {
                    r = vr.Resize[1, 1];
                    book.Names.Add(ValidationPrefix + Index.ToString(CultureInfo.InvariantCulture),
                        "=INDEX(" + CalculationHelper.FullAddress(r, true, true, false) + ",,)", false);
                }
                if (p.Pickers != null)
                {
                    for (int i = 0; i < p.Pickers.Length; i++)
                    {
                        WbCellPickerInfo wb = p.Pickers[i] as WbCellPickerInfo;
                        if (wb != null)
                        {
                            Worksheet sheet = book.Worksheets[wb.SheetName];
                            r = sheet.Cells[wb.Row + 1, wb.Col + 1] as Range;
                            book.Names.Add(PickerPrefix + Index.ToString(CultureInfo.InvariantCulture) + "_" + i.ToString(CultureInfo.InvariantCulture),
                                "=INDEX(" + CalculationHelper.FullAddress(r, true, true, false) + ",,)", false);
                        }
                    }
                }
            }

            protected void FillInfo(ActivityParameterInfo info)
            {
                ActivityParameterProps p = GetInfo();
                Range resolvedRange = _Range.EvaluatedValue as Range;
                info.Name = p.Name;
                info.RangeType = p.RangeType;
                info.Description = p.Description;
                info.Height = p.Height;
                info.Width = p.Width;

                info.RowsVariable = p.RowsVariable;

                info.ColsVariable = p.ColsVariable;

                info.HeaderRows = p.HeaderRows;

                info.HeaderCols = p.HeaderCols;

                info.CellUsages = p.CellUsages;
                info.DisplayFormats = p.DisplayFormats;

                if (HasColHeaders)
                {
                    info.ColumnHeaderValues = new object[info.HeaderRows, info.Width];
                    for (int i = 0; i < info.HeaderRows; i++)
                        for (int j = 0; j < info.Width; j++)
                            info.ColumnHeaderValues[i, j] = (resolvedRange.Cells[i + 1, j + 1] as Range).Text;
                }

                if (HasRowHeaders)
                {
                    info.RowHeaderValues = new object[info.Height, info.HeaderCols];
                    for (int i = 0; i < info.Height; i++)
                        for (int j = 0; j < info.HeaderCols; j++)
                            info.RowHeaderValues[i, j] = (resolvedRange.Cells[i + 1, j + 1] as Range).Text;
                }

                if (info is ActivityInputInfo inp)
                {
                    inp.Specifications = p.Specifications;
                    inp.Blanks = p.Blanks;
                    inp.Pickers = p.Pickers;
                    inp.Display = p.Display;
                    inp.AllowDefaultValue = p.AllowDefaultValue;
                    inp.MaxSize = p.MaxSize;
                    inp.RightName = p.RightName;

                    Range vr = Validation.EvaluatedValue as Range;
                    if (vr != null)
                    {
                        inp.ValSheetName = vr.Worksheet.Name;
                        inp.ValRow = vr.Row - 1;
                        inp.ValCol = vr.Column - 1;
                    }
                }
                else
                {
                    (info as ActivityOutputInfo).CalculateImmediately = p.CalculateImmediately;
                }

                info.SqlNames = p.SqlNames;

                info.SheetName = resolvedRange.Worksheet.Name;
                info.Row = resolvedRange.Row - 1;
                info.Col = resolvedRange.Column - 1;
            }

            internal bool Validate(string bookPath, bool isStrict)
            {
                _ErrorMessage = null;
                if (_RangeType == null)
                {
                    ErrorMessage = "Please select the type of range";
                    return false;
                }
                Range resolvedRange = _Range.EvaluatedValue as Range;
                if (string.IsNullOrEmpty(Name))
                {
                    ErrorMessage = "Please provide a name";
                    return false;
                }
                if (resolvedRange == null)
                {
                    ErrorMessage = "Please select a range";
                    return false;
                }
                if (!int.TryParse(HeaderRows, out int headerRows) && HasColHeaders)
                {
                    ErrorMessage = "Header Rows must be an integer";
                    return false;
                }
                if (headerRows > 1)
                {
                    ErrorMessage = "More than one header row is currently not supported";
                    return false;
                }
                if (!int.TryParse(HeaderColumns, out int headerCols) && HasRowHeaders)
                {
                    ErrorMessage = "Header Columns must be an integer";
                    return false;
                }
                if (headerCols > 1)
                {
                    ErrorMessage = "More than one header column is currently not supported";
                    return false;
                }
                if (!HasColHeaders)
                {
                    headerRows = 0;
                }
                if (!HasRowHeaders)
                {
                    headerCols = 0;
                }
                if (!TryParseDataSizeString(MaxSize, out double maxSize))
                {
                    ErrorMessage = "Max size must be specified as a number or in KB or MB";
                    return false;
                }
                switch (_RangeType.Value)
                {
                    case RangeType.Variable:
                        if (resolvedRange.Count > 1)
                        {
                            ErrorMessage = "Range must be a single cell";
                            return false;
                        }
                        if (isStrict && SingleUsage == CellValueUsage.Folder)
                        {
                            if (!Directory.Exists(resolvedRange.Value as string))
                            {
                                ErrorMessage = "Provide valid folder path";
                                return false;
                            }
                            string ss = (resolvedRange.Value as string);
                            if (ss.LastOrDefault() == '\\' || ss.LastOrDefault() == '/')
                            {
                                ErrorMessage = "Remove '\\' or '/' at the end of folder path";
                                return false;
                            }
                        }
                        break;
                    case RangeType.Table:
                    case RangeType.SplitAlongColumns:
                        if (RowsVariable && !Range.IsRegion(RegionFuncType.RegionDown,
                                headerRows, headerCols))
                        {
                            ErrorMessage = "Range must be a full region of non-blank rows";
                            return false;
                        }
                        break;
                    case RangeType.MultipleFiles:
                    case RangeType.SplitAlongRows:
                        if (ColsVariable && !Range.IsRegion(RegionFuncType.RegionRight,
                            headerRows, headerCols))
                        {
                            ErrorMessage = "Range must be a full region of non-blank columns";
                            return false;
                        }
                        break;
                    case RangeType.Combination:
                        if (!Range.IsRegion(RegionFuncType.RegionAcross,
                            headerRows, headerCols))
                        {
                            ErrorMessage = "Range must be a full region of non-blank cells";
                            return false;
                        }
                        break;
                }
                if (isStrict && IsInput && ShowSingleUsage && SingleUsage == CellValueUsage.File)
                {
                    Range singleRange = resolvedRange.Cells[1, 1] as Range;
                    if (CalculationHelper.Has_Formula(singleRange) && !CalculationHelper.Has_Array(singleRange))
                    {
                        if (singleRange.Formula is string f)
                        {
                            singleRange.Formula = f;
                        }
                    }
                    if (!(singleRange.Value is string filePath))
                    {
                        ErrorMessage = "Range must contain a file path";
                        return false;
                    }
                    if (!File.Exists(filePath))
                    {
                        string extension = Path.GetExtension(filePath);
                        if (extension == ".xls" && File.Exists(Path.ChangeExtension(filePath, ".xlsx")))
                        {
                            ErrorMessage = "Change extension to .xlsx to match the actual file";
                        }
                        else if (extension == ".xlsx" && File.Exists(Path.ChangeExtension(filePath, ".xls")))
                        {
                            ErrorMessage = "Change extension to .xls to match the actual file";
                        }
                        else
                        {
                            ErrorMessage = "The file does not exist";
                        }
                        return false;
                    }
                    bool isInFolder = false;
                    if (!string.IsNullOrEmpty(bookPath))
                    {
                        DirectoryInfo bookDir = new DirectoryInfo(bookPath);
                        for (DirectoryInfo d = new DirectoryInfo(filePath); d.Parent != null; d = d.Parent)
                        {
                            if (d.Parent.FullName == bookDir.FullName)
                            {
                                isInFolder = true;
                                break;
                            }
                        }
                    }
                    if (!isInFolder)
                    {
                        ErrorMessage = $"The file {filePath} should not be outside the folder containing the workbook. "
                            + "It can be in the same folder or a nested folder.";
                        return false;
                    }
                }
                if (IsInput && ShowSinglePicker && SinglePickerType != PickerType.None && string.IsNullOrEmpty(SinglePicker))
                {
                    ErrorMessage = "Picker must be selected";
                    return false;
                }
                if (IsInput && ShowSingleConditionPicker && string.IsNullOrEmpty(SinglePicker))
                {
                    ErrorMessage = "Picker must be selected";
                    return false;
                }
                if (IsInput && !ShowSingleUsage)
                {
                    foreach (UsageItem item in MultipleUsages)
                    {
                        if (item.ShowPicker && item.PickerType != PickerType.None && string.IsNullOrEmpty(item.Picker))
                        {
                            ErrorMessage = "Picker must be selected";
                            return false;
                        }
                        if (item.ShowConditionPicker && string.IsNullOrEmpty(item.Picker))
                        {
                            ErrorMessage = "Picker must be selected";
                            return false;
                        }
                    }
                }
                RaisePropertyChanged("ErrorMessage");
                return true;
            }

            #region Delete Command

            public DelegateCommand DeleteCommand { get; }

            private void OnDeleteCommandExecuted(DelegateCommand command)
            {
                parameterList.Remove(this as T);
                ResetIndices();
            }

            #endregion Delete Command

            #region Move Up Command

            public DelegateCommand MoveUpCommand { get; }

            private void OnMoveUpCommandExecuted(DelegateCommand command)
            {
                if (Index == 1)
                {
                    return;
                }
                parameterList.Move(Index - 1, Index - 2);
                ResetIndices();
            }

            #endregion Move Up Command

            #region Move Down Command

            public DelegateCommand MoveDownCommand { get; }

            private void OnMoveDownCommandExecuted(DelegateCommand command)
            {
                if (Index == parameterList.Count)
                {
                    return;
                }
                parameterList.Move(Index - 1, Index);
                ResetIndices();
            }

            #endregion Move Down Command

            #region Implementation

            void ResetIndices()
            {
                for (int i = 0; i < parameterList.Count; i++)
                {
                    parameterList[i].Index = i + 1;
                }
            }

            #endregion Implementation

            #region Errors

            string _ErrorMessage;

            public string ErrorMessage
            {
                get
                {
                    return _ErrorMessage;
                }
                set
                {
                    _ErrorMessage = value;
                    RaisePropertyChanged("ErrorMessage");
                }
            }

            #endregion Errors

            #region Max Size

            public bool ShowMaxSize
            {
                get
                {
                    return IsInput &&
                        ((ShowSingleUsage && 
                            (SingleUsage == CellValueUsage.Text ||
                            SingleUsage == CellValueUsage.DateTime || SingleUsage == CellValueUsage.File ||
                            SingleUsage == CellValueUsage.Condition)) ||
                         RangeTypeDisplay?.Value == RangeType.SplitAlongColumns);
                }
            }

            string _MaxSize;

            public string MaxSize
            {
                get
                {
                    return _MaxSize;
                }
                set
                {
                    _MaxSize = value;
                    RaisePropertyChanged("MaxSize");
                }
            }

            #endregion Max Size

            #endregion Input or Output
        }

        public class ActivityInput : ActivityParameter<ActivityInput>
        {
            #region Constructor

            public ActivityInput(DefineActivityContext context, Name name, Name valName, Dictionary<int, Name> pickerNames, int index)
                : base(context, name, valName, pickerNames, index, context.Inputs, true) { }

            public string ParameterType { get { return "Input"; } }

            public string RowsVariableText { get { return "User can add or remove rows"; } }

            public string ColsVariableText { get { return "User can add or remove columns"; } }

            #endregion Constructor

            #region Save/Load

            public ActivityInputInfo GetFullInfo()
            {
                ActivityInputInfo res = new ActivityInputInfo();
                FillInfo(res);
                Range resolvedRange = Range.EvaluatedValue as Range;
                Range firstCell = resolvedRange.Resize[1, 1];
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                bool isFirstBuilderItem = true;
                for (int i = 0; i < res.CellUsages.Length; i++)
                {
                    if (res.CellUsages[i] == CellValueUsage.File)
                    {
                        List<string> filePaths = new List<string>();
                        for (int j = 0; j < resolvedRange.Rows.Count; j++)
                        {
                            if (j >= res.HeaderRows)
                            {
                                if ((firstCell.Offset[j, i + res.HeaderCols].Value as string) is string s && File.Exists(s))
                                {
                                    filePaths.Add(s);
                                }
                            }
                        }
                        if (isFirstBuilderItem)
                        {
                            isFirstBuilderItem = false;
                        }
                        else
                        {
                            builder.Append('\n');
                        }
                        if (filePaths.Count > 0)    
                        {
                            builder.Append(PathHelper.RelativePath(filePaths[0], Context.book.Path));
                        }
                        if (filePaths.Count > 1)
                        {
                            HashSet<string> extensions = new HashSet<string>(
                                filePaths.Select(p => Path.GetExtension(p)), StringComparer.InvariantCultureIgnoreCase
                            );
                            extensions.Remove(Path.GetExtension(filePaths[0]));
                            builder.Append(string.Join("", extensions.Select(e => "|" + e)));
                        }
                    }
                }
                if (builder.Length > 0)
                {
                    res.SampleFilePath = builder.ToString();
                }
                return res;
            }

            #endregion Save/Load
        }

        public class ActivityOutput : ActivityParameter<ActivityOutput>
        {
            #region Constructor

            public ActivityOutput(DefineActivityContext context, Name name, int index)
                : base(context, name, null, null, index, context.Outputs) { }

            public string ParameterType { get { return "Output"; } }

            public string RowsVariableText { get { return "Number of rows can vary"; } }

            public string ColsVariableText { get { return "Number of columns can vary"; } }

            #endregion Constructor

            #region Save/Load

            public ActivityOutputInfo GetFullInfo()
            {
                var res = new ActivityOutputInfo();
                FillInfo(res);
                return res;
            }

            #endregion Save/Load
        }

        #endregion ActivityParameter

        #region UsageItem

        public class UsageItem : PropertyChangedNotifier
        {
            ActivityInput parent;

            public UsageItem(ActivityInput parent, bool isInput)
            {
                this.parent = parent;
                IsInput = isInput;
                EditPickerCommand = new DelegateCommand(OnEditPickerCommandExecuted);
            }

            public bool IsInput { get; }

            string _Header;

            public string Header
            {
                get
                {
                    return _Header;
                }
                set
                {
                    _Header = value;
                    RaisePropertyChanged("Header");
                }
            }

            CellValueUsage _Usage;

            public CellValueUsage Usage
            {
                get
                {
                    return _Usage;
                }
                set
                {
                    if (_Usage == value) return;
                    _Usage = value;
                    if (_Usage == CellValueUsage.Condition)
                    {
                        PickerType = PickerType.Condition;
                    }
                    else
                    {
                        PickerType = PickerType.None;
                    }
                    RaisePropertyChanged("Usage");
                    RaisePropertyChanged("ShowFormat");
                    RaisePropertyChanged("ShowPicker");
                    RaisePropertyChanged("ShowConditionPicker");
                    RaisePropertyChanged("ShowAllowBlank");
                    parent?.RefreshDisplayModes();
                }
            }

            string _SqlName;

            public string SqlName
            {
                get
                {
                    return _SqlName;
                }
                set
                {
                    _SqlName = value;
                    RaisePropertyChanged("SqlName");
                }
            }

            string _Format;

            public string Format
            {
                get
                {
                    return _Format;
                }
                set
                {
                    _Format = value;
                    RaisePropertyChanged("Format");
                }
            }

            string _Picker;

            public string Picker
            {
                get
                {
                    return _Picker;
                }
                set
                {
                    _Picker = value;
                    RaisePropertyChanged("Picker");
                }
            }

            public bool IsEditableInput
            {
                get
                {
                    return IsInput &&
                        Specification != ActivityInputSpecification.SingleFile &&
                        Specification != ActivityInputSpecification.FileFolderSet;
                }
            }

            public bool ShowFormat { get { return Usage == CellValueUsage.Date || Usage == CellValueUsage.Number; } }

            public bool ShowPicker { get { return IsEditableInput && Usage == CellValueUsage.Text; } }

            public bool ShowConditionPicker { get { return IsEditableInput && Usage == CellValueUsage.Condition; } }

            public bool ShowAllowBlank { get { return IsEditableInput && Usage != CellValueUsage.Condition; } }

            public List<PickerType> PickerTypes
            {
                get { return ActivityParameter<ActivityInput>._PickerTypes; }
            }

            internal PickerType _PickerType;

            public PickerType PickerType
            {
                get
                {
                    return _PickerType;
                }
                set
                {
                    if (_PickerType == value) return;
                    _Picker = null;
                    _PickerType = value;
                    RaisePropertyChanged("Picker");
                    RaisePropertyChanged("PickerType");
                    parent?.RefreshDisplayModes();
                }
            }

            public string ConditionPicker
            {
                get
                {
                    return (DefineActivityContext.FromPickerString(_Picker) as PickerDefinitionRef)?.DefinitionName ?? "";
                }
                set
                {
                    _Picker = DefineActivityContext.ToPickerString(new PickerDefinitionRef { DefinitionName = value }, out PickerType pickerType);
                    RaisePropertyChanged("Picker");
                    RaisePropertyChanged("ConditionPicker");
                }
            }

            ActivityInputSpecification _Specification;

            public ActivityInputSpecification Specification
            {
                get
                {
                    return _Specification;
                }
                set
                {
                    _Specification = value;
                    RaisePropertyChanged("Specification");
                    RaisePropertyChanged("ShowPicker");
                    RaisePropertyChanged("ShowConditionPicker");
                    RaisePropertyChanged("ShowAllowBlank");
                }
            }

            bool _AllowBlank;

            public bool AllowBlank
            {
                get
                {
                    return _AllowBlank;
                }
                set
                {
                    _AllowBlank = value;
                    RaisePropertyChanged("AllowBlank");
                }
            }

            public List<CellValueUsage> CellValueUsages {
                get {
                    return IsInput ? tableInputUsages : tableOutputUsages;
                }
            }

            public List<ActivityInputSpecification> TableInputSpecifications {
                get {
                    return parent.Context.NeedsOldStyleSpecs ? oldStyleTableInputSpecifications : tableInputSpecifications;
                }
            }

            public DelegateCommand EditPickerCommand { get; }

            void OnEditPickerCommandExecuted(DelegateCommand command)
            {
                ActivityParameter<ActivityInput>.EditPicker(parent.Context, Picker, PickerType, (t, p) => { _Picker = p; _PickerType = t; });
            }
        }

        #endregion UsageItem

        #region WorkbookName

        private string WbPickerRange(WbCellPickerInfo info) {
            Microsoft.Office.Interop.Excel.Workbook w = ReferenceCell.Worksheet.Parent;
            Worksheet ws = w.Worksheets[info.SheetName];
            Range r = ws.Cells[info.Row + 1, info.Col + 1];
            string pickerRange;
            if (info.Height != 0)
            {
                r = r.Resize[info.Height, 1];
                pickerRange = CalculationHelper.FullAddress(r, true, true, false);
            }
            else
            {
                pickerRange = $"RegionDown.SK({CalculationHelper.FullAddress(r, true, true, false)})";
            }
            return pickerRange;
        }

        #endregion WorkbookName

        static object FromPickerString(string picker)
        {
            if (string.IsNullOrEmpty(picker)) return null;
            try
            {
                if (picker.StartsWith("["))
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(picker);
                }
            }
            catch { }
            try
            {
                if (picker.StartsWith("{"))
                {
                    var sheetPicker = Newtonsoft.Json.JsonConvert.DeserializeObject<WbCellPickerInfo>(picker);
                    if (!string.IsNullOrEmpty(sheetPicker.SheetName)) return sheetPicker;
                    var dbPicker = Newtonsoft.Json.JsonConvert.DeserializeObject<DbCellPickerInfo>(picker);
                    if (!string.IsNullOrEmpty(dbPicker.Table)) {
                        if (string.IsNullOrEmpty(dbPicker.ConnectionName)) {
                            dbPicker.ConnectionName = "Application";
                        }
                        return dbPicker;
                    }
                    var definitionRef = Newtonsoft.Json.JsonConvert.DeserializeObject<PickerDefinitionRef>(picker);
                    if (!string.IsNullOrEmpty(definitionRef.DefinitionName)) return definitionRef;
                }
            }
            catch { }
            return picker;
        }

        static string ToPickerString(object picker, out PickerType pickerType)
        {
            pickerType = PickerType.None;
            if (picker == null || picker as string != null)
            {
                if (string.IsNullOrEmpty(picker as string))
                {
                    pickerType = PickerType.None;
                }
                else
                {
                    pickerType = PickerType.Workbook;
                }
                return picker as string;
            }
            if (picker is JArray || picker is object[])
            {
                pickerType = PickerType.List;
            }
            else if (picker is JObject sheetPicker && sheetPicker.ContainsKey("SheetName") || picker is WbCellPickerInfo)
            {
                pickerType = PickerType.Workbook;
            }
            else if (picker is JObject conditionPicker && conditionPicker.ContainsKey("DefinitionName") || picker is PickerDefinitionRef)
            {
                pickerType = PickerType.Condition;
            }
            else if (picker is JObject || picker is DbCellPickerInfo)
            {
                pickerType = PickerType.Database;
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(picker);
        }

        static List<DisplayValue<RangeType>> rangeTypes = new List<DisplayValue<RangeType>>()
        {
            new DisplayValue<RangeType>(RangeType.Variable, "Single Cell"),
            new DisplayValue<RangeType>(RangeType.Table, "Table"),
            new DisplayValue<RangeType>(RangeType.SplitAlongColumns, "Multiple Files")
        };

        static string ToDataSizeString(double size)
        {
            if (size == 0) return "";
            if (size < 1024) return size.ToString();
            if (size < 1024 * 1024) return (size / 1024).ToString() + " KB";
            if (size < 1024 * 1024 * 1024) return (size / (1024*1024)).ToString() + " MB";
            return (size / (1024 * 1024 * 1024)).ToString() + " GB";
        }

        static bool TryParseDataSizeString(string size, out double value)
        {
            value = 0;
            int mult = 1;
            size = (size ?? "").Trim();
            if (size.EndsWith("KB")) mult = 1024;
            else if (size.EndsWith("MB")) mult = 1024 * 1024;
            else if (size.EndsWith("GB")) mult = 1024 * 1024 * 1024;
            if (mult != 1) size = size.Substring(0, size.Length - 2).Trim();
            if (size == "") return true;
            if (double.TryParse(size, out double d))
            {
                value = d * mult;
                return true;
            }
            return false;
        }

        public enum PickerType
        {
            None,
            List,
            Database,
            Workbook,
            Condition
        }
    }
}
