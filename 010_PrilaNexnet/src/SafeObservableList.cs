using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace PrilaNex.net
{
    /// <summary>
    /// A list that may be changed from any thread. Changes are made under a lock; each
    /// CollectionChanged/PropertyChanged handler runs on the thread that subscribed it (through
    /// SafeEvent), so a WPF view bound on the UI thread may watch a list filled by the engine.
    /// </summary>
    public class SafeObservableList<T> : IList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        readonly List<T> items = new List<T>();
        readonly object sync = new object();
        readonly SafeEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs> collectionChanged;
        readonly SafeEvent<PropertyChangedEventHandler, PropertyChangedEventArgs> propertyChanged;

        public SafeObservableList()
        {
            collectionChanged = new SafeEvent<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(this);
            propertyChanged = new SafeEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>(this);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { collectionChanged.Subscribe(value); }
            remove { collectionChanged.Unsubscribe(value); }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { propertyChanged.Subscribe(value); }
            remove { propertyChanged.Unsubscribe(value); }
        }

        void OnChanged(NotifyCollectionChangedEventArgs args)
        {
            propertyChanged.Raise(new PropertyChangedEventArgs("Count"));
            propertyChanged.Raise(new PropertyChangedEventArgs("Item[]"));
            collectionChanged.Raise(args);
        }

        public int Count { get { lock (sync) return items.Count; } }

        public bool IsReadOnly { get { return false; } }

        public T this[int index]
        {
            get { lock (sync) return items[index]; }
            set
            {
                T old;
                lock (sync)
                {
                    old = items[index];
                    items[index] = value;
                }
                OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, old, index));
            }
        }

        public void Add(T item)
        {
            Insert(Count, item);
        }

        public void AddRange(IEnumerable<T> newItems)
        {
            foreach (T item in new List<T>(newItems))
                Add(item);
        }

        public void Insert(int index, T item)
        {
            lock (sync)
            {
                if (index > items.Count) index = items.Count;
                items.Insert(index, item);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        public void RemoveAt(int index)
        {
            T old;
            lock (sync)
            {
                old = items[index];
                items.RemoveAt(index);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, old, index));
        }

        public bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Removes every item the predicate picks; returns how many were removed.
        /// </summary>
        public int RemoveWhere(Func<T, bool> predicate)
        {
            int removed = 0;
            for (int i = Count - 1; i >= 0; i--)
            {
                if (predicate(this[i]))
                {
                    RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        public void Clear()
        {
            lock (sync) items.Clear();
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Index of the item whose key equals key, in a list kept sorted by that key; when none
        /// does, the bitwise complement of the index where it would go (as List.BinarySearch).
        /// </summary>
        public int BinarySearch<TKey>(Func<T, TKey> keySelector, TKey key)
        {
            var comparer = Comparer<TKey>.Default;
            lock (sync)
            {
                int lo = 0, hi = items.Count - 1;
                while (lo <= hi)
                {
                    int mid = lo + (hi - lo) / 2;
                    int c = comparer.Compare(keySelector(items[mid]), key);
                    if (c == 0) return mid;
                    if (c < 0) lo = mid + 1;
                    else hi = mid - 1;
                }
                return ~lo;
            }
        }

        /// <summary>
        /// Inserts the item where it keeps the list sorted by the key.
        /// </summary>
        public void SortedInsert<TKey>(Func<T, TKey> keySelector, T item)
        {
            int index = BinarySearch(keySelector, keySelector(item));
            Insert(index < 0 ? ~index : index, item);
        }

        public int IndexOf(T item) { lock (sync) return items.IndexOf(item); }

        public bool Contains(T item) { lock (sync) return items.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { lock (sync) items.CopyTo(array, arrayIndex); }

        /// <summary>
        /// Enumerates a copy, so another thread may change the list meanwhile.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            T[] copy;
            lock (sync) copy = items.ToArray();
            return ((IEnumerable<T>)copy).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        #region IList

        object IList.this[int index] { get { return this[index]; } set { this[index] = (T)value; } }
        bool IList.IsFixedSize { get { return false; } }
        bool ICollection.IsSynchronized { get { return true; } }
        object ICollection.SyncRoot { get { return sync; } }
        int IList.Add(object value) { Add((T)value); return Count - 1; }
        bool IList.Contains(object value) { return value is T && Contains((T)value); }
        int IList.IndexOf(object value) { return value is T ? IndexOf((T)value) : -1; }
        void IList.Insert(int index, object value) { Insert(index, (T)value); }
        void IList.Remove(object value) { if (value is T) Remove((T)value); }
        void ICollection.CopyTo(Array array, int index) { lock (sync) ((ICollection)items).CopyTo(array, index); }

        #endregion
    }

    /// <summary>
    /// Read-only view of a SafeObservableList: readers see its items and its change events, only
    /// the owner changes it.
    /// </summary>
    public class ReadOnlySafeObservableList<T> : IList<T>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        readonly SafeObservableList<T> list;

        public ReadOnlySafeObservableList(SafeObservableList<T> list)
        {
            this.list = list;
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add { list.CollectionChanged += value; }
            remove { list.CollectionChanged -= value; }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { list.PropertyChanged += value; }
            remove { list.PropertyChanged -= value; }
        }

        public int Count { get { return list.Count; } }

        public bool IsReadOnly { get { return true; } }

        public T this[int index] { get { return list[index]; } set { throw new NotSupportedException(); } }

        public int IndexOf(T item) { return list.IndexOf(item); }

        public bool Contains(T item) { return list.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { list.CopyTo(array, arrayIndex); }

        public IEnumerator<T> GetEnumerator() { return list.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        void ICollection<T>.Add(T item) { throw new NotSupportedException(); }
        void ICollection<T>.Clear() { throw new NotSupportedException(); }
        bool ICollection<T>.Remove(T item) { throw new NotSupportedException(); }
        void IList<T>.Insert(int index, T item) { throw new NotSupportedException(); }
        void IList<T>.RemoveAt(int index) { throw new NotSupportedException(); }

        #region IList

        object IList.this[int index] { get { return list[index]; } set { throw new NotSupportedException(); } }
        bool IList.IsFixedSize { get { return false; } }
        bool IList.IsReadOnly { get { return true; } }
        bool ICollection.IsSynchronized { get { return true; } }
        object ICollection.SyncRoot { get { return ((ICollection)list).SyncRoot; } }
        int IList.Add(object value) { throw new NotSupportedException(); }
        void IList.Clear() { throw new NotSupportedException(); }
        bool IList.Contains(object value) { return ((IList)list).Contains(value); }
        int IList.IndexOf(object value) { return ((IList)list).IndexOf(value); }
        void IList.Insert(int index, object value) { throw new NotSupportedException(); }
        void IList.Remove(object value) { throw new NotSupportedException(); }
        void IList.RemoveAt(int index) { throw new NotSupportedException(); }
        void ICollection.CopyTo(Array array, int index) { ((ICollection)list).CopyTo(array, index); }

        #endregion
    }
}
