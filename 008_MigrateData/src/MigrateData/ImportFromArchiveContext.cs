/*
 * Configures the import of an archive file into the database that the PrilaNex target key points
 * to, with the archive as input. ArchivePath strips one pair of surrounding double quotes and
 * keeps the configuration's Path in step with the stored value.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace MigrateData
{
	public class ImportFromArchiveContext: MigrateContextBase, ArchiveContext
	{
		public const string Operation = "ImportFromArchive";

		public ImportFromArchiveContext(Window parent) : base(parent)
		{
		}

		public bool ArchiveIsInput => true;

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
					// The stored text differs from the bound input, so notification is deferred to
					// the dispatcher at Input priority instead of being raised inside the setter.
					this.window.Dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged("ArchivePath")), DispatcherPriority.Input);
				}
				else
					this._ArchivePath = value;
				if (this._ArchivePath == value)
					RaisePropertyChanged("ArchivePath");
				// Runs for every changed value, quoted or not. An equal value returns earlier and
				// leaves Config.Path untouched.
				this.Config.Path = this._ArchivePath;
			}
		}

		protected override string dbTargetKey => "PrilaNex";
	}
}
