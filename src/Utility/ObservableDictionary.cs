/*
 * 追加と削除を INotifyCollectionChanged で通知する辞書。追加順にキーを並べて持ち、通知のインデックスは
 * その並びの位置を表す（GetKeyFromIndex で戻せる）。要素は ObservableKeyValuePair で通知する。
 */
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;

namespace BrivaVo.ConnectHub.Core.Utility
{
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged where TKey : notnull
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new();
        /// <summary>
        /// Keys are kept in insertion order and in step with _dictionary under _lock; a key's
        /// position in this list is the index that notifications carry.
        /// </summary>
        private readonly List<TKey> _keys = new();
        /// <summary>
        /// Guards both collections; each mutator releases it before raising CollectionChanged, so
        /// handlers run without the lock held.
        /// </summary>
        private readonly object _lock = new();

        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public TValue this[TKey key]
        {
            get
            {
                lock (_lock)
                {
                    return _dictionary[key];
                }
            }
            set
            {
                lock (_lock)
                {
                    // Replacing the value of an existing key raises no event; only a new key is
                    // announced, through Add.
                    if (_dictionary.ContainsKey(key))
                    {
                        _dictionary[key] = value;
                        return;
                    }
                }
                Add(key, value);
            }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                lock (_lock)
                {
                    // A copy in insertion order, so later changes do not show in it and editing it
                    // leaves the dictionary unchanged.
                    return _keys.ToList();
                }
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                lock (_lock)
                {
                    return _keys.Select(x => _dictionary[x]).ToList();
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _dictionary.Count;
                }
            }
        }

        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            int index;
            lock (_lock)
            {
                // A duplicate key makes Dictionary.Add throw before _keys is touched, so both stay
                // in step and no event is raised.
                _dictionary.Add(key, value);
                _keys.Add(key);
                // The new key is always last; for example, the third key added gets index 2.
                index = _keys.Count - 1;
            }
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new List<ObservableKeyValuePair<TKey, TValue>> { new(key, value) }, index));
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public bool Remove(TKey key)
        {
            int index;
            TValue value;
            lock (_lock)
            {
                if (!_dictionary.Remove(key, out value!))
                {
                    return false;
                }
                // Linear search; the keys after it shift down one, so removing B from A, B, C
                // reports index 1 and C moves to index 1.
                index = _keys.IndexOf(key);
                _keys.RemoveAt(index);
            }
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new List<ObservableKeyValuePair<TKey, TValue>> { new(key, value) }, index));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when the value also matches by default equality; Contains and Remove
            // each take the lock on their own.
            return Contains(item) && Remove(item.Key);
        }

        public void Clear()
        {
            lock (_lock)
            {
                _dictionary.Clear();
                _keys.Clear();
            }
            // Reset carries no items or index, so listeners must read the whole collection again.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// 通知のインデックスからキーを得る。範囲外なら default
        /// </summary>
        public TKey? GetKeyFromIndex(int index)
        {
            lock (_lock)
            {
                // Positions shift after removals, so an index from an older event may now give
                // another key, or default.
                return 0 <= index && index < _keys.Count ? _keys[index] : default;
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (_lock)
            {
                return _dictionary.ContainsKey(key);
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            lock (_lock)
            {
                return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionary).Contains(item);
            }
        }

        public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
        {
            lock (_lock)
            {
                return _dictionary.TryGetValue(key, out value);
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            // Copies a snapshot in insertion order; the array needs room for Count items from
            // arrayIndex.
            Snapshot().CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Enumerates a snapshot, so changes made during enumeration neither throw nor show up
            // in it.
            return ((IEnumerable<KeyValuePair<TKey, TValue>>)Snapshot()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// 列挙中に別スレッドから追加・削除されても壊れないよう、その時点の並びを写して列挙する
        /// </summary>
        private KeyValuePair<TKey, TValue>[] Snapshot()
        {
            lock (_lock)
            {
                return _keys.Select(x => new KeyValuePair<TKey, TValue>(x, _dictionary[x])).ToArray();
            }
        }
    }
}
