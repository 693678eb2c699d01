/*
 * Keeps byte arrays by key in a dictionary of linked-list nodes ordered by use, most recent first,
 * with Bytes holding the sum of the stored lengths. TryGet and Put both move a key to the front,
 * and Put evicts from the tail until the new array fits the limit.
 */
using System.Collections.Generic;

namespace Diavolo
{
    /// <summary>
    /// Bounded least-recently-used cache for decoded clip data, limited by total byte size.
    /// Not thread-safe.
    /// </summary>
    internal sealed class PcmCache
    {
        readonly long limit;
        readonly Dictionary<string, LinkedListNode<Entry>> entries =
            new Dictionary<string, LinkedListNode<Entry>>();
        readonly LinkedList<Entry> recent = new LinkedList<Entry>();

        internal long Bytes { get; private set; }

        internal PcmCache(long limit)
        {
            this.limit = limit;
        }

        internal bool TryGet(string key, out byte[] data)
        {
            LinkedListNode<Entry> node;
            if (!entries.TryGetValue(key, out node))
            {
                data = null;
                return false;
            }
            // A hit moves the node to the front, so it is evicted last.
            recent.Remove(node);
            recent.AddFirst(node);
            data = node.Value.Data;
            return true;
        }

        internal void Put(string key, byte[] data)
        {
            LinkedListNode<Entry> existing;
            // A replaced key is removed first so its old size does not count against the new one;
            // for an array over the limit this leaves the key absent.
            if (entries.TryGetValue(key, out existing))
            {
                Bytes -= existing.Value.Data.LongLength;
                recent.Remove(existing);
                entries.Remove(key);
            }

            // A single clip above the whole budget is never retained.
            if (data.LongLength > limit)
                return;

            // Evicts oldest first: with limit 10 holding A (5 bytes, oldest) and B (3), putting 4
            // bytes evicts A and leaves 3 + 4 = 7.
            while (Bytes + data.LongLength > limit && recent.Last != null)
            {
                var old = recent.Last;
                Bytes -= old.Value.Data.LongLength;
                // Each entry stores its key so the tail node's dictionary entry can be found and
                // removed.
                entries.Remove(old.Value.Key);
                recent.RemoveLast();
            }

            var node = recent.AddFirst(new Entry { Key = key, Data = data });
            entries[key] = node;
            Bytes += data.LongLength;
        }

        sealed class Entry
        {
            internal string Key;
            internal byte[] Data;
        }
    }
}
