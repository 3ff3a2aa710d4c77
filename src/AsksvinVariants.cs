/*
 * Stores each Asksvin's coat variant as an integer in its networked ZDO, where 0 means none chosen
 * yet. Ensure draws a variant at random only when config is ready, placement is not ending and
 * this client owns the object. Grown carries a baby's variant over to the adult and repaints it,
 * and Label turns the stored value into localised text.
 */
using UnityEngine;

namespace RenteNo;

internal static class AsksvinVariants
{
    internal const string Key = "zf_asksvin_coat_v1";

    internal static bool IsAsksvin(Component c) => c && AnimalSexState.Species(c) == "Asksvin";

    internal static int Read(Component c)
    {
        var view = IsAsksvin(c) ? c.GetComponent<ZNetView>() : null;
        return view && view.IsValid() ? view.GetZDO().GetInt(Key) : 0;
    }

    internal static int Ensure(Component c)
    {
        if (!IsAsksvin(c)) return 0;
        var variant = Read(c);
        if (variant != 0 || !Plugin.ConfigReady || PlacementLifecycle.Ending ||
            !CreatureState.Owner(c, out var zdo)) return variant;
        variant = AsksvinCoats.Draw(Random.value);
        zdo.Set(Key, variant);
        return variant;
    }

    internal static void Grown(Component baby, GameObject adult)
    {
        if (!IsAsksvin(baby) || !IsAsksvin(adult.transform) ||
            !CreatureState.Owner(adult.transform, out var zdo)) return;
        // Ensure may draw a variant for the baby if it had none; the adult keeps its own stored
        // value when the result is 0.
        var variant = Ensure(baby);
        if (variant != 0) zdo.Set(Key, variant);
        var character = adult.GetComponent<Character>();
        if (character) AsksvinAppearance.Bind(character).Refresh(variant);
    }

    internal static string Label(Component c)
    {
        return AsksvinCoats.Valid(Read(c)) ? Texts.T("Variante : ", "Variant: ") + Read(c) switch
        {
            2 => Texts.T("Noir cendré", "Ash black"),
            1 => Texts.T("De base", "Native"),
            _ => Texts.T("Marron cuivré", "Copper brown")
        } : "";
    }
}
