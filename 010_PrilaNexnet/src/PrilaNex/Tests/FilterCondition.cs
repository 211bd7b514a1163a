using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.Tests
{
    /// <summary>One condition of the test runner's filter list: a test case shows when every condition keeps it.</summary>
    abstract class FilterCondition : PrilaNex.net.PropertyChangedNotifier
    {
        protected readonly TestContext context;

        protected FilterCondition(TestContext context)
        {
            this.context = context;
        }

        public abstract bool Filter(TestCaseInfo info);
    }

    /// <summary>
    /// Keeps the test cases whose value of the chosen attribute is one of the checked values; a
    /// case without the attribute is kept only while no attribute is chosen.
    /// </summary>
    class AttributeFilterCondition : FilterCondition
    {
        public AttributeFilterCondition(TestContext context) : base(context)
        {
        }

        public List<string> AttributeNames { get { return context.AttributeNames; } }

        string _AttributeName;
        public string AttributeName
        {
            get { return _AttributeName; }
            set
            {
                _AttributeName = value;
                HashSet<string> values;
                Values = value != null && context.AttributeValues.TryGetValue(value, out values)
                    ? values.OrderBy(v => v).Select(v => new AttributeValue(this, v)).ToList()
                    : new List<AttributeValue>();
                RaisePropertyChanged("AttributeName");
                RaisePropertyChanged("Values");
                OnChecked();
            }
        }

        public List<AttributeValue> Values { get; private set; } = new List<AttributeValue>();

        /// <summary>A value was checked or unchecked: the test list is filtered again.</summary>
        public void OnChecked()
        {
            context.TestsView?.Refresh();
        }

        public override bool Filter(TestCaseInfo info)
        {
            if (string.IsNullOrEmpty(_AttributeName))
                return true;
            string value;
            return info.Attributes.TryGetValue(_AttributeName, out value) && Values.Any(v => v.IsChecked && v.Value == value);
        }
    }
}
