/*
 * Configures the export of database data into an archive file. The base context reads from the
 * PrilaNex source key, and the archive is the output. ArchivePath removes one pair of surrounding
 * double quotes from the value it is given.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MigrateData
{
	public class ExportToArchiveContext: MigrateContextBase, ArchiveContext
	{
		public const string Operation = "ExportToArchive";

		public ExportToArchiveContext(Window parent) : base(parent)
		{
		}

		public bool ArchiveIsInput => false;

		string _ArchivePath;
		public string ArchivePath
		{
			get => this._ArchivePath;
			set
			{
				if (this._ArchivePath == value)
					return;
				if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
				{
					this._ArchivePath = value.Substring(1, value.Length - 2);
					// The stored text differs from what the binding sent, so the change event is
					// posted to the dispatcher at Input priority rather than raised inside the
					// setter.
					this.window.Dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged("ArchivePath")), DispatcherPriority.Input);
				}
				else
					this._ArchivePath = value;
				// Raised directly only when the value was stored unaltered.
				if (this._ArchivePath == value)
					RaisePropertyChanged("ArchivePath");
			}
		}

		protected override string dbSourceKey => "PrilaNex";
	}
}
