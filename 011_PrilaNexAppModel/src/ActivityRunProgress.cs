/*
 * Plain data holder pairing an activity run id with a sheet name, row and column, plus Active and
 * Complete integers.
 */
using System;
using System.Dynamic;

namespace PrilaNex.AppModel
{
    public class ActivityRunProgress
    {
        public Int64 ActivityRunId { get; set; }
        public string SheetName { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        public int Active { get; set; }
        public int Complete { get; set; }
    }
}
