using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the defined-function windows (ribbon: view, edit definition, export): the
    /// functions the engine finds defined in the active workbook (DefineFunction.SK), the one
    /// whose cell is the active cell, and the accept that updates its definition or exports
    /// the workbook's functions to a library folder.
    /// </summary>
    internal class DefFuncContext : WindowContext
    {
        /// <summary>The add-in's calculate macro, run after a formula is written.</summary>
        public const string PrilaNexDefaultMacro = "PrilaNex.Run";

        public DefFuncContext(bool createNew, DefFuncWindowType type)
        {
            Type = type;
            this.createNew = createNew;
            AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
            Load();
        }

        readonly bool createNew;

        public DefFuncWindowType Type { get; private set; }

        /// <summary>The defined functions of the active workbook.</summary>
        public List<DefFuncInfo> Functions { get; private set; } = new List<DefFuncInfo>();

        /// <summary>The function defined at the active cell, or null.</summary>
        public DefFuncInfo Function { get; private set; }

        /// <summary>No function is defined at the active cell (or a new one was asked for).</summary>
        public bool IsNewFunction => createNew || Function == null;

        public bool Accepted { get; private set; }

        string _Formula;
        /// <summary>The definition's formula (EditDefinition).</summary>
        public string Formula
        {
            get { return _Formula; }
            set { _Formula = value; RaisePropertyChanged(nameof(Formula)); }
        }

        string _ExportFolder;
        /// <summary>The library folder the functions are exported to (Export).</summary>
        public string ExportFolder
        {
            get { return _ExportFolder; }
            set { _ExportFolder = value; RaisePropertyChanged(nameof(ExportFolder)); }
        }

        public DelegateCommand AcceptCommand { get; private set; }

        void Load()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var book = app.ActiveWorkbook;
            if (ReferenceCell == null)
                ReferenceCell = app.ActiveCell;
            Functions.Clear();
            Function = null;
            int count = DefFuncManager._getLocalFunctionCount(book.FullName, out IntPtr libraryFunction);
            var pointers = new IntPtr[count];
            if (count > 0)
                DefFuncManager._getLocalFunctions(book.FullName, pointers);
            foreach (var pointer in pointers.Where(p => p != IntPtr.Zero))
            {
                var info = new DefFuncInfo(pointer);
                Functions.Add(info);
                string sheet = info._cell(out int row, out int col);
                if (ReferenceCell != null && sheet == ReferenceCell.Worksheet.Name && row + 1 == ReferenceCell.Row && col + 1 == ReferenceCell.Column)
                    Function = info;
            }
            // The library workbook's own function counts as the one at hand when the cell holds none.
            if (Function == null && libraryFunction != IntPtr.Zero)
                Function = Functions.FirstOrDefault(f => f.Ptr == libraryFunction) ?? new DefFuncInfo(libraryFunction);
            if (Function != null)
                _Formula = ReferenceCell?.Formula as string;
            if (string.IsNullOrEmpty(_ExportFolder) && !string.IsNullOrEmpty(book.Path))
                _ExportFolder = book.Path;
            RaisePropertyChanged(nameof(Functions));
            RaisePropertyChanged(nameof(Function));
            RaisePropertyChanged(nameof(IsNewFunction));
        }

        /// <summary>
        /// Reads the functions again after a calculation. saveWorkingState keeps the folder and
        /// formula being edited.
        /// </summary>
        public void Refresh(bool saveWorkingState)
        {
            string folder = _ExportFolder, formula = _Formula;
            Load();
            if (saveWorkingState)
            {
                _ExportFolder = folder ?? _ExportFolder;
                _Formula = formula ?? _Formula;
            }
        }

        void OnAcceptCommandExecuted(DelegateCommand command)
        {
            switch (Type)
            {
                case DefFuncWindowType.EditDefinition:
                    if (Function == null || string.IsNullOrEmpty(_Formula)) return;
                    string sheet = Function._cell(out int row, out int col);
                    DefFuncManager._updateDefinedFunction(sheet, row, col, _Formula);
                    break;
                case DefFuncWindowType.Export:
                    if (string.IsNullOrEmpty(_ExportFolder) || Functions.Count == 0) return;
                    Directory.CreateDirectory(_ExportFolder);
                    var book = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                    var pointers = Functions.Select(f => f.Ptr).ToArray();
                    DefFuncManager._saveFunctions(_ExportFolder, pointers, pointers.Length, book.FullName, 0, PrilaNexDefaultMacro, 0);
                    break;
            }
            Accepted = true;
            RaiseCanceled();
        }
    }
}
