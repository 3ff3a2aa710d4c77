// Small working replacement of the LetMeTameYou mod: the tame list as a network package.
using System.Linq;
using System.Reflection;
using TameConfig = LetMeTameYou.LetMeTameYou.TameConfig;

namespace LetMeTameYou.RPC
{
    public static class CfgPackage
    {
        /// <summary>The packed list, built once and reused until someone clears it.</summary>
        public static ZPackage zpack;

        static readonly PropertyInfo[] Fields = typeof(TameConfig).GetProperties()
            .Where(p => p.CanRead && p.CanWrite).OrderBy(p => p.Name, System.StringComparer.Ordinal).ToArray();

        public static ZPackage PackTamelist()
        {
            if (zpack != null) return zpack;
            var pkg = new ZPackage();
            pkg.Write(LetMeTameYou.customTamesList.Count);
            foreach (var pair in LetMeTameYou.customTamesList)
            {
                pkg.Write(pair.Key);
                foreach (PropertyInfo p in Fields)
                {
                    object value = p.GetValue(pair.Value);
                    if (p.PropertyType == typeof(string)) pkg.Write((string)value ?? "");
                    else if (p.PropertyType == typeof(bool)) pkg.Write((bool)value);
                    else if (p.PropertyType == typeof(int)) pkg.Write((int)value);
                    else if (p.PropertyType == typeof(float)) pkg.Write((float)value);
                }
            }
            zpack = pkg;
            return pkg;
        }

        /// <summary>Replaces the tame list with the received one and applies it.</summary>
        public static void UnpackTamelist(ZPackage pkg)
        {
            pkg.SetPos(0);
            int count = pkg.ReadInt();
            LetMeTameYou.customTamesList.Clear();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                var config = new TameConfig();
                foreach (PropertyInfo p in Fields)
                {
                    if (p.PropertyType == typeof(string)) p.SetValue(config, pkg.ReadString());
                    else if (p.PropertyType == typeof(bool)) p.SetValue(config, pkg.ReadBool());
                    else if (p.PropertyType == typeof(int)) p.SetValue(config, pkg.ReadInt());
                    else if (p.PropertyType == typeof(float)) p.SetValue(config, pkg.ReadSingle());
                }
                LetMeTameYou.customTamesList[key] = config;
            }
            zpack = null;
            if (ZNetScene.instance) TameManager.LoadInCreatures(LetMeTameYou.customTamesList);
        }
    }
}
