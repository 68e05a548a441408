using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// Dictionary whose indexer can be bound to: every change raises PropertyChanged for the
    /// indexer ("Item[]"), so a binding such as ChangedSettings[SpeedX] follows its entry.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyPropertyChanged
    {
        private readonly Dictionary<TKey, TValue> mDictionary = new Dictionary<TKey, TValue>();

        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get { return mDictionary[key]; }
            set
            {
                mDictionary[key] = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            }
        }

        /// <summary>
        /// A copy of the keys, so entries can be set while the keys are walked.
        /// </summary>
        public ICollection<TKey> Keys
        {
            get { return new List<TKey>(mDictionary.Keys); }
        }

        public void Add(TKey key, TValue value)
        {
            mDictionary.Add(key, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        public bool ContainsKey(TKey key)
        {
            return mDictionary.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return mDictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
