using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace PrilaNex.net
{
    /// <summary>
    /// Implements <see cref="INotifyPropertyChanged"/> interface.
    /// An abstract class that can be used as a base of any derived class
    /// that intended to implement <see cref="INotifyPropertyChanged"/> interface 
    /// and notify all its observers about properties changing.
    /// Implementing classes must raise <see cref="PropertyChanged"/> event in every dependednt's properties setter.
    /// Optionally <see cref="RaisePropertyChanged"/> method can be overridden to provide additional verification.
    /// </summary>
    public abstract class PropertyChangedNotifier : INotifyPropertyChanged
    {
        /// <summary>
        /// The property changed event.
        /// </summary>
        [field: NonSerialized]
        SafeEvent<PropertyChangedEventHandler, PropertyChangedEventArgs> _event;

        #region Public Methods

        /// <summary>
        /// The only constructor.
        /// </summary>
        public PropertyChangedNotifier()
        {
            // Each instance owns its own handler list, bound to this instance as the sender passed
            // to every handler.
            _event = new SafeEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(this);
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Handlers are grouped by the dispatcher of the subscribing thread, so each handler
            // later runs on that thread.
            add { _event.Subscribe(value); }
            // Removal only affects handlers added from the calling thread's dispatcher; a handler
            // added on another thread stays subscribed.
            remove { _event.Unsubscribe(value); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes <see cref="PropertyChanged"/> event handler that allows to this class to notify all of its observers of property changing.
        /// </summary>
        /// <param name="propertyName">Name of the property that must be used in the <see cref="PropertyChanged"/> event arguments. 
        /// See example below for details.</param>
        /// <example>
        /// public class Dog : PropertyChangedNotifier
        /// {
        ///    public string Name 
        ///    {
        ///       get { return _name; }
        ///       set
        ///       {
        ///          if(_name != value)
        ///          {
        ///             _name = value;
        ///             
        ///             //now raise an event with the appropriate property name
        ///             RaisePropertyChanged("Name");
        ///          }
        ///       }
        ///    }
        /// }
        /// </example>
		protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
            // Listeners on the raising thread run synchronously; listeners on other threads are
            // invoked on their own dispatchers, or queued while a safe-change block is open.
            _event.Raise(new PropertyChangedEventArgs(propertyName));
		}


		/// <summary>
		/// Verifies a property name. This method can be called before the property is used, for instance, 
		/// before calling <see cref="RaisePropertyChanged"/> method.
		/// </summary>
		/// <param name="propertyName">Name of the property that will be verified by this method.</param>
		/// <remarks>
		/// This method effective only in debug mode. Does nothing in release mode.
		/// </remarks>
		[Conditional("DEBUG")]
        protected void VerifyPropertyName(string propertyName)
        {
            if (!string.IsNullOrEmpty(propertyName))
            {
                // The result is not checked, so an unknown name does not fail here.
                var prop = GetType().GetProperty(propertyName);
            }
        }

        /// <summary>
        /// True when the reported name is null or empty, which means all properties changed, or
        /// when it matches the name being watched.
        /// </summary>
        public static bool HasPropertyChanged(string desPropName, string repPropName)
        {
            return string.IsNullOrEmpty(repPropName) || (repPropName == desPropName);
        }

        #endregion

        public virtual object Clone()
        {
            // MemberwiseClone would share the original's handler list, so the copy gets a fresh
            // one and starts with no subscribers.
            PropertyChangedNotifier n = (PropertyChangedNotifier)MemberwiseClone();
            n._event = new SafeEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(n);
            return n;
        }
    }
}
