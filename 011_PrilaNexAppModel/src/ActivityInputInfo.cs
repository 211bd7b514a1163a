/*
 * Describes an activity input parameter, adding picker, blank-permission, validation-cell, display
 * and size settings. After JSON deserialization, it fills in any Specifications, Blanks and
 * Pickers missing from stored JSON, deriving them from CellUsages.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace PrilaNex.AppModel
{
    public class ActivityInputInfo : ActivityParameterInfo
    {
        public object[] Pickers { get; set; }
        public bool[] Blanks { get; set; }
        public string ValSheetName { get; set; }
        public int ValRow { get; set; }
        public int ValCol { get; set; }
        public ActivityInputDisplayMode Display { get; set; }
        public bool AllowDefaultValue { get; set; }
        public ActivityInputSpecification[] Specifications { get; set; }
        public double MaxSize { get; set; }
        public string RightName { get; set; }
        public string Placeholder { get; set; }

        /// <summary>
        /// Runs after all properties are read, so AllowDefaultValue, RangeType and CellUsages
        /// already hold their stored values. When CellUsages is null, all three properties stay
        /// null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // old activities or activities that were not changed from default don't have this property stored in JSON, so calculate it here
            Specifications ??= GetDefaultSpecifications(AllowDefaultValue, RangeType, CellUsages);
            Blanks ??= GetDefaultBlanks(CellUsages);
            if (Pickers == null && CellUsages != null)
            {
                // Gives one null picker slot per cell usage.
                Pickers = new object[CellUsages.Length];
            }
        }

        /// <summary>
        /// Null in gives null out. Boolean, Text, Condition and EncryptedText usages allow blanks,
        /// and every other usage gives false.
        /// </summary>
        public static bool[] GetDefaultBlanks(CellValueUsage[] cellUsages)
        {
            return cellUsages?.Select(c =>
            {
                switch (c)
                {
                    case CellValueUsage.Boolean:
                    case CellValueUsage.Text:
                    case CellValueUsage.Condition:
                    case CellValueUsage.EncryptedText:
                        return true;
                    default:
                        return false;
                }
            }).ToArray();
        }

        /// <summary>
        /// A Single range always gets exactly one specification, Mandatory when default values are
        /// allowed and NotAllowedEmpty otherwise. Any other range type gets one OldStyle entry per
        /// cell usage, so 3 usages give 3 entries.
        /// </summary>
        public static ActivityInputSpecification[] GetDefaultSpecifications(bool allowDefaultValue, RangeType rangeType, CellValueUsage[] cellUsages)
        {
            return cellUsages == null ? default :
                rangeType == RangeType.Single ? new [] { allowDefaultValue ? ActivityInputSpecification.Mandatory : ActivityInputSpecification.NotAllowedEmpty } :
                Enumerable.Repeat(ActivityInputSpecification.OldStyle, cellUsages.Length).ToArray();
        }
    }
}
