/*
 * A dictionary that serializes itself as a count plus numbered key/value pairs, so formatters such
 * as BinaryFormatter can store and restore it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Xlights.Utilities
{
    [Serializable]
    public class SerializableDictionary<TKey, TVal> : Dictionary<TKey, TVal>, ISerializable
    {
        #region Constructors
        public SerializableDictionary()
            : base() { }

        public SerializableDictionary(IDictionary<TKey, TVal> dictionary)
            : base(dictionary) { }

        public SerializableDictionary(IEqualityComparer<TKey> comparer)
            : base(comparer) { }

        public SerializableDictionary(int capacity)
            : base(capacity) { }

        public SerializableDictionary(IDictionary<TKey, TVal> dictionary, IEqualityComparer<TKey> comparer)
            : base(dictionary, comparer) { }

        public SerializableDictionary(int capacity, IEqualityComparer<TKey> comparer)
            : base(capacity, comparer) { }
        #endregion

        #region ISerializable Members
        /// <summary>
        /// Rebuilds the dictionary from ItemCount and the entries Item0 to ItemN-1 written by
        /// GetObjectData. No comparer is stored, so the restored dictionary uses TKey's default
        /// comparer, and Add throws if two stored keys are equal under it.
        /// </summary>
        protected SerializableDictionary(SerializationInfo info, StreamingContext context)
        {
            int itemCount = info.GetInt32("ItemCount");
            for (int i = 0; i < itemCount; i++)
            {
                KeyValuePair<TKey, TVal> item = (KeyValuePair<TKey, TVal>)info.GetValue(string.Format("Item{0}",i), typeof(KeyValuePair<TKey, TVal>));
                Add(item.Key, item.Value);
            }
        }
        /// <summary>
        /// Entries are numbered in enumeration order; three entries become ItemCount 3 plus Item0,
        /// Item1 and Item2, each stored as a KeyValuePair.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ItemCount", Count);
            int i = 0;
            foreach (KeyValuePair<TKey, TVal> item in this)
            {
                info.AddValue(string.Format("Item{0}", i), item, typeof(KeyValuePair<TKey, TVal>));
                i++;
            }
        }
        #endregion
    }
}
