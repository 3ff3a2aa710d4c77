/*
 * Decides whether an external mod's mounted-attack code, rather than this plugin, owns ranged
 * combat for the current rider. The provider type and its members are looked up once and cached,
 * while the provider's enabled setting is read on every call.
 */
using System;using System.Linq;using System.Reflection;using BepInEx.Configuration;using HarmonyLib;
namespace RenteNo;

// Indirect reflection against the presence of the separate Odin Horse
// integration.
internal static class ExternalMountedCombat {
    /// <summary>
    /// searched stays true even when no provider type is found, so the assembly scan never repeats.
    /// </summary>
    static bool searched;static FieldInfo enabled;static Func<Player,bool> riding;
    internal static bool Handles(Player player){
        // Ownership follows currently selected character and provider state.
        if(!Plugin.PreferExternalCombat.Value||!player||!player.IsAttached())return false;
        Sadle sadle=player.GetDoodadController() as Sadle;Character actor=sadle?sadle.GetCharacter():null;
        // Mounts that this plugin's registry controls are never handed to the provider.
        if(!actor||MountRegistry.Controls(Utils.GetPrefabName(actor.gameObject)))return false;
        if(!searched){
            searched=true;
            Type type=AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("OdinHorse.MountedAttacks",false)).FirstOrDefault(t=>t!=null);
            // riding is bound only if IsRidingMount takes a Player and returns bool; otherwise
            // Handles always returns false.
            if(type!=null){enabled=AccessTools.Field(type,"Enabled");MethodInfo m=AccessTools.Method(type,"IsRidingMount",new[]{typeof(Player)});if(m!=null&&m.ReturnType==typeof(bool))riding=AccessTools.MethodDelegate<Func<Player,bool>>(m);}
        }
        ConfigEntry<bool> entry=enabled?.GetValue(null) as ConfigEntry<bool>;
        return entry!=null && entry.Value && riding!=null && riding(player);
    }
}
