/*
 * Builds a checkable tree of the folder that holds the main workbook, so the user can choose which
 * files are published and which are ignored. The constructor creates the root FolderView, which
 * recursively builds FolderView and FileView nodes. Their first ticks come from SelectedTree
 * (names included before) and Ignore (names excluded before), both keyed by path relative to the
 * base folder. Ticking a node pushes the value down through SetIsChecked, then TreeChanged
 * recomputes every folder's state bottom-up. PushToHashArray later walks the tree to split it into
 * hash entries and ignored names.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace PrilaNex.net
{
	public class AppsFolderTreeContext : PropertyChangedNotifier
	{
		/// <summary>
		/// Creates an empty "&lt;workbook&gt;.bin" when missing so the root enumeration finds it
		/// and adds it as a forced-ticked file. The name, base directory, SelectedTree and Ignore
		/// must all be set before the root FolderView is built, since node constructors read them;
		/// TreeChanged runs last because it reads SourceFolder[0].
		/// </summary>
		internal AppsFolderTreeContext(string mainWBPath, Dictionary<string, FileHash> selectedTree, HashSet<string> ignore) 
		{
			if(!File.Exists(mainWBPath + ".bin"))
				File.WriteAllBytes(mainWBPath + ".bin", new byte[0]);
			_MainWBName = Path.GetFileName(mainWBPath);
			_BaseDir = Path.GetDirectoryName(mainWBPath);
			SelectedTree = selectedTree;
			Ignore = ignore;
			SourceFolder = new FolderView[]{ new FolderView(this, Path.GetDirectoryName(mainWBPath), true, true)};
			TreeChanged();
		}

		string _MainWBName;
		string _BaseDir;
		
		public FolderView[] SourceFolder { get; private set; }
		public Dictionary<string, FileHash> SelectedTree { get; private set; }
		public HashSet<string> Ignore { get; private set; }

		/// <summary>
		/// Recomputes folder states from the root down to the leaves and back, raising an IsChecked
		/// change notification for every folder.
		/// </summary>
		void TreeChanged()
        {
			SourceFolder[0].UpdateIsChecked();
		}

		public class TreeViewBase : PropertyChangedNotifier
        {
			protected AppsFolderTreeContext Context;
			public string FullPath { get; set; }
			public string Name { get { return Path.GetFileName(FullPath); } }
			/// <summary>
			/// Strips the base directory and its separator: with base "C:\A", "C:\A\sub\f.txt"
			/// gives "sub\f.txt". For the root folder Math.Min clamps the count, so the result is
			/// an empty string rather than an exception.
			/// </summary>
			public string RelativeName { get { return FullPath.Remove(0, Math.Min(FullPath.Length, Context._BaseDir.Length + 1)); } }

			/// <summary>
			/// Null means indeterminate; only folders keep null, while FileView reads it as false.
			/// </summary>
			protected bool? _IsChecked = true;
		}

		public class FolderView : TreeViewBase
		{
			/// <summary>
			/// Recurses once per subdirectory, so the tree mirrors the whole folder depth. A folder
			/// whose relative name is in Ignore passes defaultChecked false to all its descendants.
			/// </summary>
			internal FolderView(AppsFolderTreeContext context, string path, bool isSourceFolder, bool defaultChecked)
			{
				Context = context;
				FullPath = path;
				if (context.Ignore.Contains(RelativeName))
					defaultChecked = false;

				IsThreeState = false;
				foreach (var dir in Directory.EnumerateDirectories(path).OrderBy(f => f))
				{
					// IsThreeState turns true as soon as any subfolder or file is enumerated, even
					// a file that is skipped below.
					IsThreeState = true;
					Folders.Add(new FolderView(context, dir, false, defaultChecked));
					Children.Add(Folders.Last());
				}

                try
                {
                    foreach (var fileName in Directory.EnumerateFiles(path).OrderBy(f => f))
                    {
                        IsThreeState = true;
                        var fName = Path.GetFileName(fileName);
                        // These skips apply only to the root folder; files with these names deeper
                        // down are listed as usual.
                        if (isSourceFolder && StringUtils.EqualsI(fName, "PrilaNexConfig.json")) //do not publish this
                            continue;
                        if (isSourceFolder && StringUtils.EqualsI(fName, "ignore.json")) //do not publish this
                            continue;
                        var attr = File.GetAttributes(fileName);
                        if (isSourceFolder && StringUtils.EqualsI(fName, context._MainWBName + ".bin"))
                        {
                            // The workbook's .bin file and UpdateUI.xlsx.bin go into Files but not
                            // Children, so they are published and always ticked yet not listed
                            // among the children.
                            Files.Add(new FileView(context, fileName, defaultChecked, true));
                        }
                        else if (isSourceFolder && StringUtils.EqualsI(fName, "UpdateUI.xlsx.bin"))
                        {
                            Files.Add(new FileView(context, fileName, defaultChecked, true));
                        }
                        else if (!attr.HasFlag(FileAttributes.Hidden) && !attr.HasFlag(FileAttributes.System) && !attr.HasFlag(FileAttributes.Temporary))
                        {
                            Files.Add(new FileView(context, fileName, defaultChecked, isSourceFolder && StringUtils.EqualsI(fName, context._MainWBName)));
                            Children.Add(Files.Last());
                        }
                    }
                }
                catch (PathTooLongException)
                {
                    // Rethrows after the message, so building the whole tree fails.
                    MessageBox.Show("Some file(s) have very long paths.\nThe fully qualified folder path of a file must be less than 248 characters.\nPlease review the files in the activity folder and either relocate them to a shorter path or decide whether they should be included in the published activity.", "Review File Paths...", MessageBoxButton.OK);
                    throw;
                }

				// The root keeps its initial true. A subfolder already in SelectedTree starts
				// indeterminate so UpdateIsChecked derives it from its contents; otherwise an
				// inherited unticked default makes it false.
				if (!isSourceFolder)
				{
					if (Context.SelectedTree.ContainsKey(RelativeName))
					{
						//This folder came from the activity, so check the status of the items inside to determine its status
						_IsChecked = null;
					}
					else if (!defaultChecked)
						_IsChecked = false;
				}
			}
			
			/// <summary>
			/// True when the folder contains any files or folders.
			/// </summary>
			public bool IsThreeState { get; }
			public  List<FolderView> Folders { get; set; } = new List<FolderView>();
			public  List<FileView> Files { get; set; } = new List<FileView>();
			public List<object> Children { get; } = new List<object>();

			public bool? IsChecked
			{
				get { return _IsChecked; }
				set {
					//On the source folder, clicking an indeterminate checkbox selects everything instead of clearing it
					var actualVal = value;
					if (Context.SourceFolder[0] == this && _IsChecked == null && false == value)
						actualVal = true;

					// A null value (the third checkbox state) unticks everything below, while
					// _IsChecked still stores null.
					SetIsChecked(actualVal ?? false);
					_IsChecked = actualVal;
					// The refresh is queued on the dispatcher at Input priority rather than run
					// here, so it happens after this setter returns; the FileView setter refreshes
					// at once instead.
					Dispatcher.CurrentDispatcher.BeginInvoke(new Action(Context.TreeChanged), System.Windows.Threading.DispatcherPriority.Input);
				} 
			}

			/// <summary>
			/// No folder notification is raised here; the later UpdateIsChecked raises it for every
			/// folder. Forced files ignore the value.
			/// </summary>
			void SetIsChecked(bool value)
			{
				_IsChecked = value;
				foreach (var fileView in Files)
					fileView.SetIsChecked(value);
				foreach (var folderView in Folders)
					folderView.SetIsChecked(value);
			}

			/// <summary>
			/// Children are updated first so this folder reads their new states. If every child is
			/// ticked (an empty Folders or Files list counts as all ticked) the folder becomes
			/// true; otherwise a currently ticked folder, or one with any ticked child, becomes
			/// null; otherwise its state is left as it is. Example: one ticked and one unticked
			/// file give null. A folder with no children keeps its state.
			/// </summary>
			public void UpdateIsChecked()
			{
				foreach (var folder in Folders)
					folder.UpdateIsChecked();
				
				if (Files.Count + Folders.Count > 0)
				{
					if (Folders.All(f => f.IsChecked ?? false) && 
						Files.All(f => f.IsChecked))
						_IsChecked = true;
					else if ((_IsChecked ?? false) || Folders.Any(f => f.IsChecked ?? false) || Files.Any(f => f.IsChecked))
						_IsChecked = null;
				}

				RaisePropertyChanged("IsChecked");
			}
			
			/// <summary>
			/// Adds a forced-ticked file to Files only, not Children; a path already present by
			/// exact string match is not added twice.
			/// </summary>
			public void AddUIFile(string file)
            {
				if (!Files.Exists(f => f.FullPath == file))
					Files.Add(new FileView(Context, file, true, true));
			}

			/// <summary>
			/// The root adds no entry for itself. An unticked subfolder goes to ignore; a ticked or
			/// indeterminate one is recorded with an empty hash. Files and subfolders are visited
			/// either way, since each file's own tick decides where it goes.
			/// </summary>
			public void PushToHashArray(List<FileHash> fileHashes, List<string> ignore, bool isSourceFolder, bool useOldHash)
            {
				if (!isSourceFolder)
				{
					if (IsChecked == false) { ignore.Add(RelativeName); }
					else
						fileHashes.Add(new FileHash() { RelativeName = RelativeName, Hash = "" });
				}
				foreach (var item in Files)
					item.PushToHashArray(fileHashes, ignore, useOldHash);
				foreach (var item in Folders)
					item.PushToHashArray(fileHashes, ignore, false, useOldHash);
            }

			/// <summary>
			/// File.Open with only a FileMode asks for read/write access with no sharing, so an
			/// IOException means another process holds the file; other exception types are not
			/// caught. The main workbook is skipped by exact name match.
			/// </summary>
			public bool IsFilesOpen() 
			{
				foreach (var item in Files)
                {
					if (item.Name != Context._MainWBName)
						try
						{
							using (var fileStream = File.Open(item.FullPath, FileMode.Open)) { if (fileStream != null) fileStream.Close(); }
						}
						catch (IOException)
						{
							return true;
						}
				}
				foreach (var item in Folders)
					if (item.IsFilesOpen())
						return true;
				return false;
			}

			/// <summary>
			/// Counts files whose OldStatus is New across the whole subtree, whether ticked or not.
			/// </summary>
			public int CountNewFiles()
            {
				int newFileCount = 0;
				foreach (var item in Files)
				{
					if (item.OldStatus == ActivityFileOldStatus.New)
						newFileCount++;
				}
				foreach (var item in Folders)
				{
					newFileCount += item.CountNewFiles();
				}
				return newFileCount;
			}
		}

		public class FileView : TreeViewBase
        {
			/// <summary>
			/// Precedence is forced, then SelectedTree, then Ignore, then the default; only the
			/// last case marks the file new. Forced files are disabled, so SetIsChecked cannot
			/// untick them.
			/// </summary>
			internal FileView(AppsFolderTreeContext context, string path, bool defaultChecked, bool forceChecked)
			{
				Context = context;
				FullPath = path;

				IsEnabled = !forceChecked; //main workbook cannot be unticked

				if (forceChecked)
				{
					_IsChecked = true;
					OldStatus = ActivityFileOldStatus.Included;
				}
				else if (Context.SelectedTree.ContainsKey(RelativeName))
				{
					_IsChecked = true;
					OldStatus = ActivityFileOldStatus.Included;
				}
				else if(Context.Ignore.Contains(RelativeName))
				{
					_IsChecked = false;
					OldStatus = ActivityFileOldStatus.Excluded;
				}
				else
                {
					_IsChecked = defaultChecked;
					OldStatus = ActivityFileOldStatus.New;
					IsNewFile = true;
				}
			}

			public bool IsChecked
			{
				get { return _IsChecked ?? false; }
				// Unlike FolderView, this refreshes the tree synchronously.
				set {
					SetIsChecked(value);
					Context.TreeChanged();
				}
			}

			internal void SetIsChecked(bool value)
			{
				if (IsEnabled)
				{
					_IsChecked = value;
					RaisePropertyChanged("IsChecked");
				}
			}

			public bool IsNewFile { get; }

			/// <summary>
			/// With useOldHash the entry from SelectedTree is added as the same object, so its old
			/// hash and time carry over. Otherwise the hash is computed from the file, and the last
			/// write time is stored as an OLE Automation date. Unticked files go to ignore.
			/// </summary>
			public void PushToHashArray(List<FileHash> fileHashes, List<string> ignore, bool useOldHash)
            {
				if (IsChecked)
				{
					FileHash val;
					//When reusing known hashes, no new hash is calculated; files without a known hash are marked as not yet calculated
					if (useOldHash)
					{
						if (!Context.SelectedTree.TryGetValue(RelativeName, out val))
							val = new FileHash() { RelativeName = RelativeName, Hash = "not-yet-calculated" };
					}
					else
						val = new FileHash() { RelativeName = RelativeName, Hash = ActivityInfo.CalculateFileHash(FullPath), LastModifiedUtc = File.GetLastWriteTimeUtc(FullPath).ToOADate() };
					
					fileHashes.Add(val);
				}
				else ignore.Add(RelativeName);
			}

			public bool IsEnabled { get; }

			public ActivityFileOldStatus OldStatus { get; }
		}
	}
}
