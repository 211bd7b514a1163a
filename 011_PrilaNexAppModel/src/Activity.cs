/*
 * Data types for activities and what surrounds them: schemas, groups and functions, input and
 * output lists, stored file versions with their change history, email trigger filters and a
 * versions query, all shaped for Newtonsoft.Json. Several string properties carry the
 * RawJsonConverter attribute and hold JSON text instead of typed objects. The logic is small.
 * Activity.ReserializeInfos hands each input and output to its own ReserializeInfo, and
 * ActivityFile.GetChangeItems reads the change history out of ChangeDescription.
 * ActivityFile.ExternalKey builds a storage key, and EmailFilterCriterion.Regex compiles its
 * pattern on first use.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class DocsRepo
    {
        public string Name { get; set; }
    }

    public class ActivitySchema
    {
        public string Name          { get; set; }
        public string DisplayName   { get; set; }
        public int    Order         { get; set; }
        public bool?  CanCreateActivity { get; set; }
        public string GuideTitle    { get; set; }
    }

    public class ActivityGroup
    {
        public string Name        { get; set; }
        public int    Order       { get; set; }
        public string Schema      { get; set; }
    }

    public class ActivityFunction
    {
        public string Name        { get; set; }
        public int    Order       { get; set; }
    }

    public class Activity
    {
        public long   Id                { get; set; }
        public long   Version           { get; set; }
        public string Name              { get; set; }
        public ActivityType Type        { get; set; }
        public string ProcedureName     { get; set; }
        public string Description       { get; set; }
        public bool   SingleRun         { get; set; }
        public bool   IsActive          { get; set; }
        public string SchemaGroup       { get; set; }
        public string SchemaGroupFunction { get; set; }
        public string Group             { get; set; }
        public string Function          { get; set; }
        public int    Order             { get; set; }
        public Guid   UniqueId          { get; set; }
        public string Schema            { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string DisplayInfo { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string EmailTriggerInfo { get; set; }

        public bool EnableDrafts { get; set; }
        public long? ApprovalFlowId { get; set; }

        public double MemoryCost { get; set; }

        public string SchemaDisplayName { get; set; }

        public ActivityFile[] Versions { get; set; }
        public byte[]         File     { get; set; }

        public List<ActivityInput>  Inputs  { get; set; }
        public List<ActivityOutput> Outputs { get; set; }

        /// <summary>
        /// Walks Inputs, then Outputs, and has each parameter rewrite its own Info JSON through its
        /// typed info class. A null list is skipped. A null item, or Info text that fails to parse,
        /// throws out of the loop and leaves the remaining parameters untouched.
        /// </summary>
        public void ReserializeInfos()
        {
            if (Inputs != null)
            {
                foreach (var v in Inputs)
                    v.ReserializeInfo();
            }
            if (Outputs != null)
            {
                foreach (var v in Outputs)
                    v.ReserializeInfo();
            }
        }

        public ActivityRun LastRun { get; set; }
        public ActivityLink[] ActivityLinks { get; set; }
        public ActivitySchedule Schedule { get; set; }
        public ActivityRunRetention RunRetention { get; set; }
        public bool? HasAccessToEdit { get; set; }
        public bool? HasAccessToRun { get; set; }
        public bool? HasAccessToReject { get; set; }
        public bool RequiresApproval { get; set; }
        public bool? HasAccessToFile { get; set; }

        public List<Draft> Drafts { get; set; }
        public int? DraftsCount { get; set; }

        public int? ApprovalFlowsCount { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string DraftRunInfo { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string ApprovalFlowStatus { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string ProcedureInfo { get; set; }


        public List<User> ApprovalUsers { get; set; }
    }

    public class DraftKeyInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public double ModificationTime { get; set; }

        public double CreationTime { get; set; }
    }

    public class ProcedureActivity : Activity
    {
        /// <summary>
        /// The new modifier hides Activity's string ProcedureInfo behind a ProcInfo-typed property.
        /// The two have separate storage, so a value set through an Activity-typed reference is not
        /// seen through this property, and the reverse holds too.
        /// </summary>
        public new ProcInfo ProcedureInfo { get; set; }
    }

    public class AnalysisActivity : Activity
    {
        public TableViewInfo DataSource { get; set; }
    }

    public class SavedAnalysisActivity : Activity
    {
        public AnalysisActivity Source { get; set; }

        public string SourceId { get; set; }

        public TableDefinition Table { get; set; }

        public const string DrillDownFilterInputName = "_DrillDown.Filter_";
    }

    /// <summary>
    /// This class should contain all properties that can be customized in the interface for each activity.
    /// </summary>
    public class ActivityDisplayInfo
    {
        public string StartDisplayName { get; set; }

        public string RunActivityTitle { get; set; }

        public ActivityClassification[] Classifications { get; set; }

        public bool AutoRun { get; set; }
        public bool Hide { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string      SheetCustomizations { get; set; }

        public bool        GenerateDiagnostics { get; set; }
    }

    public class ActivityClassification
    {
        public string Schema   { get; set; }
        public string Group    { get; set; }
        public string Function { get; set; }
    }

    public class ActivityVersion
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public List<ActivityInput> Inputs { get; set; }
        public List<ActivityOutput> Outputs { get; set; }
    }

    public class ActivityFile
    {
        public long Id { get; set; }
        public long Version { get; set; }
        public double Modified { get; set; }
        public long ModifiedBy { get; set; }
        public string Hash { get; set; }

        /// <summary>
        /// Serialized JSON object: type ActivityChangeDescription
        /// </summary>
        public string ChangeDescription { get; set; }

        /// <summary>
        /// Deserialize ActivityChangeDescription, return ActivityChangeItem[] and apply convention that 
        /// ChangeDescription can also be a plain string
        /// </summary>
        public IEnumerable<ActivityChangeItem> GetChangeItems()
        {
            // Null or empty text gives an empty sequence, and no parse is attempted.
            if (String.IsNullOrEmpty(ChangeDescription))
                return Array.Empty<ActivityChangeItem>();

            try
            {
                // Text in the ActivityChangeDescription shape, such as {"Changes":[{"Desc":"a"}]},
                // yields its Changes list as stored. That list is null when the JSON has no
                // Changes property.
                var parsed =
                    Newtonsoft.Json.JsonConvert.
                        DeserializeObject<ActivityChangeDescription>(ChangeDescription);

                return parsed.Changes;
            }
            catch
            {
                // Any failure falls back to a single item whose Desc is the whole text and whose
                // Env, Time and User stay null. Plain text such as Fixed typo is one case. The
                // JSON literal null is another: parsed is then null, and reading Changes throws
                // inside the try.
                return new ActivityChangeItem[] { new ActivityChangeItem() { Desc = ChangeDescription } };
            }
        }


        public object Content { get; set; }

        public Guid UniqueId { get; set; }
        public long ContentLength { get; set; }

        public string Name { get; set; }
        public string AppName { get; set; }
        public string UserFullName { get; set; }
        public string Schema { get; set; }
        public string Group { get; set; }
        public string Function { get; set; }

        /// <summary>
        /// The 0 format prints each number as a plain integer without separators, so id 12 and
        /// version 3 give sk.ActivityFiles/12/3.
        /// </summary>
        public static string ExternalKey(long id, long version) =>
            String.Format("sk.ActivityFiles/{0:0}/{1:0}", id, version);

    }

    public class ActivityChangeItem
    {
        public string Env { get; set; }
        public string Desc { get; set; }
        public string Time { get; set; }
        public string User { get; set; }
        /// <summary>
        /// Returns a new item with the same Env, Time and User and with Desc prefixed by Rev: ,
        /// leaving the original unchanged. A null Desc becomes just the prefix.
        /// </summary>
        public ActivityChangeItem Reverted() =>
            new ActivityChangeItem()
            {
                Desc = "Rev: " + Desc,
                Env  = Env,
                Time = Time,
                User = User
            };
    }

    public class ActivityChangeDescription
    {
        public List<ActivityChangeItem> Changes { get; set; }
    }

    public class ActivityEmailTriggerInfo
    {
        public string ConnectionName { get; set; }
        public string EmailInputName { get; set; }

        public EmailFilterCondition Condition { get; set; }
    }

    /// <summary>
    /// A node can carry a Criterion, child Conditions and an optional Operation. This type holds no
    /// evaluation logic of its own.
    /// </summary>
    public class EmailFilterCondition
    {
        public EmailFilterCriterion Criterion { get; set; }

        public EmailFilterCondition[] Conditions { get; set; }

        public LogicalOperation? Operation { get; set; }
    }

    public class EmailFilterCriterion
    {
        public EmailFilterField Field { get; set; }

        public EmailFilterOperation Operation { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Cache behind the Regex property below.
        /// </summary>
        [JsonIgnore]
        private System.Text.RegularExpressions.Regex _Regex;
        [JsonIgnore]
        public System.Text.RegularExpressions.Regex Regex
        {
            // Built on the first read, and only when Operation is MatchesRegex; otherwise the
            // result is null. Once built it is kept, so later changes to Value or Operation do not
            // rebuild it. A pattern that fails to compile throws on that read and is tried again
            // on the next read, because the cache stays null.
            get
            {
                if (_Regex == null && Operation == EmailFilterOperation.MatchesRegex)
                    _Regex = new System.Text.RegularExpressions.Regex(Value);

                return _Regex;
            }
        }

        public bool Negate { get; set; }
    }

    public class ActivitiesVersionsQuery
    {
        public int ApproxRows { get; set; }
        public string Schema { get; set; }
        public bool FetchSchemas { get; set; }
        public double? ModifiedMin { get; set; }
    }
}
