/*
 * Context classes sharing one empty base: a run context with no data and an update context holding
 * text and int-keyed string arrays.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class ActionContextBase { }

    public class RunActionContext : ActionContextBase { }

    public class UpdateInputActionContext : ActionContextBase 
    { 
        public string Input { get; set; } 
        public Dictionary<int,string[]> ColumnsByRow { get; set; } 
    }
}
