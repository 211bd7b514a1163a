/*
 * View-model objects for WPF binding, each raising change notifications through
 * PropertyChangedNotifier. Enforce carries push and pull switches, both on by default, and one
 * range for each, starting empty against the export context it keeps. RepeatedRange wraps one
 * range belonging to a RepeatData owner, and hands both the validation of edits and its own
 * removal to that owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;

namespace PrilaNex.net
{
    internal class Enforce : PropertyChangedNotifier
    {
        RefEditValue _PushRange;
        RefEditValue _PullRange;
        bool _Push = true;
        bool _Pull = true;
        ExportToExcelContext ExportContext;
        public Enforce(ExportToExcelContext exportContext)
        {
            ExportContext = exportContext;

            // Both ranges start as RefEditValue.Empty built from the same export context passed to
            // the constructor.
            _PushRange = RefEditValue.Empty(ExportContext);
            _PullRange = RefEditValue.Empty(ExportContext);
        }
        public bool Push
        {
            get => _Push;
            set
            {
                _Push = value;
                RaisePropertyChanged("Push");
            }
        }

        public bool Pull
        {
            get => _Pull;
            set
            {
                _Pull = value;
                RaisePropertyChanged("Pull");
            }
        }

        public RefEditValue PushRange
        {
            get => _PushRange;
            set
            {
                _PushRange = value;
                RaisePropertyChanged("PushRange");
            }
        }
        public RefEditValue PullRange
        {
            get => _PullRange;
            set
            {
                _PullRange = value;
                RaisePropertyChanged("PullRange");
            }
        }
    }

    internal class RepeatedRange : PropertyChangedNotifier
    {
        RepeatData Context;
        RefEditValue _RRange;
        bool _IsSelected;
        public RepeatedRange(RepeatData context, RefEditValue rangeValue)
        {
            Context = context;
            _RRange = rangeValue;

            _IsSelected = false;

            DeleteItem = new DelegateCommand(OnDeleteItemCommandExecuted);
            RaisePropertyChanged("RepeatedRanges");

        }
        public RefEditValue RRange
        {
            get => _RRange;
            set
            {
                string errorMessage;
                // The incoming value is rebuilt from its display text against the owning
                // RepeatData before the order check. If the check fails, the error text is shown
                // and the old range is kept.
                if (!Context.CheckRepeatedRangesOrder(this, RefEditValue.FromDisplayText(value.DisplayText, Context), out errorMessage))
                {
                    PrilaNexRibbon.ShowErrorMessage(errorMessage);
                }
                else
                {
                    _RRange = value;
                }
                // Notifications fire even when the edit is rejected, so a bound editor reads
                // RRange again and shows the kept value instead of the rejected text.
                RaisePropertyChanged("RRange");
                RaisePropertyChanged("RepeatedRanges");
            }
        }

        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                _IsSelected = value;
                RaisePropertyChanged("IsSelected");

            }
        }

        public DelegateCommand DeleteItem { get; private set; }
        /// <summary>
        /// Deletion goes to the owning RepeatData through RemoveRepeatedRange, passing this
        /// instance. The command argument is not used.
        /// </summary>
        private void OnDeleteItemCommandExecuted(DelegateCommand command)
        {
            Context.RemoveRepeatedRange(this);
        }
    }
}
