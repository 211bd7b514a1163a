/*
 * Backs the calculation log window for one CalculationLog by wrapping the log's entries in a
 * collection view, mirroring the log's progress and status as notifying properties, and linking
 * entries to cells on the sheet. While a run is in progress, a one-second dispatcher timer polls
 * the log and forwards any stop request. When the log raises CalculationComplete or PauseCalcLog,
 * Cleanup stops the timer, stores the window position in the log and detaches the handlers. A
 * shared ignore flag keeps selection changes made by this class from feeding back into it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    internal class CalcLogContext : WindowContext
    {
        /// <summary>
        /// Exists only if the run was still calculating at construction, and Cleanup stops and
        /// nulls it.
        /// </summary>
        DispatcherTimer timer;
        bool selectionChangedSubscribed;
        /// <summary>
        /// Set while this class itself selects a sheet cell or moves the current entry, so the
        /// selection event this causes is dropped instead of echoing back.
        /// </summary>
        bool ignore = false;

        public const string CalculationTimeProperty = "CalculationTime";
        public const string CurrentCellProperty = "CurrentCell";
        public const string ProgressProperty = "Progress";
        public const string CompleteCellsProperty = "CompleteCells";
        public const string TotalCellsProperty = "TotalCells";
        public const string TitleProperty = "Title";
        string _Title;
        public const string CalcStatusProperty = "CalcStatus";
        string _CalcStatus;
        /// <summary>
        /// Latched by the stop command and cleared by Cleanup. While it is set, each timer tick
        /// repeats the cancellation request.
        /// </summary>
        bool cancellationRequested;
        public const string IsCompleteProperty = "IsComplete";
        bool _IsComplete;
        /// <summary>
        /// Completed by the message box callback in ConfirmDbTransaction, with a new source made on
        /// each call.
        /// </summary>
        TaskCompletionSource<bool> tcs;

        public CalcLogContext(CalculationLog log)
        {
            _IsComplete = !log.IsCalculating;
            Log = log;
            StopCalculationCommand = new DelegateCommand(OnStopCalculationCommandExecuted);
            DiagnoseCommand = new DelegateCommand(OnDiagnoseCommandExecuted);

            // Enabled before the view is created so that the view can follow changes made on other
            // threads.
            DispatchContext.EnableThreadSafeCollection(log.LogEntries);
            LogEntries = new ListCollectionView(log.LogEntries);
            log.LogEntries.CollectionChanged += LogEntries_CollectionChanged;
            log.CalculationComplete += log_CalculationComplete;
            log.PauseCalcLog += log_KillCalcLog;
            SetTitle();
            // Sheet selection tracking is attached only when the log is already complete at this
            // point, so a run that finishes later leaves it detached.
            if (IsComplete)
            {
                SubscribeSheetSelectionChanged();
            }
            else
            {
                timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
                    timer_Tick, Dispatcher.CurrentDispatcher);
                timer.Start();
            }
        }

        public CalcLogWindow Window { get; set; }

        /// <summary>
        /// Polls the log: GetProgress refreshes its counters, then each bound property is raised so
        /// the window rereads its value from Log.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            if (!IsComplete)
            {
                if (cancellationRequested)
                {
                    Log.RequestCancellation();
                }
                Log.GetProgress();
                CalcStatus = Log.Status + "...";
                RaisePropertyChanged(CurrentCellProperty);
                RaisePropertyChanged(ProgressProperty);
                RaisePropertyChanged(CompleteCellsProperty);
                RaisePropertyChanged(TotalCellsProperty);
                RaisePropertyChanged(CalculationTimeProperty);
            }
        }

        void SubscribeSheetSelectionChanged()
        {
            selectionChangedSubscribed = true;
            ExcelEventHandlers.SheetSelectionChanged += OnSheetSelectionChanged;
        }

        public override void OnClosed()
        {
            base.OnClosed();
            if (selectionChangedSubscribed)
            {
                ExcelEventHandlers.SheetSelectionChanged -= OnSheetSelectionChanged;
            }
        }

        /// <summary>
        /// Activates the named sheet in this workbook, found by file name, and then selects the
        /// cell. Any failure, such as a missing sheet or bad address, is swallowed, and ignore is
        /// cleared afterwards in either case.
        /// </summary>
        public void SelectCellOnSheet(string sheetName, string cell)
        {
            if (ignore) return;
            try
            {
                var fileName = Path.GetFileName(WorkbookName);
                var sheet = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Workbooks[fileName].Worksheets[sheetName] as Worksheet;
                ignore = true;
                sheet.Select();
                sheet.Range[cell].Select();
            }
            catch { }
            ignore = false;
        }

        /// <summary>
        /// Reads the new selection as a relative A1 address and, on the view's dispatcher, makes
        /// current the first entry whose sheet name and address match exactly.
        /// </summary>
        void OnSheetSelectionChanged(object Sh, Range Target)
        {
            if (ignore) return;
            var sheet = Sh as Worksheet;
            if (sheet == null) return;
            string sheetName = sheet.Name;

            string address = Target.Address[false, false, XlReferenceStyle.xlA1];
            LogEntries.Dispatcher.BeginInvoke(new Action(() =>
            {
                var entry = Log.LogEntries.Where(
                    e => e.CellSheet == sheetName && e.CellAddress == address).FirstOrDefault();
                if (entry != null)
                {
                    ignore = true;
                    LogEntries.MoveCurrentTo(entry);
                    ignore = false;
                }
            }));
        }

        void LogEntries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            LogEntriesChanged?.Invoke(this, EventArgs.Empty);
            RaisePropertyChanged(CalculationTimeProperty);
        }

        public event EventHandler LogEntriesChanged;

        /// <summary>
        /// For a run that reached its end, errors are reported first, then warnings, then success,
        /// each noting a rolled-back database transaction where it applies. A run that did not
        /// reach its end is reported as a severe failure.
        /// </summary>
        void SetTitle()
        {
            string fileName = Path.GetFileName(Log.WorkbookName);
            if (IsComplete)
            {
                if (Log.RunCompleted)
                {
                    Title = "Error Log : " + fileName;
                    if (Log.ErrorsExist)
                    {
                        CalcStatus = "Failed with error(s). No outputs generated.";
                    }
                    else if (Log.WarningsExist)
                    {
                        CalcStatus = "Succeeded with warnings." + (Log.DbTransactionRolledBack ? " No database changes." : "");
                    }
                    else
                    {
                        CalcStatus = "Succeeded" + (Log.DbTransactionRolledBack ? ". No database changes." : "");
                    }
                }
                else
                {
                    Title = "Error Log : " + fileName;
                    CalcStatus = "Failed with severe error. No outputs generated.";
                }
            }
            else
            {
                Title = "Calculating " + fileName;
                CalcStatus = "Started...";
            }
        }

        /// <summary>
        /// Reads Window's position into the log, so Window must be set before completion or a pause
        /// arrives. Unhooking the log events here stops the log from calling back into this context
        /// again.
        /// </summary>
        void Cleanup()
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Tick -= timer_Tick;
            }
            cancellationRequested = false;
            timer = null;
            Log.Left = Window.Left;
            Log.Top = Window.Top;
            Log.CalculationComplete -= log_CalculationComplete;
            Log.LogEntries.CollectionChanged -= LogEntries_CollectionChanged;
            Log.PauseCalcLog -= log_KillCalcLog;
        }

        /// <summary>
        /// A pause tears down the same way as completion but leaves IsComplete false and the title
        /// unchanged.
        /// </summary>
        void log_KillCalcLog(object sender, EventArgs e)
        {
            Cleanup();
            RaiseCanceled();
        }

        void log_CalculationComplete(object sender, EventArgs e)
        {
            // Set before Cleanup and the notifications so that handlers reading IsComplete see the
            // finished state.
            _IsComplete = true;
            Cleanup();
            RaisePropertyChanged(IsCompleteProperty);
            RaisePropertyChanged(CalculationTimeProperty);
            SetTitle();
            RaiseCanceled();
            if (!Log.RunCompleted || Log.LogEntries.Count != 0)
            // Only show the log if it was terminated with a severe error or the log is non-empty
            {
                // The log is opened only when PrilaNexWindow has no current dialog.
                TryPostOnMainThread(() =>
                {
                    if (PrilaNexWindow.CurrentDialog == null)
                    {
                        CalculationHelper.ShowCalculationLog();
                    }
                    return true;
                }, false, null);
            }
        }

        public CalculationLog Log { get; private set; }

        public string WorkbookName { get { return Log.WorkbookName; } }

        public ListCollectionView LogEntries { get; private set; }

        public string CalculationTime { get { return Log.CalculationTime; } }

        public string CurrentCell { get { return Log.CurrentCell; } }

        public double Progress { get { return Log.Progress; } }

        public int CompleteCells { get { return Log.CompleteCells; } }

        public int TotalCells { get { return Log.TotalCells; } }

        public string Title
        {
            get
            {
                return _Title;
            }
            private set
            {
                _Title = value;
                RaisePropertyChanged(TitleProperty);
            }
        }

        public string CalcStatus
        {
            get
            {
                return _CalcStatus;
            }
            private set
            {
                _CalcStatus = value;
                RaisePropertyChanged(CalcStatusProperty);
            }
        }

        public DelegateCommand StopCalculationCommand { get; private set; }

        /// <summary>
        /// Does nothing once the run is complete. Otherwise the request is sent now and repeated on
        /// each timer tick.
        /// </summary>
        void OnStopCalculationCommandExecuted(DelegateCommand command)
        {
            if (IsComplete) return;
            cancellationRequested = true;
            Log.RequestCancellation();
        }

        public DelegateCommand DiagnoseCommand { get; private set; }

        void OnDiagnoseCommandExecuted(DelegateCommand command)
        {
            Log.Diagnose();
        }

        /// <summary>
        /// Returns true only once the run is complete, and false while it is still calculating.
        /// </summary>
        protected override bool TryCancelOverride()
        {
            return IsComplete;
        }

        public bool IsComplete => _IsComplete;

        /// <summary>
        /// Maps a mouse-chosen area to its top-left cell on the active sheet and makes the first
        /// entry for that cell current, comparing sheet names without regard to case.
        /// </summary>
        public override void OnMouseSelection(Area area)
        {
            int row0 = area.StartRow;
            int col0 = area.StartCol;
            var sheet = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveSheet as Worksheet;
            if (sheet == null) return;
            string sheetName = sheet.Name;
            LogEntries.Dispatcher.BeginInvoke(new Action(() =>
            {
                var entry = Log.LogEntries.Where(
                    e =>
                    {
                        // Each entry address is parsed into 1-based numbers, one more than the
                        // zero-based area's. The two limits passed in are the largest row and
                        // column numbers of a sheet.
                        RefCell.ParseCellReference(e.CellAddress, out string unused, out int row, out int col,
                            out bool absRow, out bool absCol, 1048576, 16384);
                        return CalculationHelper.CaseInsensitiveComparer.Equals(e.CellSheet, sheetName) && row == row0 + 1 && col == col0 + 1;
                    }).FirstOrDefault();
                if (entry != null)
                {
                    ignore = true;
                    LogEntries.MoveCurrentTo(entry);
                    ignore = false;
                }
            }));
        }

        /// <summary>
        /// Shows an OK/Cancel confirmation on the window's dispatcher and returns a task that
        /// completes with true only when OK is chosen.
        /// </summary>
        public Task<bool> ConfirmDbTransaction()
        {
            tcs = new TaskCompletionSource<bool>();
            Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool appliedOk = System.Windows.MessageBox.Show(Window, "Are you sure you want to commit the transaction?",
                        "PrilaNex", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Exclamation) ==
                        MessageBoxResult.OK;
                tcs.SetResult(appliedOk);
            }));
            return tcs.Task;
        }
    }
}
