/*
 * Carries the outcome of an internal run: overall status, inputs and outputs, picker values,
 * option lists for inputs and table inputs, an optional draft id and stored file names.
 * TempActivityUiRunResult keeps only inputs and outputs.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class InternalActivityRunResult
    {
        public OverallRunStatus Status { get; set; }
        public Guid UniqueId { get; set; }
        public ActivityRunInput[] Inputs { get; set; }
        public ActivityRunOutput[] Outputs { get; set; }
        public DbCellPickerValue[][][] InputPickerValues { get; set; }
        public Dictionary<string, List<string>> InputOptions { get; set; }
        public Dictionary<string, List<Dictionary<string, List<string>>>> TableInputOptions { get; set; }
        public long? DraftId { get; set; }

        public Dictionary<string, string> StoredFileNames { get; set; }
    }

    public class TempActivityUiRunResult
    {
        public ActivityRunInput[] Inputs { get; set; }
        public ActivityRunOutput[] Outputs { get; set; }
    }
}
