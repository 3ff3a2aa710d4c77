/*
 * Lets imported entries temporarily override a dictionary and later be undone. Before snapshots
 * the local entries only once until Restore, and After snapshots the result after import. Restore
 * reverts only the keys that still hold the imported object, either putting the local value back
 * or removing the key. It then re-adds any local keys that have disappeared and clears both
 * snapshots. Without both snapshots, Restore only clears them.
 */
using System;
using System.Collections.Generic;

namespace RenteNo
{
    internal sealed class ImportedRegistry<T> where T : class
    {
        private Dictionary<string, T> local;
        private Dictionary<string, T> imported;

        internal void Before(Dictionary<string, T> values)
        {
            if (local == null)
                local = new Dictionary<string, T>(values, StringComparer.Ordinal);
        }

        internal void After(Dictionary<string, T> values)
        {
            imported = new Dictionary<string, T>(values, StringComparer.Ordinal);
        }

        internal void Restore(Dictionary<string, T> values)
        {
            if (local != null && imported != null)
            {
                foreach (KeyValuePair<string, T> entry in imported)
                {
                    // The reference check leaves alone any entry that was replaced after the
                    // import.
                    if (values.TryGetValue(entry.Key, out T current) && ReferenceEquals(current, entry.Value))
                    {
                        if (local.TryGetValue(entry.Key, out T original))
                            values[entry.Key] = original;
                        else
                            values.Remove(entry.Key);
                    }
                }
                foreach (KeyValuePair<string, T> entry in local)
                {
                    if (!values.ContainsKey(entry.Key))
                        values[entry.Key] = entry.Value;
                }
            }
            local = imported = null;
        }
    }
}
