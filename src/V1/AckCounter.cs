/*
 * Tracks, per key, how many predicted actions still await their server echo and when the last one
 * was added. Prediction patches call Add when they act early and TryConsume when the echo arrives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ItemLagFix.V1;

// Counts predicted actions per key so the matching server echo can be swallowed. Entries older than
// the expiry are dropped instead of consumed, so a lost echo never swallows a later, real one.
internal sealed class AckCounter<TKey>
{
    private struct Entry
    {
        public int Count;
        public float Time;
    }

    private readonly float expiry;
    private readonly string name;
    private readonly Dictionary<TKey, Entry> map = new Dictionary<TKey, Entry>();

    internal AckCounter(string name, float expirySeconds = 20f)
    {
        this.name = name;
        expiry = expirySeconds;
    }

    internal void Add(TKey key)
    {
        Entry e;
        // A missing key leaves e zeroed, so the first Add sets Count to 1.
        map.TryGetValue(key, out e);
        e.Count++;
        e.Time = UnityEngine.Time.realtimeSinceStartup;
        map[key] = e;
    }

    internal bool TryConsume(TKey key)
    {
        Entry e;
        if (!map.TryGetValue(key, out e)) return false;
        // Age runs from the latest Add, so entries added at t=0 and t=15 both survive until t=35,
        // then expire together.
        if (UnityEngine.Time.realtimeSinceStartup - e.Time > expiry)
        {
            map.Remove(key);
            Plugin.Debug("[" + name + "] dropped stale pending confirmation for " + key);
            return false;
        }
        e.Count--;
        if (e.Count <= 0)
            map.Remove(key);
        else
            map[key] = e;
        return true;
    }

    internal void Clear()
    {
        map.Clear();
    }
}
