/*
 * Base view model for add-in windows that drive Excel work. It keeps one Waiting flag, captures
 * the active cell as ReferenceCell when built on the main thread, and raises Canceled through
 * CancelCommand unless TryCancelOverride declines. TryPostOnMainThread queues work as an Excel
 * macro and reports back on the caller's dispatcher, where Waiting is cleared. OnLoaded attaches
 * the overlay to the window. OnClosed, for a window that is not a sub window, destroys the overlay
 * and the shared static CalculationHandler made by CreateHandler. GetEvaluatedValue evaluates
 * formula text through the Excel application.
 */
using PrilaNex.AppModel;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace PrilaNex.net
{
	internal abstract class WindowContext : PropertyChangedNotifier
	{
		#region Waiting

		public const string WaitingProperty = "Waiting";
		private bool _Waiting;

		#endregion

		#region Events

		private readonly SafeEvent<EventHandler, EventArgs> _Canceled;

		public event EventHandler Canceled
		{
			add { _Canceled.Subscribe(value); }
			remove { _Canceled.Unsubscribe(value); }
		}

		protected void RaiseCanceled()
		{
			_Canceled.Raise(EventArgs.Empty);
		}

		#endregion

		#region Properties

		public DelegateCommand CancelCommand { get; set; }

		public Microsoft.Office.Interop.Excel.Range ReferenceCell
		{
			get
			{
				return _ReferenceCell;
			}
			protected set
			{
				_ReferenceCell = value;
				RaisePropertyChanged("ReferenceCell");
			}
		}

		#endregion

		private Microsoft.Office.Interop.Excel.Range _ReferenceCell;

		#region Window

		public PrilaNexWindow GetWindow()
		{
			return _Window;
		}


		#endregion

		private PrilaNexWindow _Window;
		protected bool isSubWindow = false;
		 
		protected WindowContext()
		{
			_Canceled = new SafeEvent<EventHandler, EventArgs>(this);

			CancelCommand = new DelegateCommand(OnCancelCommandExecuted);

			// Excel COM objects are read only when the context is built on the main thread; on any
			// other thread ReferenceCell stays null.
			if (Thread.CurrentThread.ManagedThreadId == DispatchContext.MainThreadId)
				ReferenceCell = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveCell;
		}

		public static string getFormula(Microsoft.Office.Interop.Excel.Range formulaCell)
		{
			dynamic formula = formulaCell.Formula;
			// A formula with no parenthesis, such as "=Total", is tried as a defined name:
			// dropping the first character gives "Total". If the workbook has that name, its
			// RefersTo text is returned; any lookup failure keeps the original formula.
			if (!formula.Contains("(")) {
				try {
					Microsoft.Office.Interop.Excel.Name name = (formulaCell.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Names.Item(formula.Substring(1));
					if (name != null)
						formula = (string)name.RefersTo;

				} catch { }
			}
			return formula;
		}

		#region Waiting/IsBusy

		public bool Waiting
		{
			get
			{
				return _Waiting;
			}
			private set
			{
				_Waiting = value;
				RaisePropertyChanged(WaitingProperty);
			}
		}

		public void TryPostOnMainThread(Func<bool> action, bool isUIAction, Action onComplete = null)
		{
			// Only one queued operation runs at a time. A request made while Waiting is dropped,
			// and a message is shown only for UI-triggered actions.
			if (Waiting)
			{
				if (isUIAction)
					MessageBox.Show("Excel is busy in another operation!", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			Waiting = true;

			// Captured before queuing so that completion runs on the calling thread's dispatcher
			// rather than inside the Excel macro.
			Dispatcher wasDispatcher = Dispatcher.CurrentDispatcher;

			ExcelAsyncUtil.QueueAsMacro(() =>
			{
				bool success = false;
				try
				{
					success = action();
				}
				finally
				{
					// Posted from finally so Waiting is cleared even when action throws;
					// onComplete runs only if action returned true.
					wasDispatcher.BeginInvoke(new Action(() =>
					{
						Waiting = false;
						if (success && onComplete != null)
							onComplete();

					}));
				}
			});
		}

		#endregion

		#region LocalActivityInfo

		public static LocalActivityInfo GetCurrentActivityInfo()
		{
			return LocalActivityInfo.FromWorkbookPath(((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook.FullName);
		}

		#endregion

		#region Command methods

		private void OnCancelCommandExecuted(DelegateCommand command)
		{
			// Cancel is refused while a queued operation is still pending.
			if (Waiting)
			{
				MessageBox.Show("Excel is busy in another operation!", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			if (TryCancelOverride())
				RaiseCanceled();
		}

		/// <summary>
		/// Subclasses return false to veto cancellation, and Canceled is then not raised.
		/// </summary>
		protected virtual bool TryCancelOverride()
		{
			return true;
		}

		#endregion

		#region OnLoaded/OnClosed

		public virtual void OnLoaded(object sender, RoutedEventArgs e)
		{
			_Window = sender as PrilaNexWindow;

			// Overlay loading and window activation happen only on Excel's main thread.
			if (ExcelDnaUtil.IsMainThread)
			{
				OverlayLayer.Load();


				OverlayLayer.Current.AttachToWindow(_Window, true);

				_Window.Activate();
			}
		}

		public virtual void OnClosed()
		{
			// Sub windows skip teardown, leaving the overlay and the static Handler in place.
			if (!isSubWindow)
			{
				if (ExcelDnaUtil.IsMainThread)
					OverlayLayer.Current?.Destroy();

				DestroyHandler();
			}
		}

		#endregion

		public Action AfterCloseAction { get; protected set; }

		#region Message Handlers

		public virtual void OnMouseSelection(Area area)
		{

		}

		public virtual void OnMouseDoubleClick(int row, int col)
		{

		}

		#endregion

		#region Calc Handler

		/// <summary>
		/// One handler is shared by all contexts. CreateHandler builds it only when none exists and
		/// returns whether it did; DestroyHandler nulls it so a later call can build a new one.
		/// </summary>
		public static CalculationHandler Handler { get; private set; }

		static FunctionContextBase.FormulaPattern regionDownPattern = new FunctionContextBase.FormulaPattern("RegionDown.SK(@)", "RegionDown");
		static FunctionContextBase.FormulaPattern regionRightPattern = new FunctionContextBase.FormulaPattern("RegionRight.SK(@)", "RegionRight");
		static FunctionContextBase.FormulaPattern regionAcrossPattern = new FunctionContextBase.FormulaPattern("RegionAcross.SK(@)", "RegionAcross");

		protected static bool CreateHandler(bool load = false)
		{
			if (Handler == null)
			{
				if (load)
					Handler = new CalculationHandler(CalculationHandler._createAndLoad(new int[0], 0));
				else
					Handler = new CalculationHandler(CalculationHandler._create());

				return true;
			}
			else
				return false;
		}

		protected static void DestroyHandler()
		{
			if (Handler != null)
			{
				Handler._destroy();
				Handler = null;
			}
		}

		public object GetEvaluatedValue(string formulaText, out bool isNull, bool handleNulls = false)
		{
			isNull = false;

			var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;

			try
			{
				object value = app.Evaluate(formulaText);
				var intVal = value as int?;

				// An int result from Evaluate is treated as an error code and returned wrapped in
				// ErrorWrapper.
				if (intVal != null)
				{
					isNull = ((int)intVal).ToErrorType() == ErrorType.None;

					// With handleNulls set, a formula matching a Region pattern on the active
					// sheet is evaluated again as its matched range. That second call passes
					// handleNulls false, so the recursion is one level deep.
					if (isNull && handleNulls)
					{
						var currentSheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;

						if (currentSheet != null)
						{
							ReferenceHelpers.RangeReference rng;
							string leftFormula;
							bool isNotNull;

							if (regionDownPattern.MatchFormula(currentSheet.Name, formulaText, out rng, out leftFormula))
								return GetEvaluatedValue(rng.ToString(), out isNotNull, false);

							else if (regionRightPattern.MatchFormula(currentSheet.Name, formulaText, out rng, out leftFormula))
								return GetEvaluatedValue(rng.ToString(), out isNotNull, false);

							else if (regionAcrossPattern.MatchFormula(currentSheet.Name, formulaText, out rng, out leftFormula))
								return GetEvaluatedValue(rng.ToString(), out isNotNull, false);
						}
					}

					return new ErrorWrapper((int)intVal);
				}
				else
					return value;
			}
			catch
			{
				// Any failure during evaluation returns DBNull.Value instead of throwing.
				return DBNull.Value;
			}
		}

		#endregion
	}
}
