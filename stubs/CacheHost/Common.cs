// Stand-in for the cache server's common types that the index module uses: node addresses,
// the cache topology, a status latch and a blocking queue.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Alachisoft.NCache.Common.Enum
{
    public enum CacheTopology
    {
        Local,
        Replicated,
        Partitioned
    }
}

namespace Alachisoft.NCache.Common.Net
{
    /// <summary>A node's IP address and port.</summary>
    [Serializable]
    public class Address : IComparable, ICloneable
    {
        public Address(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        public Address(string ipAddress, int port) : this(IPAddress.Parse(ipAddress), port)
        {
        }

        public IPAddress IpAddress { get; set; }
        public int Port { get; set; }

        public object Clone()
        {
            return new Address(IpAddress, Port);
        }

        /// <summary>Orders by the IP address's bytes, then by port.</summary>
        public int CompareTo(object obj)
        {
            var other = obj as Address;
            if (other == null)
                return 1;
            byte[] mine = IpAddress?.GetAddressBytes() ?? new byte[0];
            byte[] theirs = other.IpAddress?.GetAddressBytes() ?? new byte[0];
            int result = mine.Length.CompareTo(theirs.Length);
            for (int i = 0; result == 0 && i < mine.Length; i++)
                result = mine[i].CompareTo(theirs[i]);
            return result != 0 ? result : Port.CompareTo(other.Port);
        }

        public override bool Equals(object obj)
        {
            return obj is Address && CompareTo(obj) == 0;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(IpAddress, Port);
        }

        public override string ToString()
        {
            return IpAddress + ":" + Port;
        }
    }
}

namespace Alachisoft.NCache.Common.Threading
{
    /// <summary>Status bits that threads can wait on.</summary>
    public class Latch
    {
        private byte _status;

        public Latch(byte initialStatus)
        {
            _status = initialStatus;
        }

        /// <summary>Sets the bits of <paramref name="set"/>, clears those of <paramref name="unset"/> and wakes the waiters.</summary>
        public void SetStatusBit(byte set, byte unset)
        {
            lock (this)
            {
                _status = (byte)((_status & ~unset) | set);
                Monitor.PulseAll(this);
            }
        }

        public bool IsAnyBitsSet(byte mask)
        {
            lock (this)
                return (_status & mask) != 0;
        }

        /// <summary>Blocks until a bit of the mask is set.</summary>
        public void WaitForAny(byte mask)
        {
            lock (this)
            {
                while ((_status & mask) == 0)
                    Monitor.Wait(this);
            }
        }

        public void WaitForAnyUpdated(byte mask)
        {
            WaitForAny(mask);
        }
    }
}

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>A first-in first-out queue whose remove blocks until an item is there.</summary>
    public class Queue
    {
        private readonly Queue<object> _items = new Queue<object>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public void add(object item)
        {
            lock (_items)
            {
                _items.Enqueue(item);
                Monitor.PulseAll(_items);
            }
        }

        /// <summary>Ends with ThreadInterruptedException when the waiting thread is interrupted.</summary>
        public object remove()
        {
            lock (_items)
            {
                while (_items.Count == 0)
                    Monitor.Wait(_items);
                return _items.Dequeue();
            }
        }

        public void reset()
        {
            lock (_items)
                _items.Clear();
        }
    }
}

namespace Alachisoft.NCache.Caching
{
    /// <summary>The server's service that converts stored data between formats; the module only hands it on.</summary>
    public interface IDataFormatService
    {
    }
}
