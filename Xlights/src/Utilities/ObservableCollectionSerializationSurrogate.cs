/*
 * Serializes an ObservableCollection<T> as a plain T[] stored under the key given to the
 * constructor. On read it builds a new collection from that array, so handlers attached to the old
 * collection do not carry over.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace Xlights.Utilities
{
    sealed class ObservableCollectionSerializationSurrogate<T>
      : ISerializationSurrogate
    {
        private string _key;

        public ObservableCollectionSerializationSurrogate(string key)
        {
            _key = key;
        }
        public void GetObjectData(
          object obj, SerializationInfo info, StreamingContext context)
        {
            ObservableCollection<T> oc = obj as ObservableCollection<T>;
            info.AddValue(_key, oc.ToArray());
        }

        public object SetObjectData(
          object obj, SerializationInfo info, StreamingContext context,
          ISurrogateSelector selector)
        {
            T[] items = (T[])info.GetValue(_key, typeof(T[]));
            return new ObservableCollection<T>(items);
        }
    }
}
