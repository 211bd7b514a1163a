/*
 * Lets the user choose how each status code that a formula cell's functions can produce is
 * reported: as its default, or as an error, warning, message or ignored, optionally with a custom
 * text. Setting FormulaCell reads the cell's formula and resolves a bare name to the text it
 * refers to. It then parses the formula through Handler to collect function names and lists the
 * codes that StatusCodes maps to them as MessageItem rows. The cell's stored info arguments at
 * positions 2 to 5 are read back to restore earlier choices, and accepting writes the choices into
 * those same positions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using EXL = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    class SuppressMessagesContext : WindowContext
    {
        /// <summary>
        /// Backing field; assigning through the property rebuilds Messages and Formula.
        /// </summary>
        RefEditValue _FormulaCell;

        public SuppressMessagesContext()
            : base()
        {
            // This runs before the assignment below because the FormulaCell setter already parses
            // the formula through Handler.
            CreateHandler(false);
            FormulaCell = RefEditValue.FromRange(ReferenceCell, this, true, true);
            AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
            AddNewCodeCommand = new DelegateCommand(OnAddNewCodeCommandExecuted);
        }

        /// <summary>
        /// One row per status code: the looked-up description, how it is reported, and an optional
        /// replacement text.
        /// </summary>
        public class MessageItem : PropertyChangedNotifier
        {
            public MessageItem(int statusCode, string message)
            {
                StatusCode = statusCode;
                Description = message;
            }

            public int StatusCode { get; }
            public string Description { get; }

            private string _CustomMessage;
            public string CustomMessage
            {
                get
                {
                    return _CustomMessage;
                }
                set
                {
                    // IsCustomized is computed from this value, so bound views are told it changed
                    // too.
                    _CustomMessage = value;
                    RaisePropertyChanged("CustomMessage");
                    RaisePropertyChanged("IsCustomized");
                }
            }

            /// <summary>
            /// Fixed text shown beside a row once IsCustomMessageError is set by WriteCodes.
            /// </summary>
            public string CustomMessageError
            {
                get
                {
                    return "Error message is required.";
                }
            }

            private bool _IsCustomMessageError;
            public bool IsCustomMessageError
            {
                get
                {
                    return _IsCustomMessageError;
                }
                set
                {
                    _IsCustomMessageError = value;
                    RaisePropertyChanged("IsCustomMessageError");
                }
            }

            /// <summary>
            /// Rows left at "Default" are skipped by WriteCodes, so they are never written to the
            /// cell.
            /// </summary>
            private string _ReportAs = "Default";
            public string ReportAs
            {
                get
                {
                    return _ReportAs;
                }
                set
                {
                    _ReportAs = value;
                    RaisePropertyChanged("ReportAs");
                    RaisePropertyChanged("IsCustomized");
                }
            }

            public bool IsCustomized
            {
                get
                {
                    // For example, ReportAs "Default" with CustomMessage "Out of range" still
                    // counts as customized, while "Default" with an empty message does not.
                    return _ReportAs != "Default" || !string.IsNullOrEmpty(_CustomMessage);
                }
            }

            /// <summary>
            /// Static, so every row binds to the same list of choices.
            /// </summary>
            static List<string> _ReportAsValues = new List<string>() { "Default", "Error", "Warning", "Message", "Ignore" };
            public List<string> ReportAsValues
            {
                get
                {
                    return _ReportAsValues;
                }
            }
        }

        /// <summary>
        /// Codes from the formula's functions come first in lookup order; codes found only in
        /// stored lists or added by hand are inserted at the top.
        /// </summary>
        public ObservableCollection<MessageItem> Messages { get; } = new ObservableCollection<MessageItem>();

        public RefEditValue FormulaCell
        {
            get
            {
                return _FormulaCell;
            }
            set
            {
                _FormulaCell = value;
                // Rows from a previously selected cell are dropped before the new cell is read.
                Messages.Clear();
                var cell = _FormulaCell.EvaluatedValue as EXL.Range;
                if (cell != null)
                {
                    this.Formula = CalculationHelper.GetSingleCellFormula(cell);
                    if (!Formula.Contains("("))
                    {
                        // Could just a reference name
                        try
                        {
                            // Substring(1) drops the formula's first character before the workbook
                            // name lookup; if the lookup throws, the catch leaves Formula as it
                            // was read.
                            var name = (cell.Worksheet.Parent as EXL.Workbook).Names.Item(Formula.Substring(1), Type.Missing, Type.Missing);
                            if (name != null)
                            {
                                Formula = (string)name.RefersTo;
                            }
                        }
                        catch
                        {
                             // may not be a valid name, may need to handle a "range" local to a sheet
                        }
                    }
                    if (!string.IsNullOrEmpty(Formula))
                    {
                        var rootNodePtr = Handler._parseFormula(Formula, 1, 0, 0, null, Area.Empty());
                        var funcs = new List<string>();
                        GetFunctionNames(rootNodePtr, funcs);
                        // Each distinct function contributes its code-to-text map, or an empty one
                        // if StatusCodes has no entry; Distinct then removes pairs repeated with
                        // the same code and text.
                        foreach (var kvp in funcs.Distinct().SelectMany(func => StatusCodes.ByFunction.TryGetValue(func, out var m) ? m : new Dictionary<int, string>()).Distinct())
                        {
                            var msg = new MessageItem(kvp.Key, kvp.Value);
                            Messages.Add(msg);
                        }
                        // Keyed by code so that ReadCodes can update existing rows and register
                        // the new ones it creates.
                        var messageDict = Messages.ToDictionary(m => m.StatusCode);
                        this.infoArgs = FunctionContextBase.GetFormulaInfoArgs(cell);
                        // Lists are read in this order, so a code that appears in several lists
                        // ends with the last one, and Error wins over the others.
                        ReadCodes(infoArgs?.ElementAtOrDefault(2), "Ignore", messageDict);
                        ReadCodes(infoArgs?.ElementAtOrDefault(3), "Message", messageDict);
                        ReadCodes(infoArgs?.ElementAtOrDefault(4), "Warning", messageDict);
                        ReadCodes(infoArgs?.ElementAtOrDefault(5), "Error", messageDict);
                    }
                }
                else
                {
                    this.Formula = null;
                }
                this.RaisePropertyChanged("Formula");
                this.RaisePropertyChanged("FormulaCell");
            }
        }

        public string Formula { get; private set; }

        /// <summary>
        /// Parses one stored list such as ErrorCodes.SK(12,"30:Bad input") and marks each listed
        /// code with reportAs; text without the matching prefix and closing parenthesis is ignored.
        /// </summary>
        private void ReadCodes(string arg, string reportAs, Dictionary<int, MessageItem> messageDict)
        {
            if (string.IsNullOrEmpty(arg))
            {
                return;
            }
            var prefix = reportAs + "Codes.SK(";
            if (arg.StartsWith(prefix) && arg.EndsWith(")"))
            {
                // With the prefix "ErrorCodes.SK(" (14 characters), this keeps everything between
                // it and the final ")", here 12,"30:Bad input".
                var codesListText = arg.Substring(prefix.Length, arg.Length - prefix.Length - 1);
                var codes = AppModel.StringUtils.SplitCSV(codesListText, ',');
                foreach (var code in codes)
                {
                    MessageItem msg;
                    int statusCode;
                    string statusMessage = string.Empty;
                    // Accepts either a bare integer, which leaves statusMessage empty and clears
                    // any custom text, or a quoted "code:text" pair split at its first colon;
                    // entries that fit neither form are skipped.
                    if (int.TryParse(code, out statusCode) || (code.StartsWith("\"") && code.EndsWith("\"") && AppModel.StringUtils.SplitByFirst(code.Substring(1, code.Length - 2), ':', out var statusCodeText, out statusMessage) && int.TryParse(statusCodeText, out statusCode)))
                    {
                        if (messageDict.TryGetValue(statusCode, out msg))
                        {
                            msg.ReportAs = reportAs;
                            msg.CustomMessage = statusMessage;
                        }
                        else
                        {
                            // A code that StatusCodes does not know gets a null description, so
                            // WriteCodes will require a custom message for it.
                            StatusCodes.ByCode.TryGetValue(statusCode, out var statusMsg);
                            msg = new MessageItem(statusCode, statusMsg);
                            msg.ReportAs = reportAs;
                            msg.CustomMessage = statusMessage;
                            messageDict[statusCode] = msg;
                            Messages.Insert(0, msg);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends the name of every function-call node reached from formulaNodePtr, depth first;
        /// any other node type ends the descent at that node.
        /// </summary>
        void GetFunctionNames(IntPtr formulaNodePtr, List<string> functions)
        {
            var funcName = Handler._formulaNodeHeader(formulaNodePtr);
            if (Handler._formulaNodeType(formulaNodePtr) == FormulaNodeType.FunctionCall)
            {
                functions.Add(funcName);
                var childCount = Handler._formulaNodeChildrenCount(formulaNodePtr);
                // The array is sized from the child count and then filled by Handler; null entries
                // are skipped below.
                IntPtr[] children = new IntPtr[childCount];
                Handler._formulaNodeChildren(formulaNodePtr, children);
                foreach (var childp in children)
                {
                    if (childp != IntPtr.Zero)
                    {
                        GetFunctionNames(childp, functions);
                    }
                }
            }
        }

        public string NewCodeText { get; set; }
        public DelegateCommand AddNewCodeCommand { get; }
        /// <summary>
        /// Adds a row for a hand-typed code; non-numeric text and codes already listed are ignored.
        /// The new row starts at "Default", so it is only written once its ReportAs changes.
        /// </summary>
        private void OnAddNewCodeCommandExecuted(DelegateCommand command)
        {
            int code;
            if (!int.TryParse(NewCodeText, out code) ||
                Messages.Select(msg => msg.StatusCode).Contains(code))
            {
                return;
            }
            StatusCodes.ByCode.TryGetValue(code, out var msgText);
            MessageItem msg = new MessageItem(code, msgText);
            Messages.Insert(0, msg);
        }

        public DelegateCommand AcceptCommand { get; }
        private void OnAcceptCommandExecuted(DelegateCommand command)
        {
            if (string.IsNullOrEmpty(Formula))
            {
                return;
            }

            // Only the first two stored arguments are kept, so a category that now has no rows
            // loses its old list.
            var args = new List<string>();
            if (infoArgs != null)
            {
                args.AddRange(infoArgs);
            }
            if (args.Count > 2)
            {
                args.RemoveRange(2, args.Count - 2);
            }

            // WriteCodes sets this flag when a row without a description has no custom message; in
            // that case nothing is written and the window stays open.
            SkipUpdate = false;
            WriteCodes("Ignore", args, 2);
            WriteCodes("Message", args, 3);
            WriteCodes("Warning", args, 4);
            WriteCodes("Error", args, 5);

            if (SkipUpdate)
            {
                return;
            }
            // Writes the rebuilt argument list back to the cell, then raises the cancel event,
            // which is also used on success.
            FunctionContextBase.UpdateFormulaInfoName(FormulaCell.EvaluatedValue as EXL.Range, false, false, args.ToArray());
            RaiseCanceled();
        }

        /// <summary>
        /// Builds reportAs + "Codes.SK(...)" from the rows with that ReportAs and stores it at
        /// args[index]; with no such rows, args is left untouched.
        /// </summary>
        private void WriteCodes(string reportAs, List<string> args, int index)
        {
            var sb = new System.Text.StringBuilder(reportAs + "Codes.SK(");
            bool isEmpty = true;
            foreach (var msg in Messages.Where(m => m.ReportAs == reportAs))
            {
                if (string.IsNullOrEmpty(msg.Description))
                {
                    if (string.IsNullOrEmpty(msg.CustomMessage))
                    {
                        SkipUpdate = true;
                    }
                    // Recomputed on every accept, so the error mark clears once a message has been
                    // entered.
                    msg.IsCustomMessageError = string.IsNullOrEmpty(msg.CustomMessage);
                }
                if (!isEmpty)
                {
                    sb.Append(",");
                }
                if (string.IsNullOrEmpty(msg.CustomMessage))
                {
                    sb.Append(msg.StatusCode);
                }
                else
                {
                    // A custom text is written as a quoted "code:text" pair, the form that
                    // ReadCodes parses back.
                    sb.Append(AppModel.StringUtils.AsQuoted($"{msg.StatusCode}:{msg.CustomMessage}"));
                }
                isEmpty = false;
            }
            sb.Append(")");
            if (!isEmpty)
            {
                // Fills any gap with empty entries; for example, if only Warning has rows and args
                // holds 2 entries, indices 2 and 3 become empty and the list goes to index 4.
                while (args.Count <= index)
                {
                    args.Add(string.Empty);
                }
                args[index] = sb.ToString();
            }
        }
        /// <summary>
        /// Set by WriteCodes when a required custom message is missing; reset at the start of each
        /// accept.
        /// </summary>
        bool SkipUpdate;
        /// <summary>
        /// Info arguments read from the cell in the FormulaCell setter; positions 2 to 5 hold the
        /// code lists and the rest are passed through on accept.
        /// </summary>
        string[] infoArgs;
    }
}
