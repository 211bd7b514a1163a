/*
 * Backs an editor for a "=QueueActivity.SK(...)" worksheet formula. It gathers activities from the
 * web API when logged in and from folders under the apps folder, lets the user pick one, builds
 * one input row per activity input, and writes the formula text from the name, id, condition and
 * input references. LoadFromSelection sets up a new formula and LoadExistingFormula restores one;
 * both first call Initialize, which blocks on GetActivities to fill the lookup dictionaries and
 * the name list. The name list puts local entries before remote ones, and the picker callback maps
 * a chosen index back through that same order. The initializing flag keeps UpdateFormula from
 * writing text while state is being filled in.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PrilaNex.net
{
    class QueueActivityContext : FunctionContextBase
    {
        /// <summary>
        /// Root folder scanned for local activities as schema folder, then activity folder;
        /// GetActivities creates it if missing.
        /// </summary>
        internal static string BasePath => SKSettings.Instance.AppsFolder;

        /// <summary>
        /// While true, UpdateFormula returns at once, so half-restored state never becomes formula
        /// text.
        /// </summary>
        bool initializing = false;

        Activity Activity;
        /// <summary>
        /// Accepted condition values, matched case-insensitively in LoadExistingFormula and
        /// Validate.
        /// </summary>
        public List<string> ConditionsList { get; } = new List<string>() { "success", "failure", "always" };
        string _ActivityName;
        /// <summary>
        /// Written as the second formula argument; set by both detail loaders.
        /// </summary>
        Guid UniqueId;
        string _Condition;
        string _Message;
        string _GlobalError = string.Empty;
        ObservableCollection<ActivityInput> _Inputs;

        public QueueActivityContext(Microsoft.Office.Interop.Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// Blocks on GetActivities, then resets inputs to an empty collection and the name to
        /// empty, so any earlier choice is dropped.
        /// </summary>
        void Initialize()
        {
            SelectActivityCommand = new DelegateCommand(OnSelectActivityCommandExecuted);

            GetActivities().Wait();

            Inputs = new ObservableCollection<ActivityInput>();
            _ActivityName = string.Empty;
        }

        protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
        {
            initializing = true;

            Initialize();

            // Set while initializing is still true, so an UpdateFormula call in between returns
            // early.
            Condition = "success";

            initializing = false;
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            Initialize();

            // Argument 0 is the name and argument 1 the id. Guid.Parse throws on text that is not
            // a GUID, and it sits outside the try blocks below, so such an exception leaves this
            // method.
            var nameAsParam = loader.GetScalarArgumentValue(0, out _, typeof(string), false) as string;

            Guid uniqueId = Guid.Parse(loader.GetScalarArgumentValue(1, out _, typeof(string), false) as string);

            // With no name there is nothing to restore. The method returns here with initializing
            // cleared, so UpdateFormula works once an activity is chosen.
            if (string.IsNullOrEmpty(nameAsParam))
            {
                initializing = false;
                return;
            }

            try
            {
                // The lookup throws when the id is not among the remote activities, and control
                // falls through to the local lookup. If that also throws, the method returns with
                // initializing cleared, so UpdateFormula works once an activity is chosen.
                Activity = RemoteActivities[uniqueId];
                // On an API failure this only sets _Message and returns, so Inputs stays the empty
                // collection from Initialize.
                GetRemoteActivityDetails(Activity.Id).Wait();
            }
            catch
            {
                try
                {
                    // The dictionary indexer throws KeyNotFoundException when the id is not a
                    // local activity either.
                    GetLocalActivityDetails(uniqueId);
                }
                catch
                {
                    initializing = false;
                    return;
                }
            }

            // Argument 2 is the condition when present.
            if (loader.ArgumentCount > 2)
            {
                //fill condition
                var condition = loader.GetScalarArgumentValue(2, out var condRef, typeof(string), false) as string;

                // check if its from the list otherwise use the given value
                var cond = ConditionsList.FirstOrDefault(c => string.Equals(c, condition, StringComparison.OrdinalIgnoreCase));
                // A listed value is stored in its list spelling, so "FAILURE" becomes "failure";
                // an unlisted one such as "maybe" is kept as given, and Validate then reports
                // "Invalid Condition".
                if (cond == null)
                {
                    Condition = condition;
                }
                else
                    Condition = cond;
            }

            // Input values sit after the three fixed arguments, so two inputs need at least five
            // arguments; with fewer, every input keeps its empty value and Validate asks for input
            // values.
            if (Inputs.Count() != 0 && loader.ArgumentCount < Inputs.Count + 3)
            {
                initializing = false;
                return;
            }

            for (int iArg = 0; iArg < Inputs.Count; ++iArg)
            {
                // Offset 3 skips name, id and condition.
                loader.GetRangeArgument(iArg + 3, out var refRange);
                _Inputs[iArg].Value = refRange;
            }

            initializing = false;
        }

        #region Action Functions

        public Dictionary<Guid, Activity> RemoteActivities { get; set; }
        public Dictionary<Guid, LocalActivityInfo> LocalActivities { get; set; }

        public List<string> ActivityNamesList { get; set; }

        public DelegateCommand SelectActivityCommand { get; private set; }

        private void OnSelectActivityCommandExecuted(DelegateCommand command)
        {
            if (ActivityNamesList == null)
            {
                GetActivities().Wait();
            }

            // Indices below LocalActivities.Count address a local activity, the rest a remote one.
            // With 3 local and 2 remote, t = 4 picks remote element 1. This depends on
            // ActivityNamesList being built in the same order as these dictionaries enumerate.
            ActivitiesListWindow.Show(ActivityNamesList, async (t) =>
            {
                if (t >= LocalActivities.Count)
                {
                    await GetRemoteActivityDetails(RemoteActivities.ElementAt(t - LocalActivities.Count).Value.Id);
                }
                else
                {
                    GetLocalActivityDetails(LocalActivities.ElementAt(t).Key);
                }

                // The detail loaders write the backing fields directly, so these notifications
                // publish the new name and inputs.
                RaisePropertyChanged(nameof(ActivityName));
                RaisePropertyChanged(nameof(Inputs));

            });
        }
        #endregion

        #region Bound Properties

        public string ActivityName
        {
            get { return _ActivityName; }
            set
            {
                if (_ActivityName != value)
                {
                    _ActivityName = value;
                    RaisePropertyChanged(nameof(ActivityName));
                }
            }
        }

        public string Condition
        {
            get { return _Condition; }
            set
            {
                if (_Condition != value)
                {
                    _Condition = value;
                    RaisePropertyChanged(nameof(Condition));
                }
            }
        }

        /// <summary>
        /// The loaders write _Message directly on API failure, which raises no notification.
        /// </summary>
        public string Message
        {
            get => _Message;
            set
            {
                _Message = value;
                RaisePropertyChanged(nameof(Message));
            }
        }

        public string GlobalError
        {
            get => _GlobalError;
            set
            {
                _GlobalError = value;
                RaisePropertyChanged(nameof(GlobalError));
            }
        }

        /// <summary>
        /// Rebuilds the name list and both dictionaries on every call. When not logged in, or when
        /// the API returns no result, the remote dictionary stays empty and only local activities
        /// are listed.
        /// </summary>
        internal async Task GetActivities()
        {
            ActivityNamesList = new List<string>();
            RemoteActivities = new Dictionary<Guid, Activity>();
            if (WebApiClient.IsLoggedIn)
            {
                ApiResult<ActivitiesInfo> result = await WebApiClient.GetActivitiesAsync();

                if (result.Result == null)
                {
                    _Message = result.Message ?? "Failed to get details";
                }
                else
                {
                    RemoteActivities = result.Result.Activities.ToDictionary(a => a.UniqueId);
                }
            }

            LocalActivities = new Dictionary<Guid, LocalActivityInfo>();
            if (!Directory.Exists(BasePath))
            {
                Directory.CreateDirectory(BasePath);
            }

            foreach (var schemaDir in Directory.GetDirectories(BasePath))
            {
                // The .HashHistories folder is skipped.
                if (StringUtils.EqualsI(Path.GetFileName(schemaDir),".HashHistories")) continue;

                foreach (string activityDir in Directory.GetDirectories(schemaDir))
                {
                    // Folders that FromDirectory returns null for are not listed.
                    var activityInfo = LocalActivityInfo.FromDirectory(activityDir);
                    // A second folder with the same UniqueId is skipped.
                    if (activityInfo == null || LocalActivities.ContainsKey(activityInfo.UniqueId)) continue;

                    LocalActivities.Add(activityInfo.UniqueId, activityInfo);
                    ActivityNamesList.Add(activityInfo.Schema + "." + Path.GetFileName(activityInfo.DirectoryPath));
                }

            }

            // A remote activity with the same id as a local one is dropped, so the local copy wins
            // and each id appears once.
            foreach (var a in LocalActivities)
            {
                if (RemoteActivities.ContainsKey(a.Key))
                {
                    RemoteActivities.Remove(a.Key);
                }
            }

            // Remote names come after all local names, which gives the index split used by the
            // picker.
            foreach (var a in RemoteActivities)
            {
                ActivityNamesList.Add(a.Value.Schema + "." + a.Value.Name);
            }
        }

        /// <summary>
        /// Fetches one activity by its numeric Id. Each input's Info text is JSON deserialized into
        /// an ActivityInputInfo, and every input starts with an empty reference.
        /// </summary>
        internal async Task GetRemoteActivityDetails(long Id)
        {
            var apiResult = await WebApiClient.GetActivityDetailsAsync(Id);

            if (apiResult.Result == null)
            {
                _Message = apiResult.Message ?? "Failed to get details.";
                return;
            }

            Activity = apiResult.Result;
            UniqueId = Activity.UniqueId;
            _ActivityName = Activity.Schema + "." + Activity.Name;

            _Inputs = new ObservableCollection<ActivityInput>();

            foreach (var ip in Activity.Inputs)
            {
                var ipInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(ip.Info);
                _Inputs.Add(new ActivityInput()
                {
                    InputName = ipInfo.Name,
                    RangeType = ipInfo.RangeType,
                    CellValueType = ipInfo.CellUsages,
                    Value = RefEditValue.Empty(this)
                });
            }

        }

        /// <summary>
        /// Clears Activity, since a local activity has no API record. Null InputInfos gives zero
        /// inputs, and the name is schema plus folder name, as in the picker list.
        /// </summary>
        internal void GetLocalActivityDetails(Guid guid)
        {
            _Inputs = new ObservableCollection<ActivityInput>();
            Activity = null;

            UniqueId = guid;
            var inputInfo = LocalActivities[guid].InputInfos;
            foreach (var ipInfo in inputInfo ?? Enumerable.Empty<ActivityInputInfo>())
            {
                _Inputs.Add(new ActivityInput()
                {
                    InputName = ipInfo.Name,
                    RangeType = ipInfo.RangeType,
                    CellValueType = ipInfo.CellUsages,
                    Value = RefEditValue.Empty(this)
                });
            }

            _ActivityName = LocalActivities[guid].Schema + "." + Path.GetFileName(LocalActivities[guid].DirectoryPath);
        }

        #endregion


        /// <summary>
        /// Returns the first failing check in order: global error, missing name, unlisted
        /// condition, blank input, then the base checks. An empty or null condition passes.
        /// </summary>
        protected override string Validate()
        {
            if (!string.IsNullOrEmpty(this.GlobalError))
            {
                return this.GlobalError;
            }

            if (string.IsNullOrEmpty(ActivityName))
            {
                return "Select Activity";
            }

            if (!string.IsNullOrEmpty(Condition))
            {
                // find if any matching value in the list
                var match = ConditionsList.FirstOrDefault(v => string.Equals(v, Condition, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                {
                    return "Invalid Condition";
                }
            }

            foreach (var ip in Inputs)
            {
                if (ip.Value.IsBlank)
                {
                    return "Enter input values.";
                }
            }
            return base.Validate();
        }

        protected override string OnTargetCellSelected(ref Microsoft.Office.Interop.Excel.Range range)
        {
            // Narrows the target to the top-left cell of the chosen range.
            range =  range.Cells[1,1];
            return null;
        }


        /// <summary>
        /// =QueueActivity.SK("ActivityName", "UniqueId", Condition (optional), Param1, Param2)
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing) return;

            // With name "S.A", condition "success" and inputs A1 and B2 this yields
            // =QueueActivity.SK("S.A","<id>","success",A1,B2).
            var sb = new StringBuilder("=QueueActivity.SK(");

            // An empty name returns before FormulaText is assigned, leaving it unchanged.
            if (string.IsNullOrEmpty(ActivityName)) return;
            sb.Append(ActivityName.AsQuoted()).Append(",").Append(UniqueId.ToString().AsQuoted());

            // With a null condition and inputs present, this comma plus the one before each input
            // leaves an empty third argument, so inputs still start at argument 3.
            if (Inputs.Count() > 0 || Condition != null)
            {
                sb.Append(",");
            }

            if (Condition != null)
            {
                sb.Append(Condition.AsQuoted());
            }

            foreach (var ip in Inputs)
            {
                sb.Append(",").Append(ip.Value.FormulaText);
            }

            sb.Append(")");
            FormulaText = sb.ToString();
        }

        /// <summary>
        /// Its setter notifies bindings; the detail loaders replace the backing field instead.
        /// </summary>
        public ObservableCollection<ActivityInput> Inputs
        {
            get
            {
                return _Inputs;
            }
            set
            {
                _Inputs = value;
                RaisePropertyChanged(nameof(Inputs));
            }
        }

        /// <summary>
        /// One editable row per activity input, holding its definition and the chosen worksheet
        /// reference.
        /// </summary>
        public class ActivityInput : PropertyChangedNotifier
        {
            string _InputName;
            RangeType _RangeType;
            int _Height;
            int _Width;
            CellValueUsage[] _CellValueType;
            RefEditValue _Value;

            public string InputName
            {
                get
                {
                    return _InputName;
                }
                set
                {
                    _InputName = value;
                    RaisePropertyChanged(nameof(InputName));
                }
            }

            /// <summary>
            /// Derives the shape: Cell gives 1 by 1, Row height 1 and width 0, Column height 0 and
            /// width 1, any other type 0 by 0.
            /// </summary>
            public RangeType RangeType
            {
                get { return _RangeType; }
                set
                {
                    _RangeType = value;
                    if (RangeType == RangeType.Cell)
                    {
                        Height = 1;
                        Width = 1;
                    }
                    else if (RangeType == RangeType.Row)
                    {
                        Height = 1;
                        Width = 0;
                    }
                    else if (RangeType == RangeType.Column)
                    {
                        Height = 0;
                        Width = 1;
                    }
                    else
                    {
                        Height = 0;
                        Width = 0;
                    }
                    RaisePropertyChanged(nameof(RangeType));
                }
            }

            public int Height
            {
                get { return _Height; }
                set { _Height = value; RaisePropertyChanged(nameof(Height)); }
            }

            public int Width
            {
                get { return _Width; }
                set { _Width = value; RaisePropertyChanged(nameof(Width)); }
            }

            /// <summary>
            /// Filled from the input definition's CellUsages.
            /// </summary>
            public CellValueUsage[] CellValueType
            {
                get { return _CellValueType; }
                set { _CellValueType = value; RaisePropertyChanged(nameof(CellValueType)); }
            }

            /// <summary>
            /// Validate rejects the formula while any IsBlank is true, and UpdateFormula writes its
            /// FormulaText as the argument.
            /// </summary>
            public RefEditValue Value
            {
                get { return _Value; }
                set { _Value = value; RaisePropertyChanged(nameof(Value)); }
            }
        }
    }
}
