/*
 * View models for two WPF windows. The first loads an activity's hash history for two chosen
 * server URLs and lists the versions side by side, newest first. It colours rows where the
 * histories diverge, builds an optional simplified grid that collapses reverted-over versions, and
 * computes connector lines between rows that share a file hash, redrawing them after row heights
 * settle. The second lists activities by category and runs an asynchronous per-activity action
 * over the runnable ones, tracking success, failure and retry.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PrilaNex.net {
	internal class ActivityHistoryContext : WindowContext {
		private ActivityContext activity;

		private DisplayString _Url;
		private DisplayString _CompareUrl;

		private bool _IsSimplified;
		private List<ActivityVersion> _Versions = null;
		private List<ActivityVersion> _CompareVersions = null;

		/// <summary>
		/// Setting Url runs updateVersionList before CompareUrl is chosen, so the first pass sees
		/// CompareVersions as null and skips makeConnections. The CompareUrl assignment then
		/// completes both lists.
		/// </summary>
		public ActivityHistoryContext(ActivityContext activity) {
			this.activity = activity;
			this.Urls = LoginWindowContext.LoadUrls();
			this.Url = Urls.FirstOrDefault();
			

			var historyUrls = activity.HashHistories.Keys.ToList();

			if (Urls.Count > 0 && historyUrls.Count > 0) {
				// Picks the first saved URL that has a history entry for this activity and is a
				// different entry from the primary URL; if none matches, CompareUrl stays null.
				CompareUrl = Urls.Find(u => historyUrls.Contains(u.Value) && u != Url);
			}

			ToggleCommand = new DelegateCommand(OnToggleCommandExecuted);

			IsSimplified = CanSimplify;
		}

		/// <summary>
		/// Recolours both lists and reports divergence. A version is LightYellow when it is newer
		/// than the first version whose hash also exists on the other side. If both sides have such
		/// versions, those rows become LightPink instead.
		/// </summary>
		void initTables() {
			Func<List<ActivityVersion>, List<ActivityVersion>, bool> compare = (l1, l2) => {
				bool isSynced = false, hasNew = false;
				// Lists are newest first, so once a shared hash is met every older row is treated
				// as synced. Example: left hashes C,B,A against right B,A gives C yellow, B and A
				// transparent.
				l1?.ForEach(v => {
					if(!isSynced) {
						if(l2?.Exists(cv => cv.File.Hash == v.File.Hash) == true) {
							isSynced = true;
						}
					}

					if(!isSynced) {
						v.RowColor = "LightYellow";
						hasNew = true;
					}
					else {
						v.RowColor = "Transparent";
					}
				});

				return hasNew;
			};

			bool hasNewL = compare(Versions, CompareVersions), hasNewR = compare(CompareVersions, Versions);

			// Both sides having unshared newer versions means the histories forked, not that one
			// simply lags the other.
			if(hasNewL & hasNewR) {
				Action<List<ActivityVersion>> mark = l => {
					l.ForEach(v => {
						if(v.RowColor != "Transparent") {
							v.RowColor = "LightPink";
						}
					});
				};

				mark(Versions);
				mark(CompareVersions);
			}

			IsSimplified = CanSimplify;
		}

		public DelegateCommand ToggleCommand { get; }

		private void OnToggleCommandExecuted(DelegateCommand command) {
			IsSimplified = !IsSimplified;
		}

		public string ActivityHistoryTitle {
			get { return $"Version History - {activity.Name}"; }
		}

		/// <summary>
		/// Rebuilds one side's version list from the activity's hash history for the selected URL,
		/// then refreshes the warning, colours, connectors and simplified grid. A null URL leaves
		/// that side's list unchanged but still reruns the refresh steps.
		/// </summary>
		private void updateVersionList(bool isCompare) {
			var selectedUrl = isCompare ? _CompareUrl : _Url;
			if(selectedUrl != null) {
				activity.HashHistories.TryGetValue(selectedUrl.Value, out ActivityFile[] historyItem);

				string publishedHash = activity.ActivityInfo.CalculatePublishedHash();

				// History is stored oldest first and reversed here. The version whose hash matches
				// the published hash is flagged as current.
				var versions = historyItem?.AsEnumerable().Reverse().Select(h => new ActivityVersion(h, h.Hash == publishedHash, isCompare, this)).ToList() ?? new List<ActivityVersion>();

				bool isReverted = false;

				// Alias is the oldest version with the same hash, so a version whose content
				// repeats an earlier one becomes a revert. Example: newest-first 5:A, 4:B, 3:A
				// gives 5 an alias of 3, and 4, directly below the revert, gets struck through.
				versions.ForEach(v => {
					v.TextDecorations = isReverted ? "Strikethrough" : null;
					var grp = versions.Last(w => w.File.Hash == v.File.Hash);
					v.Alias = grp.Version;
					v.AliasDescription = grp.ChangeDescription;
					v.AliasDate = grp.Date;

					isReverted = v.IsRevert;
				});

				if(isCompare) {
					CompareVersions = versions;
				}
				else {
					Versions = versions;
				}
			}

			// The warning clears only when logged in and the primary URL equals the client's base
			// URL; the compare URL is not checked.
			Warning = WebApiClient.IsLoggedIn && Url?.Value == WebApiClient.BaseUrl ? null : "Possibly out of date. Login to see up to date history.";
			RaisePropertyChanged("Warning");
			RaisePropertyChanged("CanSimplify");

			initTables();

			if(Versions != null && CompareVersions != null) makeConnections();
			RaisePropertyChanged("SimplifiedGrid");
			// An empty simplified grid would show nothing, so the full view is forced.
			if(SimplifiedGrid.Count == 0)
				IsSimplified = false;
		}

		public DisplayString Url {
			get { return _Url; }

			set {
				_Url = value;
				updateVersionList(false);
				RaisePropertyChanged("Url");
			}
		}

		public DisplayString CompareUrl {
			get { return _CompareUrl; }

			set {
				_CompareUrl = value;
				updateVersionList(true);
				RaisePropertyChanged("CompareUrl");
			}
		}

		public bool IsSimplified {
			get { return _IsSimplified; }
			set {
				_IsSimplified = value;
				RaisePropertyChanged("IsSimplified");
				RaisePropertyChanged("CanvasWidth");
			}
		}

		/// <summary>
		/// Width of the connector canvas; 100 matches the end X of every VisibleConnector, and 0
		/// hides the lines in simplified mode.
		/// </summary>
		public int CanvasWidth {
			get {
				if (IsSimplified) {
					return 0;
				}
				else {
					return 100;
				}
			}
		}

		public List<DisplayString> Urls { get; }

		public string Warning { get; private set; }

		public List<ActivityVersion> Versions {
			get { return _Versions; }
			private set { _Versions = value; RaisePropertyChanged("Versions"); }
		}

		public List<ActivityVersion> CompareVersions {
			get { return _CompareVersions; }
			private set { _CompareVersions = value; RaisePropertyChanged("CompareVersions"); }
		}

		/// <summary>
		/// Keeps a version only when its Alias is strictly below the last kept alias, with the
		/// first always kept. Example: aliases 3,4,3 keep only the first row, so it shows as "5
		/// (3)" and the versions it reverted over drop out.
		/// </summary>
		private List<ActivityVersion> makeSimple(List<ActivityVersion> versions) {
			var simple = new List<ActivityVersion>();
			var last = -1L;
			if(versions != null) {
				foreach(var v in versions) {
					if(last == -1 || last > v.Alias) {
						last = v.Alias;
						simple.Add(v);
					}
				}
			}

			return simple;
		}

		/// <summary>
		/// Rebuilt from Versions on every read, so the grid loop below recomputes it each time it
		/// reads it.
		/// </summary>
		public List<ActivityVersion> VersionsSimple {
			get { return makeSimple(Versions); }
		}

		public List<ActivityVersion> CompareVersionsSimple {
			get { return makeSimple(CompareVersions); }
		}

		/// <summary>
		/// True when the shared hashes can be lined up without crossing. Null lists give true, two
		/// empty lists false, and one empty list true.
		/// </summary>
		public bool CanSimplify {
			get {
				var v1 = Versions;
				var v2 = CompareVersions;

				if(v1 == null || v2 == null)
					return true;

				if(v1.Count == 0 && v2.Count == 0)
					return false;

				if(v1.Count == 0 || v2.Count == 0)
					return true;

				// Starts from the oldest compare version. Walking the left side oldest to newest,
				// each shared hash's newest match on the right must not have a lower version than
				// the previous match.
				long ref1 = v2.Last().Version;

				var hashes2 = v2.Select(v => v.File.Hash).ToList();

				foreach(var vh in v1.Reverse<ActivityVersion>()) {
					var h1 = vh.File.Hash;
					if(hashes2.Contains(h1)) {
						var ref2 = v2.Find(v => v.File.Hash == h1).Version;

						// Example: the left holds A then B, and the right has A at version 7 and B
						// at 4; B gives 4, which is below 7, so the rows would cross.
						if(ref2 < ref1)
							return false;

						ref1 = ref2;
					}
					else {
						continue;
					}
				}

				return true;
			}
		}

		/// <summary>
		/// Side relies on the enum order Left &lt; Both &lt; Right: Left and Both consume a left
		/// item, Both and Right consume a right item. An index past the end yields a null cell but
		/// still advances.
		/// </summary>
		private void addRowSimple(ref List<SimplifiedGridRow> simplifiedGrid, ref int idxL, ref int idxR, Side side) {
			var left = side <= Side.Both ? (idxL >= VersionsSimple.Count ? null : VersionsSimple[idxL]) : null;
			if(side <= Side.Both) {
				idxL++;
			}

			var right = side >= Side.Both ? (idxR >= CompareVersionsSimple.Count ? null : CompareVersionsSimple[idxR]) : null;
			if(side >= Side.Both) {
				idxR++;
			}

			simplifiedGrid.Add(new SimplifiedGridRow(left, right));
		}

		public List<SimplifiedGridRow> SimplifiedGrid {
			get {
				List<SimplifiedGridRow> simplifiedGrid = new List<SimplifiedGridRow>();

				int idxL = 0, idxR = 0;

				// && binds tighter than ||, so this runs while left items remain and CanSimplify
				// holds, or while any right item remains.
				while(CanSimplify && idxL < VersionsSimple.Count || idxR < CompareVersionsSimple.Count) {
					var v1 = idxL < VersionsSimple.Count ? VersionsSimple[idxL] : null;
					var v2 = idxR < CompareVersionsSimple.Count ? CompareVersionsSimple[idxR] : null;

					//add L+R if hashes equal
					//add L if hash not in R, and need a space in R

					Action<Side> addSimple = (side) => addRowSimple(ref simplifiedGrid, ref idxL, ref idxR, side);

					if(idxL < VersionsSimple.Count) {
						// A left hash that exists on the right but not at the current right index
						// emits right-only rows until the match is reached. A hash absent from the
						// right emits a left-only row.
						if(CompareVersionsSimple.Exists(cv => cv.File.Hash == v1.File.Hash)) {
							if(v1?.File.Hash == v2?.File.Hash) {
								addSimple(Side.Both);
							}
							else {
								addSimple(Side.Right);
							}
						}
						else {
							addSimple(Side.Left);
						}
					}
					else {
						addSimple(Side.Right);
					}
				}

				return simplifiedGrid;
			}
		}

		public class SimplifiedGridRow : PropertyChangedNotifier {
			/// <summary>
			/// Flattens a left/right pair into display fields. For a revert, the date reads as the
			/// revert time and the description comes from the aliased original version.
			/// </summary>
			public SimplifiedGridRow(ActivityVersion lv, ActivityVersion rv) {
				Func<ActivityVersion, string> getRevertText = v => "Reverted on " + v.Date;
				DateLeft = lv?.IsRevert == true ? getRevertText(lv) : null;
				AliasDateLeft = lv?.AliasDate;
				ChangeDescriptionLeft = lv?.IsRevert == true ? lv.AliasDescription : lv?.ChangeDescription;
				VersionWithAliasLeft = lv?.VersionWithAlias;

				DateRight = rv?.IsRevert == true ? getRevertText(rv) : null;
				AliasDateRight = rv?.AliasDate;
				ChangeDescriptionRight = rv?.IsRevert == true ? rv.AliasDescription : rv?.ChangeDescription;
				VersionWithAliasRight = rv?.VersionWithAlias;

				IsCurrent = lv?.IsCurrent == true || rv?.IsCurrent == true;
				File = lv?.File ?? rv?.File;

				// True only when the row has no left item. File and RowColor also prefer the left
				// item when both exist.
				IsCompareVersion = lv == null;

				RowColor = lv?.RowColor ?? rv?.RowColor;
			}

			public string DateLeft { get; }
			public string DateRight { get; }
			public string AliasDateLeft { get; }
			public string AliasDateRight { get; }
			public string VersionWithAliasLeft { get; }
			public string VersionWithAliasRight { get; }
			public string ChangeDescriptionLeft { get; }
			public string ChangeDescriptionRight { get; }

			public bool IsCurrent { get; }

			public ActivityFile File { get; }

			public bool IsCompareVersion { get; }

			private string _RowColor;
			public string RowColor {
				get { return _RowColor; }
				set { _RowColor = value; RaisePropertyChanged("RowColor"); }
			}
		}

		internal class ActivityVersion : PropertyChangedNotifier {
			private ActivityHistoryContext parentContext;

			public ActivityVersion(ActivityFile af, bool isCurrent, bool isCompareVersion, ActivityHistoryContext parentContext) {
				File = af;
				// Modified is an OLE Automation date that is treated as UTC and shown in local
				// time with an invariant format.
				DateTime modifiedDate = DateTime.FromOADate(af.Modified);
				modifiedDate = DateTime.SpecifyKind(modifiedDate, DateTimeKind.Utc);
				modifiedDate = modifiedDate.ToLocalTime();

				Date = modifiedDate.ToString("dd/MMM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
				Version = af.Version;
				// Each change item becomes its description, plus a bracketed environment, user and
				// time line when Env is set. Items are separated by a dashed line.
				ChangeDescription = string.Join("\r\n----\r\n", af.GetChangeItems().Select(c => !string.IsNullOrEmpty(c.Env) ? $"{c.Desc}\r\n[{c.Env} | {c.User} | {c.Time}]" : c.Desc));
				IsCurrent = isCurrent;
				IsCompareVersion = isCompareVersion;

				this.parentContext = parentContext;
			}

			public string Date { get; }
			public string AliasDate { get; set; }

			public long Version { get; }
			public long Alias { get; set; }
			public string VersionWithAlias {
				get {
					return IsRevert
						? FormattableString.Invariant($"{Version} ({Alias})")
						: Version.ToString(CultureInfo.InvariantCulture);
				}
			}
			public bool IsRevert {
				get { return Version != Alias; }
			}

			private string _RowColor;
			public string RowColor {
				get { return _RowColor; }
				set { _RowColor = value; RaisePropertyChanged("RowColor"); }
			}

			public string TextDecorations { get; set; }

			public string ChangeDescription { get; }
			public string AliasDescription { get; set; }

			public bool IsCurrent { get; }

			public ActivityFile File { get; }

			public bool IsCompareVersion { get; }

			private double _Height;
			public double Height {
				get {
					return _Height;
				}
				set {
					_Height = value;
					// After each item height change, redraw all lines.
					// First changes isViewChanging to true and then invokes the drawing.
					// Other changes set isViewChanging + do nothing.
					if(!parentContext.isViewChanging) {
						Dispatcher.CurrentDispatcher.BeginInvoke(
							new Action(() => {
								parentContext.makeConnections();
							}),
							DispatcherPriority.Render);
					}
					// The flag lives on the parent, so it is shared by every version in both
					// lists. Only makeConnections clears it, either from the queued redraw or from
					// updateVersionList.
					parentContext.isViewChanging = true;
					RaisePropertyChanged("Height");
				}
			}
		}

		internal class VisibleConnector : PropertyChangedNotifier {
			private Point _StartPoint;
			private Point _EndPoint;

			/// <summary>
			/// Spans the full 100-wide canvas from the left row's centre to the right row's centre.
			/// </summary>
			public VisibleConnector(double y1, double y2) {
				StartPoint = new Point(0, y1);
				EndPoint = new Point(100, y2);
			}

			public Point StartPoint {
				get { return _StartPoint; }
				set { _StartPoint = value;  RaisePropertyChanged("StartPoint"); }
			}

			public Point EndPoint {
				get { return _EndPoint; }
				set { _EndPoint = value;  RaisePropertyChanged("EndPoint"); }
			}
		}

		enum Side { Left, Both, Right };

		public ActivityFile ToDownload {
			get; set;
		}

		public List<VisibleConnector> VisibleConnectors {
			get; set;
		}

		/// <summary>
		/// Requires VisibleConnectors to be non-null, which makeConnections ensures before calling
		/// it.
		/// </summary>
		public void AddLine(double y1, double y2) {
			VisibleConnectors.Add(new VisibleConnector(y1, y2));
		}

		/// <summary>
		/// Lays both columns out by summing row heights from the top and adds a line for every
		/// left/right pair with equal hashes, so a hash repeated on either side yields several
		/// lines.
		/// </summary>
		private void makeConnections() {
			if(this.Versions == null || this.CompareVersions == null) return;
			// Version numbers must be unique within a list, because ToDictionary throws on a
			// duplicate key.
			var versionToHash = new Func<List<ActivityVersion>, Dictionary<long, string>>(l => l.ToDictionary(v => v.Version, v => v.File.Hash));

			// Create lefts and rights version-hash correspondence lists.
			var lefts = versionToHash(this.Versions);
			var rights = versionToHash(this.CompareVersions);

			double startLeft = 0, startRight, endLeft, endRight;

			this.VisibleConnectors = new List<VisibleConnector>();
			foreach (var versionL in this.Versions) {
				startLeft += versionL.Height;
				startRight = 0;
				
				foreach (var versionR in this.CompareVersions) {
					startRight += versionR.Height;
					if (lefts[versionL.Version] == rights[versionR.Version]) {
						// Ends at the row's vertical centre; example: heights 20 and 30 put the
						// second row's centre at 50 - 15 = 35.
						endLeft = startLeft - versionL.Height / 2;
						endRight = startRight - versionR.Height / 2;
						AddLine(endLeft, endRight);
					}
				}
			}

			// A fresh list replaces the old one and is announced once, after all lines exist.
			isViewChanging = false;
			RaisePropertyChanged("VisibleConnectors");
		}

		private bool isViewChanging = false;
	}

	/// <summary>
	/// Callers fill the category lists, messages, Action and CommandName, then call Initialize
	/// before the window shows Details.
	/// </summary>
	internal class ActivityActionsContext : WindowContext {
		public List<ActivityContext> Open { get; } = new List<ActivityContext>();
		public List<ActivityContext> Unsaved { get; } = new List<ActivityContext>();
		public List<ActivityContext> Skip { get; } = new List<ActivityContext>();
		public List<ActivityContext> Warn1 { get; } = new List<ActivityContext>();
		public List<ActivityContext> Warn2 { get; } = new List<ActivityContext>();
		public List<ActivityContext> Warn3 { get; } = new List<ActivityContext>();
		public List<ActivityContext> Act { get; } = new List<ActivityContext>();

		public string CancelName { get; private set; } = "Cancel";

		public ActivityActionsContext() {
			StartCommand = new DelegateCommand(OnStartCommandExecuted);
		}

		public bool ShowStart { get; set; } = true;

		public string OpenMessage { get; set; }
		public string UnsavedMessage { get; set; }
		public string SkipMessage { get; set; }
		public string Warn1Message { get; set; }
		public string Warn2Message { get; set; }
		public string Warn3Message { get; set; }
		public string ActMessage { get; set; }

		public List<ActionDetail> Details { get; private set; }
		public System.Windows.Data.ListCollectionView DetailsView { get; private set; }

		public Func<ActivityContext, System.Threading.Tasks.Task<string>> Action { get; set; }

		public string CommandName { get; set; }

		public string ConnectionStatusText {
			get {
				if(WebApiClient.IsLoggedIn) {
					return "Logged in to " + WebApiClient.BaseUrlDisplay;
				}
				else {
					return "Offline";
				}
			}
		}

		private bool _InProgress;
		public bool InProgress {
			get { return _InProgress; }
			set { _InProgress = value; RaisePropertyChanged("InProgress"); }
		}

		private string _StatusMessage;
		public string StatusMessage {
			get { return _StatusMessage; }
			set { _StatusMessage = value; RaisePropertyChanged("StatusMessage"); }
		}

		private bool _IncludeMetadata;
		public bool IncludeMetadata {
			get { return _IncludeMetadata; }
			set { _IncludeMetadata = value; RaisePropertyChanged("IncludeMetadata"); }
		}

		public DelegateCommand StartCommand { get; }

		/// <summary>
		/// Runs Action one item at a time for Safe and Warn items only. An item whose Error is
		/// already empty succeeded on an earlier run and is counted without rerunning, so Retry
		/// repeats only items that failed or never ran.
		/// </summary>
		private async void OnStartCommandExecuted(DelegateCommand command) {
			int error = 0, success = 0;
			StatusMessage = string.Empty;
			InProgress = true;

			foreach(var item in Details) {
				if(item.Validity == ActionValidity.Safe || item.Validity == ActionValidity.Warn) { //Invalid should never be run
					if(item.Error == string.Empty) {
						success++;
					}
					else {
						item.InProgress = true;
						// Error starts null, so untried items run. A null result from Action is
						// stored as empty and counts as success.
						item.Error = (await Action(item.Context)) ?? string.Empty;

						if(item.Error == string.Empty) {
							success++;
						}
						else {
							error++;
						}

						item.InProgress = false;
					}
				}
			}

			InProgress = false;
			CancelName = "Close";

			if(error > 0) {
				StatusMessage = success > 0
					? FormattableString.Invariant($"{success} successful, {error} failed")
					: FormattableString.Invariant($"{error} failed");

				CommandName = "Retry";
				RaisePropertyChanged("CommandName");
			}
			else {
				StatusMessage = FormattableString.Invariant($"{success} successful");
				ShowStart = false;
				RaisePropertyChanged("ShowStart");
			}

			RaisePropertyChanged("CancelName");
		}

		/// <summary>
		/// Blocks closing the window while actions are still running.
		/// </summary>
		protected override bool TryCancelOverride() {
			return !InProgress;
		}

		public enum ActionValidity {
			Invalid,
			Skip,
			Warn,
			Safe
		}

		public class ActionDetail : PropertyChangedNotifier {
			public string Name { get; set; }
			public string Schema { get; set; }
			public string Group { get; set; }
			public string Function { get; set; }
			public string Message { get; set; }
			public ActionValidity Validity { get; set; }

			private string _Error;
			public string Error {
				get { return _Error; }
				set { _Error = value; RaisePropertyChanged("Error"); RaisePropertyChanged("ErrorChar"); RaisePropertyChanged("HasError"); }
			}

			public string ErrorChar {
				get {
					// Null means not yet run and shows blank, empty means success, and any other
					// text means failure.
					return Error == null ? "" : (Error == "" ? "✔" : "✖");
				}
			}

			public bool HasError {
				get {
					return !string.IsNullOrEmpty(Error);
				}
			}

			public ActivityContext Context { get; set; }

			private bool _InProgress;
			public bool InProgress {
				get { return _InProgress; }
				set { _InProgress = value; RaisePropertyChanged("InProgress"); }
			}
		}

		/// <summary>
		/// Builds Details in a fixed category order, grouping the view by Message so each
		/// category's message heads its items.
		/// </summary>
		public void Initialize() {
			Details = new List<ActionDetail>();
			AddDetails(OpenMessage, ActionValidity.Invalid, Open);
			AddDetails(UnsavedMessage, ActionValidity.Invalid, Unsaved);
			AddDetails(SkipMessage, ActionValidity.Skip, Skip);
			AddDetails(Warn1Message, ActionValidity.Warn, Warn1);
			AddDetails(Warn2Message, ActionValidity.Warn, Warn2);
			AddDetails(Warn3Message, ActionValidity.Warn, Warn3);
			AddDetails(ActMessage, ActionValidity.Safe, Act);

			DetailsView = new System.Windows.Data.ListCollectionView(Details);
			DetailsView.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Message"));

			// Start is offered only if some item is runnable; otherwise the cancel button becomes
			// Close.
			ShowStart = Details.Count(d => d.Validity == ActionValidity.Warn || d.Validity == ActionValidity.Safe) > 0;
			if(!ShowStart) {
				CancelName = "Close";
			}
		}

		/// <summary>
		/// Skips null or empty lists, so categories without activities add no group.
		/// </summary>
		private void AddDetails(string message, ActionValidity validity, List<ActivityContext> list) {
			if(list == null || list.Count == 0) {
				return;
			}

			foreach(var item in list) {
				Details.Add(new ActionDetail() { Name = item.Name, Schema = item.Schema, Group = item.Group, Function = item.Function, Message = message, Context = item, Validity = validity });
			}
		}
	}
}
