/*
 * Describes an input or output value of an activity run: either an inline Value or a stored file
 * referenced by FileId, plus a JSON ParameterInfo string and nested Array entries for array
 * values. ActivityRunInput adds preset, default and validation state. ActivityRunOutput can be
 * copied onto another run.
 */
using Newtonsoft.Json;
using System;

namespace PrilaNex.AppModel
{
    public class ActivityRunParameter
    {
        public long ActivityRunId { get; set; }
        public long ActivityParameterId { get; set; }
        public int ArrayIndex { get; set; }
        public long? FileId { get; set; }
        public string FileName { get; set; }
        public string Compression { get; set; }
        public string Value { get; set; }
        [JsonConverter(typeof(RawJsonConverter))]
        public string ParameterInfo { get; set; }

        //ActivityDetails
        public long ActivityId { get; set; }
        public string ActivityName { get; set; }

        //array input and output
        public ActivityRunParameter[] Array { get; set; }

        public long? ContentLength { get; set; }
    }
    public class ActivityRunInput : ActivityRunParameter
    {
        public string ChecklistInputName { get; set; }
        public bool HasPresetValue { get; set; }
        public string PresetValue { get; set; }
        public bool UseDefault { get; set; }

        public StatusCategory ValidationCategory { get; set; }
        public string ValidationMessage { get; set; }
        public bool IsAccessible { get; set; }
    }

    public class ActivityRunOutput : ActivityRunParameter
    {
        /// <summary>
        /// MemberwiseClone makes a shallow copy: strings and value fields are copied, but the
        /// nested Array and its elements are shared with the original, so changing a nested entry
        /// changes both. Only ActivityRunId differs in the result.
        /// </summary>
        public ActivityRunOutput CopyWithRunId(long id)
        {
            ActivityRunOutput copy = (ActivityRunOutput)MemberwiseClone();
            copy.ActivityRunId = id;
            return copy;
        }
    }
}
