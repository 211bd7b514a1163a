/*
 * Input and output parameters of an activity version share one abstract base. The base ties each
 * parameter to an activity id and version and keeps its Info as JSON text, and each subclass's
 * ReserializeInfo round-trips that text through its own typed info class. Small picker definition
 * types sit alongside.
 */
using System;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public abstract class ActivityParameter
    {
        public long            Id              { get; set; }
        public long            ActivityId      { get; set; }
        public long            ActivityVersion { get; set; }
        public string          Name            { get; set; }
        [JsonConverter(typeof(RawJsonConverter))]
        public string          Info            { get; set; }
        public abstract void   ReserializeInfo();
    }
    
    public class ActivityInput : ActivityParameter
    {
        public        string PresetValueError { get; set; }
        public        string PresetValue      { get; set; }
        public        bool?  HasAccess        { get; set; }
        public override void ReserializeInfo()
        {
            // Info is replaced only after the text has been deserialized into ActivityInputInfo
            // and serialized back. Text that fails to parse therefore throws and leaves Info
            // unchanged.
            Info = Newtonsoft.Json.JsonConvert.SerializeObject(
                    Newtonsoft.Json.JsonConvert.DeserializeObject<ActivityInputInfo>(Info));
        }
    }
    
    public class RestrictedInput
    {
        public long   Id    { get; set; }
        public string Value { get; set; }
    }

    public class ActivityOutput : ActivityParameter
    {
        public override void ReserializeInfo()
        {
            // Same round trip as for inputs, but through ActivityOutputInfo.
            Info = Newtonsoft.Json.JsonConvert.SerializeObject(
                Newtonsoft.Json.JsonConvert.DeserializeObject<ActivityOutputInfo>(Info));
        }
    }

    public class ConditionPickerInfo
    {
        public TableColumnInfo[] Columns { get; set; }

        /// <summary>
        /// Computed and fixed at Condition. As a public get-only property it is still written out
        /// when serialized.
        /// </summary>
        public PickerDefinitionType PickerType => PickerDefinitionType.Condition;
    }

    public class PickerDefinition
    {
        public string               Module     { get; set; }
        public string               Name       { get; set; }
        public PickerDefinitionType Type       { get; set; }
        [JsonConverter(typeof(RawJsonConverter))]
        public string               Definition { get; set; }
    }
}
