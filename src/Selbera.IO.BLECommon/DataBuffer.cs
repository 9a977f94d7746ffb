using System;
using System.Collections.Generic;

namespace Selbera.IO.BLECommon
{
    /// <summary>
    /// 数据缓冲区：通知线程写入，轮询线程读取
    /// </summary>
    public class DataBuffer<T>
    {
        private readonly List<T> _items;
        private readonly object _lock = new object();

        public DataBuffer(int capacity)
        {
            _items = new List<T>(capacity);
        }

        public int Available
        {
            get { lock (_lock) { return _items.Count; } }
        }

        public bool IsEmpty()
        {
            return Available == 0;
        }

        public void Write(T[] data)
        {
            lock (_lock) { _items.AddRange(data); }
        }

        /// <summary>
        /// Hands out all that is held, or null when nothing is.
        /// </summary>
        public void Read(out T[] data)
        {
            Read(out data, int.MaxValue);
        }

        /// <summary>
        /// Hands out at most count items, or null when nothing is held; the rest stay.
        /// </summary>
        public void Read(out T[] data, int count)
        {
            lock (_lock)
            {
                int n = Math.Min(count, _items.Count);
                data = n == 0 ? null : _items.GetRange(0, n).ToArray();
                _items.RemoveRange(0, n);
            }
        }

        public void Clear()
        {
            lock (_lock) { _items.Clear(); }
        }
    }
}
