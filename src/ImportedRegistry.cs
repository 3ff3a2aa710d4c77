/*
 * Snapshots a dictionary before and after an import so Restore can undo that import. Before
 * snapshots only once per cycle, and After records the imported state. Restore reverts or removes
 * only keys still holding the same imported object, re-adds missing local keys, and then clears
 * both snapshots. If a snapshot is missing, Restore only clears.
 */
using System;
using System.Collections.Generic;

namespace RenteNo;

internal sealed class ImportedRegistry<T> where T : class
{
    private Dictionary<string, T>? local, imported;
    internal void Before(IDictionary<string, T> values)
    {
        if (local == null) local = new Dictionary<string, T>(values, StringComparer.Ordinal);
    }
    internal void After(IDictionary<string, T> values) => imported = new Dictionary<string, T>(values, StringComparer.Ordinal);
    internal void Restore(IDictionary<string, T> values)
    {
        if (local != null && imported != null)
        {
            foreach (var pair in imported)
                if (values.TryGetValue(pair.Key, out var valueItem) && ReferenceEquals(valueItem, pair.Value))
                {
                    if (local.TryGetValue(pair.Key, out var original)) values[pair.Key] = original;
                    else values.Remove(pair.Key);
                }
            foreach (var pair in local)
                if (!values.ContainsKey(pair.Key)) values[pair.Key] = pair.Value;
        }
        local = imported = null;
    }
}
