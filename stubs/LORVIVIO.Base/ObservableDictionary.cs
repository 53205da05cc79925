// Stand-in for the outside tools framework's observable dictionary: keeps its pairs in insertion
// order and tells bound views of every change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace LORVIVIO.Base.Collections
{
    /// <summary>
    /// A dictionary that enumerates its key/value pairs in insertion order and raises collection
    /// and property change notifications.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        #region Events
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion // Events

        #region Variables
        private readonly List<KeyValuePair<TKey, TValue>> m_pairs = new List<KeyValuePair<TKey, TValue>>();
        #endregion // Variables

        #region Properties
        public int Count
        {
            get { return m_pairs.Count; }
        }

        public TValue this[TKey key]
        {
            get
            {
                int index = IndexOfKey(key);
                if (index < 0)
                {
                    throw new KeyNotFoundException(String.Format("The key '{0}' is not in the dictionary.", key));
                }
                return m_pairs[index].Value;
            }
            set
            {
                int index = IndexOfKey(key);
                if (index < 0)
                {
                    Add(key, value);
                    return;
                }
                KeyValuePair<TKey, TValue> oldPair = m_pairs[index];
                m_pairs[index] = new KeyValuePair<TKey, TValue>(key, value);
                OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, m_pairs[index], oldPair, index));
            }
        }
        #endregion // Properties

        #region Public Methods
        public void Add(TKey key, TValue value)
        {
            if (IndexOfKey(key) >= 0)
            {
                throw new ArgumentException(String.Format("The key '{0}' is already in the dictionary.", key));
            }
            m_pairs.Add(new KeyValuePair<TKey, TValue>(key, value));
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, m_pairs[m_pairs.Count - 1], m_pairs.Count - 1));
        }

        public bool Remove(TKey key)
        {
            int index = IndexOfKey(key);
            if (index < 0)
            {
                return false;
            }
            KeyValuePair<TKey, TValue> pair = m_pairs[index];
            m_pairs.RemoveAt(index);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, pair, index));
            return true;
        }

        public void Clear()
        {
            m_pairs.Clear();
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool ContainsKey(TKey key)
        {
            return IndexOfKey(key) >= 0;
        }

        public bool ContainsValue(TValue value)
        {
            return m_pairs.Exists(pair => EqualityComparer<TValue>.Default.Equals(pair.Value, value));
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return m_pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion // Public Methods

        #region Private Methods
        private int IndexOfKey(TKey key)
        {
            return m_pairs.FindIndex(pair => EqualityComparer<TKey>.Default.Equals(pair.Key, key));
        }

        private void OnChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("Count"));
                PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
            }
        }
        #endregion // Private Methods
    } // ObservableDictionary
} // LORVIVIO.Base.Collections {Namespace}
