/*
 * Keeps a pool of reusable byte buffers for item data. Init fills a queue with IOWriterQueueCount
 * + 10 buffers numbered from 2000, GetFreeBuffer hands one out under a lock, and Free empties it
 * and puts it back. Each MyBuffer appends data with CopyBuffer and grows in whole steps of the
 * configured size when an append would not fit. Free only resets the length, so a grown array
 * stays grown after it returns to the pool.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.EwsApi.Extension
{
    public class BufferManager
    {
        private static int max_buffer_count = CloudConfig.Instance.IOWriterQueueCount + 10;
        private static int buffer_id_header = 2000;
        private static int bufItemIdIndex = 0;
        public static Queue<MyBuffer> _FreeBuffer = new Queue<MyBuffer>(max_buffer_count);

        /// <summary>
        /// Fills the pool; with a queue count of 5 it enqueues 15 buffers with ids 2000 to 2014.
        /// </summary>
        public static void Init()
        {
            bufItemIdIndex = 0;
            while (bufItemIdIndex < max_buffer_count)
            {
                MyBuffer ni = new MyBuffer(bufItemIdIndex + buffer_id_header);
                _FreeBuffer.Enqueue(ni);
                bufItemIdIndex++;
            }
        }

        public static MyBuffer GetFreeBuffer()
        {
            lock (_FreeBuffer)
            {
                if (_FreeBuffer.Count > 0)
                {
                    MyBuffer ni = _FreeBuffer.Dequeue();
                    LogFactory.LogInstance.WriteDebug(string.Format("BufferManager::GetFreeBuffer Dequeue buffer item[{0}] from manager with [{1}] left."
                        , ni.BufId, _FreeBuffer.Count));
                    return ni;
                }
                else
                {
                    // An empty pool does not block: a new buffer is created and handed out, and
                    // Free will later add it to the queue, so the pool can grow beyond its initial
                    // count.
                    MyBuffer ni = new MyBuffer(bufItemIdIndex + buffer_id_header);
                    return ni;
                }
            }
        }

        public static void Free(MyBuffer buffer)
        {
            lock (_FreeBuffer)
            {
                // The length is reset before queuing, so the next caller starts appending at
                // offset 0.
                buffer.Free();
                _FreeBuffer.Enqueue(buffer);
                LogFactory.LogInstance.WriteDebug(string.Format("BufferManager::Free Enqueue buffer item[{0}] with [{1}] buffer left in manager."
                    , buffer.BufId, _FreeBuffer.Count));
            }
        }
    }

    /// <summary>
    /// 复用于保存Item数据的Buffer
    /// </summary>
    public class MyBuffer
    {
        int _reassignCapacity = CloudConfig.Instance.IOWriterBufferSize * 1024 * 1024;//capacity added when an item's length is more than the capacity
        int _capacity = CloudConfig.Instance.IOWriterBufferSize * 1024 * 1024;       //initial size of each Item data buffer, grown for larger ones
        int _length = 0;
        public byte[] Buffer;
        public int Capacity { get { return _capacity; } }
        public int Length { get { return _length; } }
        public int BufId { get; private set; }

        public MyBuffer(int bufId)
        {
            Buffer = new byte[_capacity];
            BufId = bufId;
        }

        /// <summary>
        /// Appends length bytes from the start of source after the data already held. For example,
        /// with a 1 MiB step, a buffer holding 0.5 MiB that receives 2 MiB raises its capacity 1 →
        /// 2 → 3 MiB. A 3 MiB array is then allocated, and the first 0.5 MiB is copied into it
        /// before the append.
        /// </summary>
        public void CopyBuffer(byte[] source, int length)
        {
            bool reallocateBuffer = false;
            while (_length + length > _capacity)
            {
                _capacity += _reassignCapacity;
                reallocateBuffer = true;
            }
            if (reallocateBuffer)
            {
                byte[] newBuffer = new byte[_capacity];
                System.Array.Copy(Buffer, newBuffer, _length);
                Buffer = newBuffer;
            }
            System.Array.Copy(source, 0, Buffer, _length, length);
            _length += length;
            LogFactory.LogInstance.WriteDebug(string.Format("[ITSH] MyBuffer CopyBuffer, bufId[{0}], _capacity[{1}], length[{2}], _length[{3}].", BufId, _capacity, length, _length));
        }

        public void Free()
        {
            Reset();
        }

        internal void Reset()
        {
            _length = 0;
        }
    }
}
