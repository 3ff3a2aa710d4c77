// Small working replacement of the MountUp (MountUpRestored) mod: the mount table as a network package
// (global namespace, next to Setup).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MountUp;
using UnityEngine;

public static class CfgPackage
{
    static readonly PropertyInfo[] Fields = typeof(Mount).GetProperties()
        .Where(p => p.CanRead && p.CanWrite).OrderBy(p => p.Name, StringComparer.Ordinal).ToArray();

    /// <summary>Replaces the tables with the received ones (in place) and applies them again.</summary>
    public static void UnpackMounts(ZPackage pkg)
    {
        pkg.SetPos(0);
        ReadTable(pkg, Setup.customMounts);
        ReadTable(pkg, Setup.removeMounts);
        Setup.LateLoadMounts.Clear();
        int late = pkg.ReadInt();
        for (int i = 0; i < late; i++) Setup.LateLoadMounts.Add(pkg.ReadString());
        Setup.SetupMountable(false);
        Setup.SetupMountable(true);
    }

    static void ReadTable(ZPackage pkg, Dictionary<string, Mount> table)
    {
        table.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            var mount = new Mount();
            foreach (PropertyInfo p in Fields)
            {
                if (p.PropertyType == typeof(string)) p.SetValue(mount, pkg.ReadString());
                else if (p.PropertyType == typeof(int)) p.SetValue(mount, pkg.ReadInt());
                else if (p.PropertyType == typeof(float)) p.SetValue(mount, pkg.ReadSingle());
                else if (p.PropertyType == typeof(Vector3)) p.SetValue(mount, pkg.ReadVector3());
            }
            table[key] = mount;
        }
    }
}
