namespace PrilaNex.net
{
    /// <summary>
    /// A value with the text shown for it in lists and combo boxes.
    /// </summary>
    public class DisplayValue<T> : PropertyChangedNotifier
    {
        public DisplayValue(T value, string description)
        {
            Value = value;
            _Description = description;
        }

        public T Value { get; private set; }

        string _Description;
        public string Description
        {
            get { return _Description; }
            set
            {
                if (_Description == value) return;
                _Description = value;
                RaisePropertyChanged(nameof(Description));
            }
        }

        public override string ToString()
        {
            return Description;
        }
    }
}
