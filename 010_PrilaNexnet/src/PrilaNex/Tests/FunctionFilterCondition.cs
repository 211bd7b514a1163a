/*
 * Filters test cases by whether their function list contains one chosen function, and either keeps
 * or drops the matches depending on a selectable mode. The function choices come from the shared
 * test context, and setting the chosen function or the mode raises a change notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.Tests
{
    class FunctionFilterCondition: FilterCondition
    {
        public FunctionFilterCondition(TestContext context) : base(context)
        {
        }

        public List<string> Functions { get { return context.Functions; } }

        string _Function;
        public string Function
        {
            get
            {
                return _Function;
            }
            set
            {
                _Function = value;
                RaisePropertyChanged("Function");
            }
        }
        /// <summary>
        /// These are the mode strings offered for selection; Filter compares the mode only against
        /// the literal "Include".
        /// </summary>
        List<string> _FilterTypes = new List<string>() { "Include", "Exclude" };
        public List<string> FilterTypes { get { return _FilterTypes; } }
        string _FilterType = "Include";
        public string FilterType { get { return _FilterType; }
            set
            {
                _FilterType = value;
                RaisePropertyChanged("FilterType");
            }
        }


        public override bool Filter(TestCaseInfo info)
        {
            // Containment is compared with whether the mode is "Include". For example, a case
            // listing Foo, with Function set to Foo, passes under Include (true == true) and fails
            // under Exclude (true == false). Any other mode string behaves like Exclude.
            return info.Functions.Contains(Function) == (_FilterType == "Include");
        }
    }
}
