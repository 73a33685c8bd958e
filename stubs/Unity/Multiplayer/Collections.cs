// Stand-in for Unity.Collections: NativeArray (a managed array here) and the data streams that Unity Transport writes and reads.
using System;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }

    /// <summary>Holds a managed array, so there is no memory to free: Dispose only lets go of it.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] items;
        public NativeArray(T[] array, Allocator allocator) => items = (T[])array.Clone();
        public NativeArray(int length, Allocator allocator) => items = new T[length];
        public int Length => items.Length;
        public T[] ToArray() => (T[])items.Clone();
        public void Dispose() => items = null;
    }

    /// <summary>One message being written; the driver's BeginSend sizes it to the message limit.</summary>
    public struct DataStreamWriter
    {
        internal byte[] buffer;
        internal int length, target;
        internal bool failed;

        /// <summary>Bytes past the limit are refused and mark the message failed, so EndSend drops it.</summary>
        public bool WriteBytes(NativeArray<byte> value)
        {
            if (failed || length + value.Length > buffer.Length) return !(failed = true);
            Array.Copy(value.items, 0, buffer, length, value.Length);
            length += value.Length;
            return true;
        }
    }

    /// <summary>One received message.</summary>
    public struct DataStreamReader
    {
        internal byte[] data;
        int read;
        public int Length => data.Length;

        public void ReadBytes(NativeArray<byte> array)
        {
            Array.Copy(data, read, array.items, 0, array.Length);
            read += array.Length;
        }
    }
}
