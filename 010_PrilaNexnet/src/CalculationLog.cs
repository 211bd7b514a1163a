/*
 * Collects the messages produced during a calculation run, records whether errors or warnings
 * appeared, and reports progress and elapsed time. The constructor wraps the native handler and
 * listener addresses and reads every sheet id and name into sheetNames once, so later log entries
 * and progress polls can turn a sheet id into a name. AddLogEntry buffers entries in tempList and
 * moves them into the observable list only when more than 300 ms have passed since the last move.
 * RaiseCalculationComplete and RaisePauseCalcLog flush the buffer before raising their events.
 * After completion the listener is dropped, so GetProgress and RequestCancellation then do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    /// <summary>
    /// Represents the calculation log for a particular tool run 
    /// </summary>
    /// 
    internal class CalculationLog
    {
        #region Public properties and constructor
        // Name of the workbook for which the log has been generated
        public string WorkbookName { get; set; }

        // True if the calculation is still ongoing (i.e. not been cancelled / completed)
        public bool IsCalculating { get; private set; }

        // Whether any errors / warnings exist in the log
        // You shouldn't need to perform any iterations to check if these exist
        public bool WarningsExist { get; private set; }
        /// <summary>
        /// AddLogEntry sets these flags to true; nothing in this class resets them, not even Clear.
        /// </summary>
        public bool ErrorsExist { get; private set; }

        // Whether run went through to the end part
        public bool RunCompleted { get; private set;}
        
        // Set of log entries. This is constantly increasing with new messages 
        // until the process has completed
        public ReadOnlySafeObservableList<CalculationLogEntry> LogEntries { get; private set; }

        /// <summary>
        /// Keyed by file path and replaced as a whole by LoadFileIOLog.
        /// </summary>
        public Dictionary<string, List<FileIOEntry>> FileIOLog { get; set; } = new Dictionary<string, List<FileIOEntry>>();

        /// <summary>
        /// Reused by AddLogEntry for every address it builds.
        /// </summary>
        private StringBuilder scratch = new StringBuilder();
        /// <summary>
        /// Filled once in the constructor; an id that is not here makes the indexer in AddLogEntry
        /// or GetProgress throw KeyNotFoundException.
        /// </summary>
        public Dictionary<IntPtr, string> sheetNames = new Dictionary<IntPtr, string>();

        /// <summary>
        /// The list that viewers see; entries reach it only through tempList.
        /// </summary>
        private SafeObservableList<CalculationLogEntry> logEntries = new SafeObservableList<CalculationLogEntry>();
        /// <summary>
        /// Buffer of entries not yet moved into logEntries.
        /// </summary>
        private List<CalculationLogEntry> tempList = new List<CalculationLogEntry>();
        private ProgressListener listener;
        private IntPtr handlerAddress;
        /// <summary>
        /// Time of the last flush; the default value means no entry has arrived yet.
        /// </summary>
        private DateTime throttle;
        /// <summary>
        /// Static, so it is shared by every log; RequestCancellation calls it after the listener
        /// has been asked to cancel.
        /// </summary>
        public static Action CancelAction;

        public CalculationLog(string workbookName, IntPtr handlerAddress, IntPtr listenerAddress, int sheetCount)
        {
            WorkbookName = workbookName;

            this.handlerAddress = handlerAddress;

            CalculationHandler cl = new CalculationHandler(handlerAddress);
            listener = new ProgressListener(listenerAddress);

            // The native call fills an array sized by sheetCount, and names are fetched by the
            // same index i, so ids and names are paired by position.
            IntPtr[] sheetIds = new IntPtr[sheetCount];
            cl._getSheetIds(sheetIds);
            for (int i = 0; i < sheetIds.Length; i++)
            {
                sheetNames[sheetIds[i]] = cl._getSheetName(i);
            }

            LogEntries = new ReadOnlySafeObservableList<CalculationLogEntry>(logEntries);
            _CalculationComplete = new SafeEvent<EventHandler, EventArgs>(this);
            _PauseCalcLog = new SafeEvent<EventHandler, EventArgs>(this);
            IsCalculating = true;
            // Starts true and becomes false only when an entry with a status code from 10001 to
            // 11000 is added.
            RunCompleted = true;
            startTime = DateTime.Now;
            // NaN marks that no window position has been set yet.
            Left = double.NaN;
            Top = double.NaN;
        }
        #endregion

        #region Log generation
        // Adds a new log entry each time the helper generates a message
        // Forms one part of the Dictionary of log entries per cell / object in Excel
        public void AddLogEntry(IntPtr sheetId, int row, int col, string message, int statusCode,
            StatusCategory category, int numOccurences)
        {
            CalculationLogEntry entry = new CalculationLogEntry();
            // A zero sheet id means the message is not tied to a cell, so CellSheet and
            // CellAddress stay null.
            if (sheetId != IntPtr.Zero)
            {
                entry.CellSheet = sheetNames[sheetId];
                entry.CellAddress = RowColToAddress(row, col, scratch);
            }
            entry.StatusCode = statusCode;
            entry.Category = category;
            entry.Message = new StructuredMessage(message).Format(StructuredMessageFormat.TEXT);
            entry.NumOccurences = numOccurences;
            if (numOccurences > 1)
            {
                // For example, 3 occurrences append "\r\n3 similar issues." to the formatted
                // message.
                entry.Message += FormattableString.Invariant($"\r\n{numOccurences} similar issues.");
            }
            scratch.Clear();

            if (category == StatusCategory.ERR)
            {
                ErrorsExist = true;
            }
            else if (category == StatusCategory.WARN)
            {
                WarningsExist = true;
            }
            // Both bounds are checked, so 10000 does not count but 11000 does.
            if (statusCode > 10000 && statusCode <= 11000)
            {
                RunCompleted = false;
            }

            tempList.Add(entry);
            // The first entry only starts the timer and stays buffered. If entries then arrive
            // every 100 ms, the ones at 100, 200 and 300 ms stay buffered because the test is
            // strictly greater than 300 ms, and the entry at 400 ms flushes all five and restarts
            // the timer. Any entries still buffered appear on completion or pause.
            if (throttle == default(DateTime))
            {
                throttle = DateTime.Now;
                return;
            }
            if (DateTime.Now - throttle > TimeSpan.FromMilliseconds(300))
            {
                if (tempList.Count > 0)
                {
                    logEntries.AddRange(tempList);
                    tempList.Clear();
                    throttle = DateTime.Now;
                }
            }

        }

        /// <summary>
        /// Turns a zero-based row and column into an A1-style address. For example, row 0 and
        /// column 27 give AppendCol(28), which builds "AB", then "1" is added, so the result is
        /// "AB1". The given builder is cleared first, so anything already in it is lost.
        /// </summary>
        public static string RowColToAddress(int row, int col, StringBuilder scratch)
        {
            scratch.Clear();
            AppendCol(scratch, col + 1);
            scratch.Append((row + 1).ToString(CultureInfo.InvariantCulture));

            return scratch.ToString();
        }

        /// <summary>
        /// Builds a base-26 column name with no zero digit. Each letter is inserted at the start
        /// position, so the name grows from the right. For 28, the first pass gives letter 1 ('B')
        /// and sets col to 1, and the second pass gives 'A', so the result is "AB". A column of 0
        /// or less appends nothing.
        /// </summary>
        private static void AppendCol(StringBuilder sb, int col)
        {
            int start = sb.Length;
            while (col > 0)
            {
                int letter = (col - 1) % 26;
                sb.Insert(start, (char)('A' + letter));
                col = (col - 1) / 26;
            }
        }
        #endregion

        #region Cancellation
        // Attempts to cancel the calculation process
        public void RequestCancellation()
        {
            // The listener is null once the calculation has completed, so neither the cancellation
            // request nor CancelAction runs then.
            if (listener != null)
            {
                listener._requestCancellation();
                if (CancelAction!= null)
                {
                    CancelAction();
                }
            }
        }

        // Exports calculation diagnostics
        public void Diagnose()
        {
            CalculationHandler cl = new CalculationHandler(handlerAddress);
            cl._exportDiagnostics();
            PrilaNexRibbon.ShowErrorMessage("Functionality currently not implemented in the addin!");
        }
        #endregion

        #region Calculation task progress
        public event EventHandler CalculationComplete
        {
            add
            {
                _CalculationComplete.Subscribe(value);
            }
            remove
            {
                _CalculationComplete.Unsubscribe(value);
            }
        }
        SafeEvent<EventHandler, EventArgs> _CalculationComplete;

        /// <summary>
        /// Calling this from this class ensures synchronisation
        /// </summary>
        public void RaiseCalculationComplete()
        {
            // Flushing first lets subscribers see every entry, including ones still held by the
            // throttle.
            AddPendingLogEntries();
            IsCalculating = false;
            // Dropping the listener makes later GetProgress and RequestCancellation calls do
            // nothing.
            listener = null;
            endTime = DateTime.Now;
            _CalculationComplete.Raise(EventArgs.Empty);
        }

        public event EventHandler PauseCalcLog
        {
            add
            {
                _PauseCalcLog.Subscribe(value);
            }
            remove
            {
                _PauseCalcLog.Unsubscribe(value);
            }
        }
        SafeEvent<EventHandler, EventArgs> _PauseCalcLog;

        /// <summary>
        /// Calling this from this class ensures synchronisation
        /// </summary>
        public void RaisePauseCalcLog()
        {
            // Flushes buffered entries, and sets pauseStartTime so CalculationTime stops counting
            // at this moment.
            AddPendingLogEntries();
            pauseStartTime = DateTime.Now;
            _PauseCalcLog.Raise(EventArgs.Empty);
        }

        void AddPendingLogEntries()
        {
            if (tempList.Count > 0)
            {
                logEntries.AddRange(tempList);
                tempList.Clear();
            }
        }

        /// <summary>
        /// SetPauseStart and SetPauseEnd supply the two times that CalculationTime uses to leave
        /// out the paused span.
        /// </summary>
        public void SetPauseStart()
        {
            pauseStartTime = DateTime.Now;
        }

        public void SetPauseEnd()
        {
            pauseEndTime = DateTime.Now;
        }

        // Clears all log entries and data
        public void Clear()
        {
            // Only the visible list is emptied; tempList, the flags, the times and FileIOLog are
            // left as they are.
            logEntries.Clear();
        }

        // Polls the listener for the current calculation progress
        public void GetProgress()
        {
            if (listener == null)
            {
                return;
            }
            IntPtr sheetId;
            int row, col, remainingCells, completedCells;
            CalcStatus calcStatus;
            listener._getProgress(out sheetId, out row, out col, out calcStatus, out remainingCells, out completedCells);
            Status = calcStatus;
            if (sheetId != IntPtr.Zero)
            {
                // Uses a fresh builder, so the shared scratch builder is not touched here.
                CurrentCell = sheetNames[sheetId] + "!" + RowColToAddress(row, col, new StringBuilder());
            }
            else
            {
                CurrentCell = string.Empty;
            }
            CompleteCells = completedCells;
            // The listener reports remaining and completed cells separately, so the total is their
            // sum.
            TotalCells = remainingCells + CompleteCells;
            // The percentage is clamped to 0–100. For example, 30 completed and 90 remaining give
            // a total of 120 and a progress of 25.
            Progress = Math.Max(0, Math.Min(100, 1.0 * CompleteCells / TotalCells * 100));
        }

        // Pollability for various properties
        CalcStatus status;
        public CalcStatus Status { get { return status; } private set {
                status = value;
            } }

        string currentCell;
        public string CurrentCell { get { return currentCell; } private set { currentCell = value; } }

        double progress;
        public double Progress { get { return progress; } private set { progress = value; } }

        int completeCells;
        public int CompleteCells { get { return completeCells; } private set { completeCells = value; }}

        int totalCells;
        public int TotalCells { get { return totalCells; } private set { totalCells = value; } }

        // Time for which calculation has been ongoing
        DateTime startTime;
        DateTime pauseStartTime;
        DateTime pauseEndTime;
        DateTime endTime;
        /// <summary>
        /// Elapsed time without the paused span. For example, a start at 10:00:00, a pause from
        /// 10:01:00 to 10:05:00 and an end at 10:06:30 give 1 m plus 1 m 30 s, shown as "2 m 30 s".
        /// While still running, the current time stands in for the end time.
        /// </summary>
        public string CalculationTime
        {
            get
            {
                TimeSpan delta;
                if (pauseStartTime == default(DateTime))
                {
                    // There were no "On pause" messages, simply the difference between calculation end and start
                    delta = (endTime == default(DateTime) ? DateTime.Now : endTime) - startTime;
                }
                else if (pauseEndTime == default(DateTime))
                {
                    // If "OnPause" script has been paused, just return pause start - start of calculation
                    delta = pauseStartTime - startTime;
                }
                else
                {
                    // If "OnPause" has been ended, return paused time taken away from end time
                    delta = (pauseStartTime - startTime) + ((endTime == default(DateTime) ? DateTime.Now : endTime) - pauseEndTime);
                }
                // The format depends on the size. An hour or more shows the hours component,
                // minutes and seconds. A minute or more shows minutes and seconds. Anything
                // shorter shows seconds with truncated tenths, so 4.25 s becomes "4.2 s".
                if (delta.TotalHours >= 1)
                {
                    return delta.ToString(@"h\ \h\ mm\ \m\ ss\s", CultureInfo.InvariantCulture);
                }
                else if (delta.TotalMinutes >= 1)
                {
                    return delta.ToString(@"m\ \m\ ss\ \s", CultureInfo.InvariantCulture);
                }
                else
                {
                    return delta.ToString(@"s\.f\ \s", CultureInfo.InvariantCulture);
                }
            }
        }
        #endregion

        #region Results from previous runs
        public bool DbTransactionRolledBack { get; set; }

        #endregion

        #region Left and Top (window position set on start of calculation)

        /// <summary>
        /// Left and Top hold NaN until something assigns a window position.
        /// </summary>
        public double Left {
            get; set;
        }

        public double Top {
            get; set;
        }
        #endregion

        #region File Input / outputs
        /// <summary>
        /// Creates a new handler wrapper on the stored address and replaces the whole FileIOLog
        /// dictionary with what it returns.
        /// </summary>
        public void LoadFileIOLog()
        {
            var cal = new CalculationHandler(handlerAddress);
            FileIOLog fL = new FileIOLog(cal);
            FileIOLog = fL.LoadFileIOEntries();
        }
        #endregion
    }

    /// <summary>
    /// Represents an entry in the calculation log. These entries can be easily updated while other
    /// data is being generated
    /// </summary>
    internal class CalculationLogEntry
    {       
        public string CellSheet { get; set; }

        public string CellAddress { get; set; }

        // Full log entry text
        public string Message { get; set; }

        // Status codes and descriptions
        public int StatusCode { get; set; }

        public StatusCategory Category { get; set; }

        public int NumOccurences { get; set; }

        /// <summary>
        /// Gives a light yellow background for warnings, light pink for errors, and white for
        /// information or any other category.
        /// </summary>
        public System.Windows.Media.Brush Background
        {
            get
            {
                if (Category == StatusCategory.INFO) return System.Windows.Media.Brushes.White;
                if (Category == StatusCategory.WARN) return System.Windows.Media.Brushes.LightYellow;
                if (Category == StatusCategory.ERR) return System.Windows.Media.Brushes.LightPink;
                else return System.Windows.Media.Brushes.White;
            }
        }

    }
}
