/*
 * Builds and parses the SendEmail.SK worksheet formula behind the send-email dialog, keeping one
 * field or flag per positional formula argument. LoadExistingFormula runs Initialize and then
 * reads arguments 0 to 15 into those fields. UpdateFormula writes them back in the same order, so
 * the two methods must change together. The body is an HTML file (optionally a template), an email
 * file, or a plain-text cell. For HTML templates, ReadFile scans the file's Replace and Repeat
 * tags into StaticFields and RepeatItems. OnTargetCellSelected, AdjustReferenceCell and
 * GetResultSize must agree on where the path, key and value cells sit around the formula cell.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// Argument positions are 0 From, 1 To, 2 Subject, 3 body, 4 attachments, 5 Cc, 6 Bcc, 7 save
    /// path, 8 config, 9 retain, 10 retry period, 11 in-reply-to, 12 append trail, 13 and 14 header
    /// names and values, and 15 relaxed validation.
    /// </summary>
    internal class SendEmailContext : XmlTemplateBase
    {
        /// <summary>
        /// This is one of three body-mode flags, beside _IsPlainTextBody and _IsEmlBody.
        /// LoadFromSelection sets it directly for a new formula.
        /// </summary>
        private bool _IsHtmlBody = false;
        /// <summary>
        /// This is non-null only after argument 9 was loaded. UpdateFormula then writes its formula
        /// text verbatim, and RetainMailIsEnabled turns false.
        /// </summary>
        private RefEditValue _RetainRefEditValue;
        private bool _RetainMail = false;
        /// <summary>
        /// This holds the loaded expression for argument 15. When it is set, UpdateFormula writes
        /// it back unchanged instead of deriving a value from _RelaxedValidation.
        /// </summary>
        private RefEditValue _RelaxedValidationRefEditValue;
        /// <summary>
        /// This is a tri-state value: null leaves argument 15 empty, true is written as 1 and false
        /// as -1.
        /// </summary>
        private bool? _RelaxedValidation = null;
        private RefEditValue _InReplyToRange;
        /// <summary>
        /// This holds the loaded expression for argument 12. Once it is set, AppendTrailIsEnabled
        /// is false and the expression is written back as-is.
        /// </summary>
        private RefEditValue _AppendTrailRefEditValue;
        /// <summary>
        /// This defaults to true, so UpdateFormula only ever writes an explicit FALSE for it. A
        /// missing or null argument 12 also loads as true.
        /// </summary>
        private bool _AppendTrail = true;
        private RefEditValue _RetryPeriodRange;
        private bool _IsPlainTextBody = false;
        private bool _IsEmlBody = false;
        private RefEditValue _PlainTextBody;
        private RefEditValue _FromRefEditRange;
        /// <summary>
        /// This controls whether argument slots 13 and 14 are written. Validate uses it to require
        /// two header ranges of equal shape.
        /// </summary>
        private bool _AddCustomHeaders = false;
        private RefEditValue _MsgHeaderNamesRange;
        private RefEditValue _MsgHeaderValuesRange;
        private RefEditValue _ToRefEditRange;
        private RefEditValue _SubjectRefEditRange;
        private RefEditValue _AttachmentsRange;
        private bool _AttachmentsHasHeaders;
        private RefEditValue _CcRefEditRange;
        private RefEditValue _BccRefEditRange;
        /// <summary>
        /// This turns on the save-to-file path in argument 7, the extra path cell in the layout,
        /// and the file check in Validate.
        /// </summary>
        private bool _IsSaveMail = false;
        private RefEditValue _ConfigRefEditRange;
        /// <summary>
        /// This is a column offset from the first attachment column. It also indexes
        /// AttachmentsRangeCols, where 0 is "&lt;NONE&gt;" and means no content-type column.
        /// </summary>
        private int _ContentTypeIndex;
        /// <summary>
        /// This works like _ContentTypeIndex, but for the attachment file-name column.
        /// </summary>
        private int _FilenameIndex;

        /// <summary>
        /// Entry i is the label for column offset i from the attachments range's first column, and
        /// entry 0 is always "&lt;NONE&gt;". For a three-column range starting at column 2, the
        /// entries are "&lt;NONE&gt;" and then labels for columns 3 and 4. The first column itself
        /// is never offered.
        /// </summary>
        public ObservableCollection<String> AttachmentsRangeCols { get; private set; } = new ObservableCollection<string>();

        /// <summary>
        /// Only the header name is set here. All argument objects and ranges are created by
        /// Initialize, which LoadFromSelection and LoadExistingFormula call first.
        /// </summary>
        public SendEmailContext(Microsoft.Office.Interop.Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
            _HeaderName = "Html";
        }

        /// <summary>
        /// This must run before any loading, because every later method dereferences these objects.
        /// Both body path callbacks call ReadFile. That method returns early unless template mode
        /// is on, and it only reads InputFilePath.
        /// </summary>
        private void Initialize()
        {
            InputFilePath = new FilePathsArgument(this, () =>
            {
                ReadFile();
            }, "HTML Document (.html)|*.html| All Files (*.*)|*.*", false, false, false);
            EmlFilePath = new FilePathsArgument(this, () =>
            {
                ReadFile();
            }, "Email Files (.eml;.msg)|*.eml;*.msg|All Files (*.*)|*.*", false, false, false);

            StaticFields = new ObservableCollection<StaticField>();
            RepeatItems = new ObservableCollection<RepeatItem>();
            KeyRange = RefEditValue.Empty(this);
            ValueRange = RefEditValue.Empty(this);
            _FromRefEditRange = RefEditValue.Empty(this);
            _ToRefEditRange = RefEditValue.Empty(this);
            _SubjectRefEditRange = RefEditValue.Empty(this);
            _AttachmentsRange = RefEditValue.Empty(this);
            _CcRefEditRange = RefEditValue.Empty(this);
            _BccRefEditRange = RefEditValue.Empty(this);
            _PlainTextBody = RefEditValue.Empty(this);
            _MsgHeaderNamesRange = RefEditValue.Empty(this);
            _MsgHeaderValuesRange = RefEditValue.Empty(this);
            // The save path's change callback is empty, because a save target has no content to
            // scan.
            FilePath = new FilePathsArgument(this, () =>
            {
            }, "Email Files (.eml;.msg)|*.eml;*.msg|All Files (*.*)|*.*", true, false, false);
            _ConfigRefEditRange = RefEditValue.Empty(this);
            _RetryPeriodRange = RefEditValue.Empty(this);
            _InReplyToRange = RefEditValue.Empty(this);
            // These are the defaults for a new formula. LoadExistingFormula later resets
            // RelaxedValidation to null when argument 15 is absent, so only new formulas start at
            // true, which is written as 1.
            ShowTemplateCheckbox = true;
            IsTemplate = false;
            RetainMail = false;
            RelaxedValidation = true;
        }

        /// <summary>
        /// A new formula starts in HTML-body mode with all other values at their Initialize
        /// defaults.
        /// </summary>
        protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
        {
            Initialize();
            _IsHtmlBody = true;
        }

        /// <summary>
        /// Each optional argument beyond the count present is reset to an empty RefEditValue or
        /// left at its Initialize default. This keeps UpdateFormula from reading null ranges.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            Initialize();
            loader.GetRangeArgument(0, out _FromRefEditRange);
            loader.GetRangeArgument(1, out _ToRefEditRange);
            loader.GetRangeArgument(2, out _SubjectRefEditRange);

            string bodySpec;
            // Argument 3 is matched by function name. EmailBody.SK means an HTML file,
            // EmailFile.SK means an email file, and anything else is a plain-text range or
            // literal.
            if (loader.GetFunctionArgument(3, out bodySpec) && bodySpec.EqualsI("EmailBody.SK"))
            {
                LoadFormulaHelper emailLoader = loader.GetArgumentLoader(3);
                InputFilePath.Load(emailLoader, 0);
                // Arguments after the path inside EmailBody.SK are template fields. Their presence
                // is what marks the body as a template.
                if (emailLoader.Arguments.Length > 1)
                {
                    // IsTemplate is set before ReadFile, because ReadFile returns immediately when
                    // it is false.
                    IsTemplate = true;
                    _HeaderName = "Html Template";
                    // ReadFile fills StaticFields and RepeatItems from the template file before
                    // LoadXmlTemplateFormula reads the remaining nested arguments.
                    ReadFile();
                    LoadXmlTemplateFormula(emailLoader, false);
                }
                IsHtmlBody = true;
            } else if (bodySpec.EqualsI("EmailFile.SK")) {
                LoadFormulaHelper emailLoader = loader.GetArgumentLoader(3);
                EmlFilePath.Load(emailLoader, 0);
                IsEmlBody = true;
            }
            else
            {
                loader.GetRangeArgument(3, out _PlainTextBody);
                IsPlainTextBody = true;
            }
            int argCount = loader.ArgumentCount;
            // Argument 4 is a nested call whose own arguments are the attachments range, an
            // optional content-type cell and an optional file-name cell.
            if (argCount > 4)
            {
                LoadFormulaHelper attachArgsLoader = loader.GetArgumentLoader(4);
                int attachArgs = attachArgsLoader.ArgumentCount;
                if (attachArgs > 0) {
                    attachArgsLoader.GetRangeArgument(0, out _AttachmentsRange);
                    if (_AttachmentsRange.EvaluatedValue != null) {
                        // This runs before the index assignments below, because it resets
                        // ContentTypeIndex and FilenameIndex to 0.
                        GetAttachmentsRangeCols();
                        int firstAttachmentCol = (_AttachmentsRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Resize[1, 1].Column;
                        if (attachArgs > 1) {
                            RefEditValue contentTypeRanges;
                            attachArgsLoader.GetRangeArgument(1, out contentTypeRanges);
                            if (contentTypeRanges.EvaluatedValue != null) {
                                // The stored index is a column difference. For attachments in
                                // B2:D5 and a content-type cell D2, it is 4 - 2 = 2, which
                                // UpdateFormula turns back into D2 through Offset.
                                ContentTypeIndex = (contentTypeRanges.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Column - firstAttachmentCol;
                            }
                        }
                        if (attachArgs > 2) {
                            RefEditValue filenameRangesArg;
                            attachArgsLoader.GetRangeArgument(2, out filenameRangesArg);
                            if (filenameRangesArg.EvaluatedValue != null) {
                                FilenameIndex = (filenameRangesArg.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Column - firstAttachmentCol;
                            }
                        }
                    }
                }
            }
            else {
                _AttachmentsRange = RefEditValue.Empty(this);
            }
            if (argCount > 5)
            {
                loader.GetRangeArgument(5, out _CcRefEditRange);
            }
            else {
                _CcRefEditRange = RefEditValue.Empty(this);
            }
            if (argCount > 6)
            {
                loader.GetRangeArgument(6, out _BccRefEditRange);
            }
            else {
                _BccRefEditRange = RefEditValue.Empty(this);
            }
            // Save mode turns on only when argument 7 actually names a file. A blank slot leaves
            // _IsSaveMail false.
            if (argCount > 7)
            {
                FilePath.Load(loader, 7);
                if (FilePath.HasFile)
                    _IsSaveMail = true;
            }
            FilePath.WriteFileNamesLabel = false;
            InputFilePath.WriteFileNamesLabel = false;

            if (argCount > 8) {
                loader.GetRangeArgument(8, out _ConfigRefEditRange);
            } 
            if (argCount > 9) {
                // A null result loads as false, matching the unchecked default that UpdateFormula
                // leaves blank.
                RetainMail = (bool?)loader.GetScalarArgumentValue(9, out _RetainRefEditValue, typeof(bool), false) ?? false;
            } 
            if (argCount > 10) {
                loader.GetRangeArgument(10, out _RetryPeriodRange);
            }
            else {
                _RetryPeriodRange = RefEditValue.Empty(this);
            }
            if (argCount > 11)
            {
                loader.GetRangeArgument(11, out _InReplyToRange);
            }
            else {
                _InReplyToRange = RefEditValue.Empty(this);
            }
            if (argCount > 12) {
                // A null result loads as true, the default, which UpdateFormula never writes out.
                _AppendTrail = (bool?)loader.GetScalarArgumentValue(12, out _AppendTrailRefEditValue, typeof(bool), false) ?? true;
            }
            // Arguments 13 and 14 are treated as a pair. If either fails to load, custom headers
            // are switched off and the failing range is reset to empty.
            if (argCount > 13) {
                _AddCustomHeaders = true;
                if (!loader.GetRangeArgument(13, out _MsgHeaderNamesRange)) {
                    _AddCustomHeaders = false;
                    _MsgHeaderNamesRange = RefEditValue.Empty(this);
                }
                if (!loader.GetRangeArgument(14, out _MsgHeaderValuesRange)) {
                    _AddCustomHeaders = false;
                    _MsgHeaderValuesRange = RefEditValue.Empty(this);
                }
            }
            if (argCount > 15) {
                // The number's sign picks the mode: -1 gives false, 2 gives true, and 0 or a null
                // value gives null.
                double relaxedValidation = (double?)loader.GetScalarArgumentValue(15, out _RelaxedValidationRefEditValue, typeof(double), false) ?? 0;
                RelaxedValidation = relaxedValidation < 0 ? (bool?)false : (relaxedValidation > 0 ? (bool?)true : (bool?)null);
            } else {
                RelaxedValidation = null;
            }
        }

        /// <summary>
        /// Every argument up to 15 gets a comma-separated slot in the same order
        /// LoadExistingFormula reads them, with empty slots left as bare commas. TrimFormula runs
        /// on the text before the closing parenthesis is added.
        /// </summary>
        public override void UpdateFormula()
        {
            // This runs first so that any path, key or value ranges it assigns are already set
            // when the formula text is built.
            if (Accepted)
                AdjustReferenceCell();
            StringBuilder builder = new StringBuilder();
            builder.Append("=SendEmail.SK(");
            builder.Append($"{FromRefEditRange.FormulaTextOrQuotedString()}, ");
            builder.Append($"{ToRefEditRange.FormulaTextOrQuotedString()}, ");
            builder.Append($"{SubjectRefEditRange.FormulaTextOrQuotedString()}, ");
            if (IsHtmlBody) {
                builder.Append($"EmailBody.SK(");
                // A path that evaluates to a cell is written as that reference. Otherwise the
                // selected file name is written as a quoted literal.
                if (InputFilePath.PathRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
                {
                    builder.Append(InputFilePath.PathRange.FormulaText);
                }
                else {
                    builder.Append(InputFilePath.FileNames.AsQuoted());
                }
                // Template fields go after the path inside EmailBody.SK. LoadExistingFormula
                // detects them by EmailBody.SK having more than one argument.
                if (IsTemplate) {
                    builder.Append(",");
                    AppendTemplateFieldsFormula(ref builder);
                }
                builder.Append("),");
            } else if (IsEmlBody) {
                builder.Append("EmailFile.SK(");
                if (EmlFilePath.PathRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
                {
                    builder.Append(EmlFilePath.PathRange.FormulaText);
                }
                else {
                    builder.Append(EmlFilePath.FileNames.AsQuoted());
                }
                builder.Append("),");
            } else {
                builder.Append(PlainTextBody.FormulaTextOrQuotedString()).Append(",");
            }
            // The EmailAttachments.SK call is written only when the range evaluates to cells.
            // Otherwise slot 4 stays empty.
            if (AttachmentsRange?.EvaluatedValue is Microsoft.Office.Interop.Excel.Range) {
                builder.Append("EmailAttachments.SK(");
                builder.Append(AttachmentsRange.FormulaText).Append(",");
                Microsoft.Office.Interop.Excel.Range firstRange = (AttachmentsRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Resize[1, 1];
                // An index of 0 leaves the slot empty. Index 2 with top-left cell B2 writes the
                // address of D2, which reverses the column subtraction done on load.
                if (ContentTypeIndex > 0) {
                    builder.Append(firstRange.Offset[0, ContentTypeIndex].get_AddressLocal());
                }
                builder.Append(",");
                if (FilenameIndex > 0) {
                    builder.Append(firstRange.Offset[0, FilenameIndex].get_AddressLocal());
                }
                builder.Append(")");
            }
            builder.Append(",");
            // Cc and Bcc are written only when they evaluate to a range. A blank selection leaves
            // the slot empty.
            if (CcRefEditRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
            {
                builder.Append(CcRefEditRange.FormulaTextOrQuotedString());
            }
            builder.Append(",");
            if (BccRefEditRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
            {
                builder.Append(BccRefEditRange.FormulaTextOrQuotedString());
            }
            builder.Append(",");
            if (IsSaveMail) {
                if (FilePath.PathRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
                {
                    builder.Append(FilePath.PathRange.FormulaText);
                }
                else
                {
                    builder.Append(FilePath.FileNames.AsQuoted());
                }
            }
            builder.Append(",");
            builder.Append(ConfigRefEditRange.FormulaTextOrQuotedString());
            builder.Append(",");
            // A loaded retain expression takes precedence over the checkbox. An unchecked box
            // writes nothing, which loads back as false.
            if (_RetainRefEditValue != null)
            {
                builder.Append(_RetainRefEditValue.FormulaText);
            }
            else if (RetainMail)
            {
                builder.Append("TRUE");
            }
            builder.Append(",");
            builder.Append(_RetryPeriodRange.FormulaText);
            builder.Append(",");
            builder.Append(_InReplyToRange.FormulaText);
            builder.Append(",");
            // When the checkbox is enabled, only FALSE is written, because true is the default.
            // When it is disabled, a non-blank loaded expression is kept unchanged.
            if (AppendTrailIsEnabled) {
                if (!AppendTrail)
                    builder.Append("FALSE");
            } else if (_AppendTrailRefEditValue != null && !_AppendTrailRefEditValue.IsBlank) {
                builder.Append(_AppendTrailRefEditValue.FormulaText);
            }
            // Either branch adds exactly two commas, so argument 15 stays at its position whether
            // or not headers are written.
            if (_MsgHeaderNamesRange?.IsBlank == false && _MsgHeaderValuesRange?.IsBlank == false && AddCustomHeaders) {
                builder.Append(",");
                builder.Append(_MsgHeaderNamesRange.FormulaText);
                builder.Append(",");
                builder.Append(_MsgHeaderValuesRange.FormulaText);
            } else {
                builder.Append(",,");
            }
            builder.Append(",");
            // The 1 and -1 written here are what the sign test in LoadExistingFormula turns back
            // into true and false. Null writes nothing.
            if (_RelaxedValidationRefEditValue != null)
            {
                builder.Append(_RelaxedValidationRefEditValue.FormulaText);
            }
            else if (RelaxedValidation != null) {
                builder.Append(RelaxedValidation == true ? 1 : -1);
            }
            TrimFormula(builder);
            builder.Append(")");
            FormulaText = builder.ToString();
        }

        /// <summary>
        /// Messages are returned in priority order, and the first failing check wins. Header ranges
        /// A1:A3 and B1:B4 are rejected because their row counts differ.
        /// </summary>
        protected override string Validate() {
            if (IsSaveMail) {
                if (!FilePath.HasFile) {
                    return "Please select a file";
                } else if (!String.IsNullOrEmpty(FilePath.FileError)) {
                    return FilePath.FileError;
                }
            }
            if (AddCustomHeaders) {
                Microsoft.Office.Interop.Excel.Range nameRange = _MsgHeaderNamesRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                Microsoft.Office.Interop.Excel.Range valueRange = _MsgHeaderValuesRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                if (nameRange == null || valueRange == null) {
                    return "Email Header Names and Values must be specified if Additional Email Headers is checked";
                } else if (nameRange.Rows.Count != valueRange.Rows.Count || nameRange.Columns.Count != valueRange.Columns.Count) {
                    return "Ranges specified for Email Header Names and Values should be of same size";
                }
            }
            return base.Validate();
        }

        /// <summary>
        /// Helper cells are placed relative to the chosen target, but only for ranges that are
        /// still unset. The ref parameter is then moved to where the formula itself goes. For an
        /// HTML body at A1 with three vertical fields: path B1, save path B2, keys D1:D3, values
        /// E1:E3, formula A3.
        /// </summary>
        protected override string OnTargetCellSelected(ref Microsoft.Office.Interop.Excel.Range range)
        {
            if (IsHtmlBody)
            {
                if (InputFilePath.PathRange.EvaluatedValue == null) {
                    InputFilePath.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[1, 2]
                            , this, throwInvalidExpression: true, throwFormulaException: true));
                }
                if (IsSaveMail && FilePath.PathRange.EvaluatedValue == null)
                {
                    FilePath.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[2, 2]
                                , this, throwInvalidExpression: true, throwFormulaException: true));
                }
                if (KeyRange.EvaluatedValue == null)
                {
                    // Math.Max(1, ...) keeps the key and value ranges at least one cell even when
                    // the template has no static fields.
                    if (!_HorzDir)
                        KeyRange = RefEditValue.FromRange(range.Cells[1, 4].Resize[Math.Max(1, StaticFields.Count), 1], this, throwInvalidExpression: true, throwFormulaException: true);
                    else
                        KeyRange = RefEditValue.FromRange(range.Cells[1, 4].Resize[1, Math.Max(1, StaticFields.Count)], this, throwInvalidExpression: true, throwFormulaException: true);
                }
                if (ValueRange.EvaluatedValue == null)
                {
                    if (!_HorzDir)
                        ValueRange = RefEditValue.FromRange(range.Cells[1, 5].Resize[Math.Max(1, StaticFields.Count), 1], this, throwInvalidExpression: true, throwFormulaException: true);
                    else
                        ValueRange = RefEditValue.FromRange(range.Cells[2, 4].Resize[1, Math.Max(1, StaticFields.Count)], this, throwInvalidExpression: true, throwFormulaException: true);
                }
                // HTML and email bodies put the formula on the block's third row. Save-only mode
                // puts it on the second row, below the save path.
                range = range.Cells[3, 1];
            }
            else if (IsEmlBody)
            {
                if (EmlFilePath.PathRange.EvaluatedValue == null) {
                    EmlFilePath.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[1, 2]
                            , this, throwInvalidExpression: true, throwFormulaException: true));
                }
                if (IsSaveMail && FilePath.PathRange.EvaluatedValue == null)
                {
                    FilePath.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[2, 2]
                                , this, throwInvalidExpression: true, throwFormulaException: true));
                }
                range = range.Cells[3, 1];
            }
            else if (IsSaveMail) {
                if (FilePath.PathRange.EvaluatedValue == null)
                {
                    FilePath.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[1, 2]
                                , this, throwInvalidExpression: true, throwFormulaException: true));
                }
                range = range.Cells[2, 1];
            }
            return null;
        }

        /// <summary>
        /// These sizes must cover the cells that OnTargetCellSelected lays out. A vertical HTML
        /// template with 5 fields gives 5 rows by 5 columns. A horizontal one with 2 fields gives 3
        /// rows by 6 columns.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            if (IsHtmlBody)
            {
                if (_HorzDir)
                {
                    height = 3;
                    width = 4 + StaticFields.Count;
                }
                else
                {
                    height = Math.Max(3, StaticFields.Count);
                    width = 5;  
                }
            }
            else if (IsEmlBody)
            {
                height = 3;
                width = 2;
            }
            else if (IsSaveMail) {
                height = 2;
                width = 2;
            }
            else
            {
                height = width = 1;
            }
        }

        /// <summary>
        /// Each active file argument is printed into its cell. HTML bodies also accept their
        /// template fields.
        /// </summary>
        protected override void OnAccept()
        {
            if (IsHtmlBody)
            {
                PrintFilePath(InputFilePath, true);
                OnAcceptTemplateFields();
            }
            if (IsEmlBody)
            {
                PrintFilePath(EmlFilePath, true);
            }
            if (IsSaveMail)
                PrintFilePath(FilePath, false);
        }

        /// <summary>
        /// When saving is on but no file is chosen yet, this opens a file browser and returns true.
        /// It uses the argument's own browse command if one is shown, and otherwise the dialog's
        /// path box.
        /// </summary>
        protected override bool OnAcceptCommandExecutedOverride()
        {
            if (IsSaveMail && !FilePath.HasFile) {
                if (FilePath.ShowBrowse) {
                    FilePath.BrowseFileCommand.Execute();
                } else {
                    (PrilaNexWindow.CurrentDialog as SendEmailWindow).pathRangeBox.Browse();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// For an existing formula whose path range is missing, this puts the path next to the
        /// current formula cell, clears that cell, and moves ReferenceCell down to the row the
        /// layout expects. New formulas return early because OnTargetCellSelected already handles
        /// them.
        /// </summary>
        private void AdjustReferenceCell()
        {
            if (IsNew)
                return;
            var refCell = ReferenceCell.Resize[1, 1];
            if (IsHtmlBody)
            {
                if (InputFilePath.PathRange.EvaluatedValue == null)
                {
                    InputFilePath.SetPathRangeInternal(RefEditValue.FromRange(refCell.Cells[1, 2]
                            , this, throwInvalidExpression: true, throwFormulaException: true));

                    ReferenceCell.Cells[1, 1].Clear();
                    ReferenceCell = refCell.Cells[3, 1];
                }
                // ReferenceCell may have just moved, so refCell is taken again. The offsets below
                // assume it is on the block's third row: Offset[-2] is the top row and Offset[-1]
                // is the second row.
                refCell = ReferenceCell.Resize[1, 1];
                if (IsSaveMail && FilePath.PathRange.EvaluatedValue == null)
                {
                    // With the formula moved from A1 to A3, Offset[-1] gives A2, so the save path
                    // lands in B2, the same place OnTargetCellSelected uses.
                    FilePath.SetPathRangeInternal(RefEditValue.FromRange(refCell.Offset[-1].Cells[1, 2]
                                , this, throwInvalidExpression: true, throwFormulaException: true));
                }
                if (KeyRange.EvaluatedValue == null)
                {
                    if (!_HorzDir)
                        KeyRange = RefEditValue.FromRange(refCell.Offset[-2].Cells[1, 4].Resize[Math.Max(1, StaticFields.Count), 1], this, throwInvalidExpression: true, throwFormulaException: true);
                    else
                        KeyRange = RefEditValue.FromRange(refCell.Offset[-2].Cells[1, 4].Resize[1, Math.Max(1, StaticFields.Count)], this, throwInvalidExpression: true, throwFormulaException: true);
                }
                if (ValueRange.EvaluatedValue == null)
                {
                    if (!_HorzDir)
                        ValueRange = RefEditValue.FromRange(refCell.Offset[-2].Cells[1, 5].Resize[Math.Max(1, StaticFields.Count), 1], this, throwInvalidExpression: true, throwFormulaException: true);
                    else
                        ValueRange = RefEditValue.FromRange(refCell.Offset[-1].Cells[1, 4].Resize[1, Math.Max(1, StaticFields.Count)], this, throwInvalidExpression: true, throwFormulaException: true);
                }
            }
            else if (IsEmlBody)
            {
                if (EmlFilePath.PathRange.EvaluatedValue == null)
                {
                    EmlFilePath.SetPathRangeInternal(RefEditValue.FromRange(refCell.Cells[1, 2]
                            , this, throwInvalidExpression: true, throwFormulaException: true));

                    // As in the HTML and save branches, the old formula cell is cleared before
                    // the formula moves.
                    ReferenceCell.Cells[1, 1].Clear();
                    ReferenceCell = refCell.Cells[3, 1];
                }
            }
            else if (IsSaveMail) {
                if (FilePath.PathRange.EvaluatedValue == null)
                {
                    FilePath.SetPathRangeInternal(RefEditValue.FromRange(refCell.Cells[1, 2]
                            , this, throwInvalidExpression: true, throwFormulaException: true));

                    // Save-only mode moves the formula just one row down, matching the two-row
                    // block from GetResultSize.
                    ReferenceCell.Cells[1, 1].Clear();
                    ReferenceCell = refCell.Cells[2, 1];
                }
            }
        }
        /// <summary>
        /// Children are walked depth first. An element with children and the template-namespace
        /// Repeat attribute becomes a RepeatItem, and its nested Replace elements are collected by
        /// GetRepeatFields instead of becoming static fields. A childless Replace element becomes a
        /// StaticField. Any other element with children is searched recursively.
        /// </summary>
        private void FindTagsRecursive(XElement template)
        {
            XNamespace templateNs = "http://www.prilanex.com/xml-transform";
            var repeatAttrName = templateNs + "Repeat";
            var replaceAttrName = templateNs + "Replace";
            foreach (XElement element in template.Elements().ToArray())
            {
                if (element.HasElements)
                {
                    if (element.Attribute(repeatAttrName) != null)
                    {
                        var repeatItem = new RepeatItem();
                        repeatItem.RepeatItemName = element.Name.LocalName;
                        repeatItem.ItemRange = RefEditValue.Empty(this);
                        GetRepeatFields(element, repeatItem);
                        RepeatItems.Add(repeatItem);
                        // Find sk:Replace inside sk:Repeat
                    }
                    else {
                        FindTagsRecursive(element);
                    }
                }
                else if (element.Name == replaceAttrName)
                {
                    var field = new StaticField();
                    var tagAttr = element.Attribute("tag");
                    // A missing tag throws with the line number that LoadOptions.SetLineInfo
                    // recorded. ReadFile catches the exception and shows its message.
                    if (tagAttr == null)
                    {
                        int lineNumber = ((IXmlLineInfo)element).LineNumber;
                        throw new Exception(FormattableString.Invariant($"Missing 'tag' attribute in the line '{lineNumber}' in sk:Replace."));
                    }
                    field.FieldName = tagAttr.Value;
                    field.FieldValueRange = RefEditValue.Empty(this);
                    StaticFields.Add(field);
                }
            }
        }

        /// <summary>
        /// Turning template mode on or off re-reads the file. When template mode is off, ReadFile
        /// returns without clearing anything.
        /// </summary>
        protected override void OnIsTemplateChanged() => ReadFile();

        /// <summary>
        /// Both collections are cleared before each scan, so re-reading the file never duplicates
        /// fields. Any read, parse or missing-tag failure is reported through a ribbon message and
        /// not thrown, and fields found before the failure stay in the collections.
        /// </summary>
        private void ReadFile()
        {
            if (!IsTemplate)
                return;
            if (string.IsNullOrEmpty(InputFilePath.FileNames))
                return;
            try
            {
                using (var stream = File.OpenRead(InputFilePath.FileNames))
                {
                    var template = XElement.Load(stream, LoadOptions.SetLineInfo);
                    StaticFields.Clear();
                    RepeatItems.Clear();
                    FindTagsRecursive(template);
                }
            }
            catch (Exception ex)
            {
                PrilaNexRibbon.ShowMessage(ex.Message, true);
            }
        }

        public bool IsHtmlBody{
            get { return _IsHtmlBody; }
            set { _IsHtmlBody = value; RaisePropertyChanged(nameof(IsHtmlBody)); }
        }

        /// <summary>
        /// The checkbox can only be edited when argument 9 was not loaded as an expression. That
        /// field is set only while loading, so no change notification is raised for it.
        /// </summary>
        public bool RetainMailIsEnabled
        {
            get { return _RetainRefEditValue == null; }
        }

        public bool RetainMail
        {
            get { return _RetainMail; }
            set { _RetainMail = value; RaisePropertyChanged(nameof(RetainMail)); }
        }

        public bool? RelaxedValidation
        {
            get { return _RelaxedValidation; }
            set { _RelaxedValidation = value; RaisePropertyChanged(nameof(RelaxedValidation)); }
        }

        /// <summary>
        /// AppendTrailIsEnabled depends on this range being non-blank, so its change is raised here
        /// as well.
        /// </summary>
        public RefEditValue InReplyToRange
        {
            get { return _InReplyToRange; }
            set { _InReplyToRange = value; RaisePropertyChanged(nameof(InReplyToRange)); RaisePropertyChanged(nameof(AppendTrailIsEnabled)); }
        }

        /// <summary>
        /// The append-trail option only applies to replies, so it needs an in-reply-to value and no
        /// loaded expression that would override it.
        /// </summary>
        public bool AppendTrailIsEnabled
        {
            get { return !_InReplyToRange.IsBlank && _AppendTrailRefEditValue == null; }
        }

        public bool AppendTrail
        {
            get { return _AppendTrail; }
            set { _AppendTrail = value; RaisePropertyChanged(nameof(AppendTrail)); }
        }

        public RefEditValue RetryPeriodRange
        {
            get { return _RetryPeriodRange; }
            set { _RetryPeriodRange = value; RaisePropertyChanged(nameof(RetryPeriodRange)); }
        }

        /// <summary>
        /// Unchecking resets PlainTextBody to an empty value.
        /// </summary>
        public bool IsPlainTextBody {
            get { return _IsPlainTextBody; }
            set {
                _IsPlainTextBody = value;
                if (!_IsPlainTextBody)
                    PlainTextBody = RefEditValue.Empty(this);
                RaisePropertyChanged(nameof(IsPlainTextBody));
            }
        }

        /// <summary>
        /// Setting this does not clear the other body flags. UpdateFormula checks HTML before
        /// email, so if both are set the HTML body is written.
        /// </summary>
        public bool IsEmlBody
        {
            get { return _IsEmlBody; }
            set {
                _IsEmlBody = value;
                RaisePropertyChanged(nameof(IsEmlBody));
            }
        }

        public RefEditValue PlainTextBody
        {
            get { return _PlainTextBody; }
            set { _PlainTextBody = value; RaisePropertyChanged(nameof(PlainTextBody)); }
        }

        public FilePathsArgument EmlFilePath { get; set; }

        public string FromRefEditTitle { get { return "Select sender"; } }

        public RefEditValue FromRefEditRange
        {
            get
            {
                return _FromRefEditRange;
            }
            set
            {
                _FromRefEditRange = value;
                RaisePropertyChanged(nameof(FromRefEditRange));
            }
        }

        public bool AddCustomHeaders {
            get { return _AddCustomHeaders; }
            set {
                _AddCustomHeaders = value;
                RaisePropertyChanged(nameof(AddCustomHeaders));
            }
        }
        public string MsgHeaderNamesRefEditTitle { get { return "Select Message Header Names"; } }

        public RefEditValue MsgHeaderNamesRange
        {
            get
            {
                return _MsgHeaderNamesRange;
            }
            set
            {
                _MsgHeaderNamesRange = value;
                RaisePropertyChanged(nameof(MsgHeaderNamesRange));
            }
        }

        public string MsgHeaderValuesRefEditTitle { get { return "Select Message Header values"; } }

        public RefEditValue MsgHeaderValuesRange
        {
            get
            {
                return _MsgHeaderValuesRange;
            }
            set
            {
                _MsgHeaderValuesRange = value;
                RaisePropertyChanged(nameof(MsgHeaderValuesRange));
            }
        }

        public string ToRefEditTitle { get { return "Select recipient"; } }

        public RefEditValue ToRefEditRange
        {
            get
            {
                return _ToRefEditRange;
            }
            set
            {
                _ToRefEditRange = value;
                RaisePropertyChanged(nameof(ToRefEditRange));
            }
        }
        public string SubjectRefEditTitle { get { return "Select subject of the mail"; } }
        public RefEditValue SubjectRefEditRange
        {
            get
            {
                return _SubjectRefEditRange;
            }
            set
            {
                _SubjectRefEditRange = value;
                RaisePropertyChanged(nameof(SubjectRefEditRange));
            }
        }
        public string AttachmentsTitle { get { return "Select range containing attachment details"; } }
        /// <summary>
        /// Assigning a new range rebuilds the column labels, which also resets both column indexes
        /// to 0, and refreshes HasAttachments.
        /// </summary>
        public RefEditValue AttachmentsRange
        {
            get
            {
                return _AttachmentsRange;
            }
            set
            {
                _AttachmentsRange = value;
                GetAttachmentsRangeCols();
                RaisePropertyChanged(nameof(AttachmentsRange));
                RaisePropertyChanged(nameof(HasAttachments));
            }
        }

        /// <summary>
        /// Changing the header option rebuilds the labels and so also clears both selected column
        /// indexes.
        /// </summary>
        public bool AttachmentsHasHeaders {
            get { return _AttachmentsHasHeaders; }
            set {
                _AttachmentsHasHeaders = value;
                GetAttachmentsRangeCols();
                RaisePropertyChanged(nameof(AttachmentsHasHeaders));
            }
        }

        /// <summary>
        /// This is true only when the range evaluates to cells and spans at least two columns. A
        /// single-column range yields just "&lt;NONE&gt;".
        /// </summary>
        public bool HasAttachments {
            get { return AttachmentsRangeCols.Count > 1; }
        }
        public string CcRefEditTitle { get { return "Select CC list"; } }
        public RefEditValue CcRefEditRange
        {
            get
            {
                return _CcRefEditRange;
            }
            set
            {
                _CcRefEditRange = value;
                RaisePropertyChanged(nameof(CcRefEditRange));
            }
        }
        public string BccRefEditTitle { get { return "Select BCC list"; } }
        public RefEditValue BccRefEditRange
        {
            get
            {
                return _BccRefEditRange;
            }
            set
            {
                _BccRefEditRange = value;
                RaisePropertyChanged(nameof(BccRefEditRange));
            }
        }

        public bool IsSaveMail {
            get { return _IsSaveMail; }
            set {
                _IsSaveMail = value;
                RaisePropertyChanged(nameof(IsSaveMail));
            }
        }

        public FilePathsArgument FilePath { get; private set; }

        public string ConfigRefEditTitle { get { return "Select Config Name"; } }

        public RefEditValue ConfigRefEditRange
        {
            get
            {
                return _ConfigRefEditRange;
            }
            set
            {
                _ConfigRefEditRange = value;
                RaisePropertyChanged(nameof(ConfigRefEditRange));
            }
        }

        /// <summary>
        /// The list and both indexes are reset on every call, including when the range is empty,
        /// which leaves only "&lt;NONE&gt;". The first column at offset 0 is never labelled,
        /// because it is the attachment column itself.
        /// </summary>
        private void GetAttachmentsRangeCols() {
            var attachmentsRange = AttachmentsRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
            AttachmentsRangeCols.Clear();
            AttachmentsRangeCols.Add("<NONE>");
            ContentTypeIndex = FilenameIndex = 0;
            if (attachmentsRange != null) {
                // Header labels come from the row directly above the range, read through
                // Offset[-1], and are used only when AttachmentsHasHeaders is set.
                bool hasHeaders = AttachmentsHasHeaders || attachmentsRange.Row > 1;
                int colsCount = attachmentsRange.Columns.Count;
                var firstRange = attachmentsRange.Resize[1, 1];
                Dictionary<string, int> conflicts = AttachmentsHasHeaders ? (new Dictionary<string, int>()) : null;
                if (AttachmentsHasHeaders && hasHeaders) {
                    // Test for name conflicts
                    for (int ci = 1; ci < colsCount; ci++) {
                        string header =  CellValueFormatter.CellValueToStr(firstRange.Offset[-1, ci].Value2);
                        int conflictCount;
                        // The first pass counts each header text, so the second pass can tell
                        // which labels repeat.
                        if (!conflicts.TryGetValue(header, out conflictCount))
                            conflictCount = 0;
                        conflicts[header] = conflictCount + 1;
                    }
                    for (int ci = 1; ci < colsCount; ci++) {
                        string header = CellValueFormatter.CellValueToStr(firstRange.Offset[-1, ci].Value2);
                        // A repeated header gets its column name appended in parentheses. Two
                        // columns both headed "Type" become "Type (x)" and "Type (y)", using
                        // ReferenceHelpers.ColumnString for each column number. An empty repeated
                        // header becomes just "(x)".
                        if (conflicts[header] > 1) {
                            if (header.Length > 0)
                                header = header + " ";
                            header = header + "(" + ReferenceHelpers.ColumnString(firstRange.Column + ci) + ")";
                        }
                        AttachmentsRangeCols.Add(header);
                    }
                }
                else {
                    // No header row, just column letters
                    for (int ci = 1; ci < colsCount; ci++) {
                        // Without header labels, each entry is named from
                        // ReferenceHelpers.ColumnString of its column number, which is the first
                        // column plus the offset.
                        string header = "Column " + ReferenceHelpers.ColumnString(firstRange.Column + ci);
                        AttachmentsRangeCols.Add(header);
                    }
                }
            }
        }

        /// <summary>
        /// Setting this from the dialog only updates the index. UpdateFormula turns it into a cell
        /// address when the formula is rebuilt.
        /// </summary>
        public int ContentTypeIndex {
            get { return _ContentTypeIndex; }
            set {
                _ContentTypeIndex = value;
                RaisePropertyChanged(nameof(ContentTypeIndex));
            }
        }

        public int FilenameIndex {
            get { return _FilenameIndex; }
            set {
                _FilenameIndex = value;
                RaisePropertyChanged(nameof(FilenameIndex));
            }
        }

        /// <summary>
        /// Every Replace element at any depth below the Repeat element becomes a RepeatField of the
        /// item, in document order, including ones inside nested repeats. A missing tag throws with
        /// its line number, like FindTagsRecursive.
        /// </summary>
        private void GetRepeatFields(XElement node, RepeatItem item)
        {
            XNamespace templateNs = "http://www.prilanex.com/xml-transform";
            var replaceAttrName = templateNs + "Replace";
            Queue<XElement> variables = new Queue<XElement>(node.Descendants(replaceAttrName).ToArray());
            foreach (XElement element in variables)
            {
                var repeatField = new RepeatField(item);
                XAttribute tagAttr = element.Attribute("tag");
                if (tagAttr == null)
                {
                    int lineNumber = ((IXmlLineInfo)element).LineNumber;
                    throw new Exception(FormattableString.Invariant($"Missing 'tag' attribute in the line '{lineNumber}' in sk:Replace."));
                }
                repeatField.RepeatFieldName = tagAttr.Value;
                item.RepeatFields.Add(repeatField);
            }
        }
    }
}
