using System.Collections.Generic;
using System.Linq;

namespace CalbeTor.Communication
{
    /// <summary>
    /// Keeps the last capacity items added; older ones are dropped.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly Queue<T> _items;
        private readonly int _capacity;

        public CircularBuffer(int capacity)
        {
            _capacity = capacity;
            _items = new Queue<T>(capacity);
        }

        public void Add(T item)
        {
            lock (_items)
            {
                if (_items.Count == _capacity)
                    _items.Dequeue();
                _items.Enqueue(item);
            }
        }

        /// <summary>
        /// The newest count items, oldest first; all of them for 0.
        /// </summary>
        public T[] Take(int count)
        {
            lock (_items)
            {
                if (count <= 0 || count >= _items.Count)
                    return _items.ToArray();
                return _items.Skip(_items.Count - count).ToArray();
            }
        }
    }
}
