/*
 * Fixed-size cache with absolute expiry: a dictionary finds each node and a linked list keeps
 * entries most recently used first, both changed together under one lock.
 */
namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Keeps at most the capacity's number of entries, each for at most the expiration after it was added;
/// past the capacity the least recently used entry goes.
/// </summary>
public class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly int _capacity;
    private readonly TimeSpan _expiration;
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime Expires)>> _nodes = new();
    private readonly LinkedList<(TKey Key, TValue Value, DateTime Expires)> _recentFirst = new();

    public LruCache(int capacity, TimeSpan expiration)
    {
        _capacity = capacity;
        _expiration = expiration;
    }

    public void Add(TKey key, TValue value)
    {
        lock (_nodes)
        {
            // Remove takes the same lock again, which Monitor allows; removing first makes a
            // re-added key start over at the front with a new expiry.
            Remove(key);
            _nodes[key] = _recentFirst.AddFirst((key, value, DateTime.UtcNow + _expiration));
            // With capacity 2 and the list holding B then A, adding C gives C, B, A and evicts the
            // last one, A.
            if (_nodes.Count > _capacity)
                Remove(_recentFirst.Last!.Value.Key);
        }
    }

    public bool Remove(TKey key)
    {
        lock (_nodes)
        {
            if (!_nodes.Remove(key, out var node))
                return false;
            _recentFirst.Remove(node);
            return true;
        }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (_nodes)
        {
            value = default;
            if (!_nodes.TryGetValue(key, out var node))
                return false;
            // Expiry counts from the add, not from reads; expired entries stay stored until read
            // here or pushed out by capacity.
            if (node.Value.Expires <= DateTime.UtcNow)
            {
                Remove(key);
                return false;
            }

            _recentFirst.Remove(node);
            _recentFirst.AddFirst(node);
            value = node.Value.Value;
            return true;
        }
    }
}
