/*
 * Holds one string value of an attribute filter with a checkbox flag that starts checked; changing
 * the flag notifies the owning condition.
 */
namespace PrilaNex.Tests
{
    class AttributeValue : PrilaNex.net.PropertyChangedNotifier
    {
        AttributeFilterCondition condn;
        public AttributeValue(AttributeFilterCondition condn,
            string value)
        {
            Value = value;
            this.condn = condn;
        }

        public string Value { get; }
        bool _IsChecked=true;
        public bool IsChecked
        {
            get { return _IsChecked; }
            // Every assignment, even one that repeats the current value, calls the owning
            // condition's OnChecked before raising the change notification.
            set { _IsChecked = value;
                condn.OnChecked();
                RaisePropertyChanged("IsChecked"); }
        }
    }

}
