/*
 * Specifies how to pick a cell: a column, a value, a filter and a mode, plus an optional link id
 * and the values of other inputs. Four further members are marked Obsolete.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class CellPickerInput
    {
        public string ColumnName { get; set; }
        public string Value { get; set; }
        public string Filter { get; set; } //syntax: A=v1,B=v2,... or A!=v1,B!=v2,...
        public string Mode { get; set; } // first|last|all
		/// <summary>
		/// These members carry Obsolete without an error flag, so code that uses them still
		/// compiles but gets warnings.
		/// </summary>
		[Obsolete] public string Last { get; set; }
		[Obsolete] public string First { get; set; }
        [Obsolete] public bool All { get; set; }
        [Obsolete] public bool IncludeLast { get; set; }
        public long? LinkId { get; set; }
        public Dictionary<string, string> OtherInputValues { get; set; }
    }
}
