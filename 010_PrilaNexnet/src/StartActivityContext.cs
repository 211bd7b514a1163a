/*
 * Builds the Excel formula "=StartActivity.SK(name, id, inputs...)" from an activity the user
 * picks or from a formula already in a cell. Initialize lists activities from two sources: remote
 * ones from the web API when logged in, and local ones from schema/app folders under the apps
 * folder. A remote entry with the same UniqueId as a local one is dropped. Picking an activity
 * loads its input definitions into Inputs, each bound to a range reference. UpdateFormula then
 * joins the name, UniqueId and each input's reference text into the formula.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using Activity = PrilaNex.AppModel.Activity;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace PrilaNex.net
{
    class StartActivityContext : FunctionContextBase
    {
        /// <summary>
        /// Read once when the type is first used, so a later change to the setting is not seen
        /// here.
        /// </summary>
        internal static readonly string BasePath = SKSettings.Instance.AppsFolder;
        /// <summary>
        /// Set while a dialog or formula is being loaded so that UpdateFormula builds nothing until
        /// loading ends.
        /// </summary>
        bool initializing;
        
        /// <summary>
        /// Null after a local activity is chosen; holds the remote details after a remote one is
        /// chosen.
        /// </summary>
        Activity Activity;
        private string _ActivityName;
        private string _GlobalError = String.Empty;
        /// <summary>
        /// Set by both detail loaders and written into the formula as its second argument.
        /// </summary>
        private Guid UniqueId;
        /// <summary>
        /// The loaders write this field directly, so these writes raise no Message change
        /// notification.
        /// </summary>
        private string _Message;

        /// <summary>
        /// Keyed by UniqueId; after GetActivities it holds only activities with no local copy.
        /// </summary>
        public Dictionary<Guid, Activity> RemoteActivities { get; set; }
        public Dictionary<Guid, LocalActivityInfo> LocalActivities { get; set; }

        /// <summary>
        /// Local names come first, then remote names, in dictionary order;
        /// OnSelectActivityCommandExecuted maps a picked position back through this order.
        /// </summary>
        public List<String> ActivityNamesList { get; set; }

        public DelegateCommand SelectActivityCommand { get; private set; }

        private ObservableCollection<ActivityInput> _Inputs;

        public StartActivityContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {

        }

        void Initialize()
        {
            SelectActivityCommand = new DelegateCommand(OnSelectActivityCommandExecuted);

            // Blocks until both the remote and the local listings are complete, so the
            // dictionaries are filled before any lookup.
            GetActivities().Wait();
            Inputs = new ObservableCollection<ActivityInput>();
            _ActivityName = string.Empty;
        }

        protected override void LoadFromSelection(Range selection)
        {
            initializing = true;

            Initialize();

            initializing = false;
        }

        protected override void LoadExistingFormula(FunctionContextBase.LoadFormulaHelper loader)
        {
            initializing = true;

            Initialize();

            // Argument 0 is the quoted activity name and argument 1 is the UniqueId text written
            // by UpdateFormula.
            string ActivityName = loader.GetScalarArgumentValue(0, out _, typeof(string)) as string;
            Guid uniqueId = Guid.Parse(loader.GetScalarArgumentValue(1, out _, typeof(string)) as string);

            if (String.IsNullOrEmpty(ActivityName)) { initializing = false; return; }

            // A remote lookup failing, either because the id is not in RemoteActivities or the
            // details call throws, falls back to the local folders; if neither knows the id the
            // dialog keeps no activity and returns with initializing cleared.
            try
            {
                // remote activity
                Activity = RemoteActivities[uniqueId];
                // The listing entry supplies the numeric Id, and the details call then replaces
                // Activity with the full record.
                GetRemoteActivityDetails(Activity.Id).Wait();
            }
            catch
            {
                try
                {
                    GetLocalActivityDetails(uniqueId);
                }
                catch
                {
                    initializing = false;
                    return;
                }
            }

            // Formula arguments are the activity name, its unique id, then one range per input in
            // order, so fewer than Inputs.Count + 2 arguments leaves the inputs blank and clears
            // initializing.
            if (loader.ArgumentCount < Inputs.Count + 2)
            {
                initializing = false;
                return;
            }

            // Inputs now follow the loaded activity's input order, so argument i + 2 belongs to
            // input i.
            for (int i = 0; i < Inputs.Count; i++)
            {
                RefEditValue v2;
                loader.GetRangeArgument(i + 2, out v2);   // reference input with formula
                _Inputs[i].Value = v2;
            }

            initializing = false;
        }

        internal async Task GetActivities()
        {
            ActivityNamesList = new List<string>();
            RemoteActivities = new Dictionary<Guid, Activity>();

            if (WebApiClient.IsLoggedIn)
            {
                var res = await WebApiClient.GetActivitiesAsync();

                // ToDictionary throws if two remote activities share a UniqueId.
                if (res.Result != null)
                    RemoteActivities = res.Result.Activities.ToDictionary(a => a.UniqueId);
                else
                    _Message = res.Message ?? "Failed to get details";
            }


            LocalActivities = new Dictionary<Guid, LocalActivityInfo>();
            // Created on first use so that GetDirectories below does not throw on a missing
            // folder.
            if (!System.IO.Directory.Exists(BasePath))
                System.IO.Directory.CreateDirectory(BasePath);
            var schemaFolders = System.IO.Directory.GetDirectories(BasePath);
            foreach (var schema in schemaFolders)
            {
                // A folder named ".HashHistories" is not a schema folder and is skipped.
                if (System.IO.Path.GetFileName(schema).EqualsI(".HashHistories"))
                    continue;

                var appsFolders = System.IO.Directory.GetDirectories(schema);
                foreach (var appsFolder in appsFolders)
                {
                    var inf = LocalActivityInfo.FromDirectory(appsFolder);
                    // Folders that FromDirectory cannot read as an activity, and a second folder
                    // with the same UniqueId, are skipped rather than failing the whole listing.
                    if (inf == null || LocalActivities.ContainsKey(inf.UniqueId))
                        continue;
                    LocalActivities.Add(inf.UniqueId, inf);
                    // The display name is the schema plus the app folder's name, not a name read
                    // from the folder's contents.
                    ActivityNamesList.Add(inf.Schema + "." + System.IO.Path.GetFileName(inf.DirectoryPath));
                }
            }

            // skip local.
            foreach (var kv in LocalActivities)
            {
                // The local copy wins, so each UniqueId appears in the names list only once.
                if (RemoteActivities.ContainsKey(kv.Key))
                    RemoteActivities.Remove(kv.Key);
            }

            foreach (var kv in RemoteActivities)
            {
                ActivityNamesList.Add(kv.Value.Schema + "." + kv.Value.Name);
            }
        }

        internal async Task GetRemoteActivityDetails(long Id)
        {
            // A null Result leaves Activity and Inputs unchanged and only records the message; it
            // does not throw.
            var res = await WebApiClient.GetActivityDetailsAsync(Id);


            if (res.Result == null)
            {
                _Message = res.Message ?? "Failed to get details.";
            }
            else
            {
                Activity = res.Result;
                UniqueId = Activity.UniqueId;

                _ActivityName = Activity.Schema + "." + Activity.Name;
                _Inputs = new ObservableCollection<ActivityInput>();
                foreach (var p in Activity.Inputs)
                {
                    // Each input's Info field is a JSON string holding its name, range type and
                    // cell usages.
                    var info = JsonConvert.DeserializeObject<ActivityInputInfo>(p.Info);
                    _Inputs.Add(new ActivityInput()
                    {
                        InputName = info.Name,
                        RangeType = info.RangeType,
                        CellValueType = info.CellUsages,
                        Value = RefEditValue.Empty(this),
                    });
                }
            }
        }

        internal void GetLocalActivityDetails(Guid guid)
        {
            // A local activity carries no Activity record, so Activity is cleared and the guid
            // alone identifies it.
            _Inputs = new ObservableCollection<ActivityInput>();
            Activity = null;
            UniqueId = guid;

            var inputInfos = LocalActivities[guid].InputInfos;

            // A missing InputInfos list is treated as an activity with no inputs.
            foreach (var p in inputInfos ?? Enumerable.Empty<ActivityInputInfo>())
            {
                _Inputs.Add(new ActivityInput()
                {
                    InputName = p.Name,
                    RangeType = p.RangeType,
                    CellValueType = p.CellUsages,
                    Value = RefEditValue.Empty(this),
                });
            }

            _ActivityName = LocalActivities[guid].Schema + "." + System.IO.Path.GetFileName(LocalActivities[guid].DirectoryPath);
        }

        private void OnSelectActivityCommandExecuted(DelegateCommand command)
        {
            // The list may still be null if the command runs before Initialize has loaded it.
            if (ActivityNamesList == null)
            {
                GetActivities().Wait();
            }

            // The callback receives the position of the chosen name. For example, with 3 local and
            // 2 remote entries, position 4 maps to remote ElementAt(1) and position 2 maps to
            // local ElementAt(2).
            ActivitiesListWindow.Show(ActivityNamesList, async t =>
            {
                if (t >= LocalActivities.Count)
                    await GetRemoteActivityDetails(RemoteActivities.ElementAt(t - LocalActivities.Count).Value.Id);
                else
                    GetLocalActivityDetails(LocalActivities.ElementAt(t).Key);
                // Both loaders write the backing fields directly, so the view is told afterwards
                // that the name and inputs changed.
                RaisePropertyChanged(nameof(this.ActivityName));
                RaisePropertyChanged(nameof(this.Inputs));
            });
        }

        public string ActivityName
        {
            get { return _ActivityName; }
            set
            {
                // A notification is raised only on a real change, so setting the same name twice
                // does not refresh the view.
                if(_ActivityName != value)
                {
                    _ActivityName = value;
                    RaisePropertyChanged(nameof(this.ActivityName));
                }
            }
        }

        public string Message
        {
            get { return _Message; }
            set
            {
                _Message = value;
                RaisePropertyChanged(nameof(this.Message));
            }
        }

        public string GlobalError
        {
            get { return _GlobalError; }
            set
            {
                _GlobalError = value;
                RaisePropertyChanged(nameof(this.GlobalError));
            }
        }

        protected override string Validate()
        {
            // Checks run in order: global error, then the activity choice, then any blank input,
            // and only then the base checks.
            if (!String.IsNullOrEmpty(GlobalError))
                return GlobalError;

            if (String.IsNullOrEmpty(ActivityName))
                return "Select Activity";

            foreach (var inp in Inputs)
            {
                if (inp.Value.IsBlank)
                    return "Enter input values.";
            }
            return base.Validate();
        }

        protected override string OnTargetCellSelected(ref Range range)
        {
            // Only the top-left cell of the chosen target is kept, so a multi-cell pick still gets
            // a single formula cell.
            range = (Range)range.Cells[1, 1];
            
            return null;
        }

        public override void UpdateFormula()
        {
            // Loading sets values piece by piece, so building from partial state is skipped.
            if (initializing) return;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("=StartActivity.SK(");

            // With no activity chosen, FormulaText keeps its previous value.
            if (String.IsNullOrEmpty(ActivityName))
                return;

            // For example, activity "Sales.Forecast" with inputs A1 and B2:B5 gives
            // =StartActivity.SK("Sales.Forecast","<guid in hyphenated form>",A1,B2:B5), which
            // LoadExistingFormula parses back.
            sb.Append("\"").Append(ActivityName).Append("\"")
                .Append(",")
                .Append("\"").Append(UniqueId).Append("\"");

            foreach (var inp in Inputs)
            {
                sb.Append(",");
                sb.Append(inp.Value.FormulaText);
            }

            sb.Append(")");

            FormulaText = sb.ToString();
        }

        public ObservableCollection<ActivityInput> Inputs
        {
            get { return _Inputs; }
            set
            {
                _Inputs = value;
                RaisePropertyChanged(nameof(this.Inputs));
            }
        }

        /// <summary>
        /// One row in the dialog per activity input, holding its declared shape and the range the
        /// user bound to it.
        /// </summary>
        public class ActivityInput : PropertyChangedNotifier
        {
            private string _InputName;
            public string InputName
            {
                get { return _InputName; }
                set
                {
                    _InputName = value;
                    RaisePropertyChanged(nameof(this.InputName));
                }
            }
            private RangeType _RangeType;
            public RangeType RangeType
            {
                get { return _RangeType; }
                set
                {
                    _RangeType = value;
                    // A Cell input maps to a height and width of 1 by 1, a Row input to 1 by 0, a
                    // Column input to 0 by 1, and any other type to 0 by 0. Height and Width
                    // notify before RangeType does.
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

                    RaisePropertyChanged(nameof(this.RangeType));
                }
            }
            private int _Height;
            public int Height
            {
                get { return _Height; }
                set
                {
                    _Height = value;
                    RaisePropertyChanged(nameof(this.Height));
                }
            }

            private int _Width;
            public int Width
            {
                get { return _Width; }
                set
                {
                    _Width = value;
                    RaisePropertyChanged(nameof(this.Width));
                }
            }
            private CellValueUsage[] _CellValueType;
            public CellValueUsage[] CellValueType
            {
                get { return _CellValueType; }
                set
                {
                    _CellValueType = value;
                    RaisePropertyChanged(nameof(this.CellValueType));
                } 
            }

            /// <summary>
            /// Starts as an empty reference; Validate rejects the dialog while any Value is blank,
            /// and its FormulaText becomes one formula argument.
            /// </summary>
            private RefEditValue _Value;
            public RefEditValue Value
            {
                get { return _Value; }
                set
                {
                    _Value = value;
                    RaisePropertyChanged(nameof(this.Value));
                }
            }
        }
    }
}
