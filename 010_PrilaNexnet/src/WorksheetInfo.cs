/*
 * Bindable row model for one worksheet: it holds a selection flag, a visibility flag and four
 * RefEditValue settings, and raises change notifications through PropertyChangedNotifier. OldSheet
 * and NewSheet are plain auto-properties with no notification.
 */
using System;
using Microsoft.Win32;

using PrilaNex.AppModel;

namespace PrilaNex.net
{
	internal class WorksheetInfo : PropertyChangedNotifier
	{
		public const string IsCheckedProperty = "IsChecked";

		private bool _IsChecked;
		private bool _IsVisible;
		private RefEditValue _Condition;
		private RefEditValue _Protect;
		private RefEditValue _FooterRows;
		private RefEditValue _FooterCols;

		public String OldSheet { get; set; }
		public String NewSheet { get; set; }

		public bool IsChecked
		{
			get { return _IsChecked; }
			set
			{
				// Notifies only on a real change, unlike the other setters, which always raise.
				if (_IsChecked != value)
				{
					_IsChecked = value;
					RaisePropertyChanged(IsCheckedProperty);
				}
			}
		}

		public bool IsVisible {
			get { return _IsVisible; }
			set {
				_IsVisible = value;
				// These literal names must match the property names, or bindings will not refresh.
				RaisePropertyChanged("IsVisible");
			}
		}

		public RefEditValue Condition {
			get { return _Condition; }
			set {
				_Condition = value;
				RaisePropertyChanged("Condition");
			}
		}
		public RefEditValue Protect {
			get { return _Protect; }
			set {
				_Protect = value;
				RaisePropertyChanged("Protect");
			}
		}
		public RefEditValue FooterRows {
			get { return _FooterRows; }
			set {
				_FooterRows = value;
				RaisePropertyChanged("FooterRows");
			}
		}
		public RefEditValue FooterCols {
			get { return _FooterCols; }
			set {
				_FooterCols = value;
				RaisePropertyChanged("FooterCols");
			}
		}
	}
}
