/*
 * Observable command collection with a settable IsSelected flag.
 */
using System.Collections.ObjectModel;

namespace PrilaNex.net
{
    public class CommandList : ObservableCollection<DelegateCommand>
    {
        public bool IsSelected { get; set; }
    }
}
