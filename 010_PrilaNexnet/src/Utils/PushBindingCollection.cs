/*
 * Keeps a target object and, when items are added, passes it to each new PushBinding's
 * SetupTargetBinding.
 */
using System;
using System.Collections.Specialized;
using System.Windows;

namespace PrilaNex.net.Utils
{
    public class PushBindingCollection : FreezableCollection<PushBinding>
    {
        /// <summary>
        /// With this constructor TargetObject stays null and no change handler is attached.
        /// </summary>
        public PushBindingCollection()
        {            
        }

        /// <summary>
        /// Only this constructor subscribes to collection changes, so only its instances set up
        /// bindings on add.
        /// </summary>
        public PushBindingCollection(DependencyObject targetObject)
        {
            this.TargetObject = targetObject;
            ((INotifyCollectionChanged)this).CollectionChanged += CollectionChanged;
        }

        private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add is acted on; removed, replaced or reset items get no call.
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var newItem in e.NewItems)
                {
                    ((PushBinding)newItem).SetupTargetBinding(TargetObject);
                }
            }
        }

        public DependencyObject TargetObject { get; private set; }
    }
}
