/*
 * Describes one link in a workflow from an activity's output parameter to another activity's
 * input, decides whether the link fits, and copies a value across. Both methods deserialize the
 * source info as ActivityParameterInfo and the target info as ActivityInputInfo, then branch on
 * their fixed range types. MapOutputIntoToInput writes into an ActivityRunInput and takes a file
 * id before any value. WorkflowParameterMappingDefinition is the same link, keyed by activity
 * UniqueIds instead of database ids.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace PrilaNex.AppModel
{
    public class WorkflowParameterMapping
    {
        public long WorkflowId { get; set; }
        public long WorkflowVersion { get; set; }
        public int Index { get; set; }

        public long FromActivityId { get; set; }
        public int FromActivityIndex { get; set; }
        public long ToActivityId { get; set; }
        public int ToActivityIndex { get; set; }
        /// <summary>
        /// These computed tuples pair each activity id with its index into a single key, and
        /// JsonIgnore keeps them out of serialized JSON.
        /// </summary>
        [JsonIgnore]
        public (long id, int index) SourceActivity => (FromActivityId, FromActivityIndex);
        [JsonIgnore]
        public (long id, int index) TargetActivity => (ToActivityId, ToActivityIndex);


        public string FromParameterType { get; set; }
        public string FromParameterName { get; set; }
        public string ToParameterType { get; set; }
        public string ToParameterName { get; set; }
        public string Info { get; set; }

        /// <summary>
        /// The rules depend on the target range. A single-cell target needs a single-cell source
        /// with the same first cell usage. A single-column target needs a source whose first usage
        /// is FilePath and that is a single cell or a single column. A headered range needs a
        /// headered source with equal usage sequences. Any other target type is incompatible.
        /// </summary>
        public bool IsCompatible(string sourceInfo, string targetInfo)
        {
            var src = JsonConvert.DeserializeObject<ActivityParameterInfo>(sourceInfo);
            var tgt = JsonConvert.DeserializeObject<ActivityInputInfo>(targetInfo);
            var toRange = tgt.GetFixedRangeType();
            var fromRange = src.GetFixedRangeType();

            switch (toRange)
            {
                case RangeType.SingleCell:
                    if (fromRange != RangeType.SingleCell)
                        return false;
                    if (src.CellUsages[0] != tgt.CellUsages[0])
                        return false;
                    break;

                case RangeType.SingleColumnOfSimilarValues:
                    if (src.CellUsages[0] != CellValueUsage.FilePath)
                        return false;
                    if (fromRange != RangeType.SingleCell && fromRange != RangeType.SingleColumnOfSimilarValues)
                        return false;
                    break;

                case RangeType.RangeWithColumnHeaders:
                    if (fromRange != RangeType.RangeWithColumnHeaders)
                        return false;
                    if(!src.CellUsages.SequenceEqual(tgt.CellUsages))
                        return false;
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// A non-null fileId is used and Value is left untouched, and an empty value leaves input
        /// unchanged.
        /// </summary>
        public void MapOutputIntoToInput(string sourceInfo, string targetInfo, long? fileId, string value, ActivityRunInput input)
        {
            if (fileId != null)
            {
                input.FileId = fileId;
                return;
            }
            if (string.IsNullOrEmpty(value))
                return;
            var src = JsonConvert.DeserializeObject<ActivityParameterInfo>(sourceInfo);
            var tgt = JsonConvert.DeserializeObject<ActivityInputInfo>(targetInfo);

            var toRange = tgt.GetFixedRangeType();
            var fromRange = src.GetFixedRangeType();

            // Single-column targets get an empty JSON array and single-cell file-path targets get
            // JSON null, so no source data is copied into them.
            if (toRange == RangeType.SingleColumnOfSimilarValues)
            {
                input.Value = "[]";
                return;
            }


            if (toRange == RangeType.SingleCell && tgt.CellUsages[0] == CellValueUsage.FilePath)
            {
                input.Value = "null";
                return;
            }

            // The remaining cases read the value's Raw rows. A single cell takes Raw[0][0]. A
            // headered range skips the source's HeaderRows and HeaderCols, so 1 and 1 on a 3x3 Raw
            // leave the lower-right 2x2 block.
            var data = JsonConvert.DeserializeObject<ActivityOutputValueAA>(value);
            if (toRange == RangeType.SingleCell)
            {
                input.Value = JsonConvert.SerializeObject(data.Raw[0][0]);
                return;
            }

            // Copy down values
            input.Value = JsonConvert.SerializeObject(data.Raw.Skip(src.HeaderRows).Select(r => r.Skip(src.HeaderCols).ToArray()).ToArray());
        }
    }

    public class WorkflowParameterMappingDefinition
    {
        public Guid FromActivityUniqueId { get; set; }
        public int FromActivityIndex { get; set; }
        public Guid ToActivityUniqueId { get; set; }
        public int ToActivityIndex { get; set; }

        public string FromParameterType { get; set; }
        public string FromParameterName { get; set; }
        public string ToParameterType { get; set; }
        public string ToParameterName { get; set; }
        public string Info { get; set; } // Mapping and compatibility info.
    }
}
