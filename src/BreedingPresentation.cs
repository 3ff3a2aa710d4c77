/*
 * Adds sex tokens and a pink pregnancy countdown to creature hover text and to the mount HUD.
 * Three Harmony postfixes feed BreedingPresentation. The first handles hover text for untamed
 * creatures. The second handles the mount panel when MountInteractions does not support the
 * current saddle. The third swaps the crosshair label's font material for an outlined copy while
 * pink text is showing. Pregnancy and Sex build the pieces, and BreedingText.Insert places the
 * token right after the localized name without stacking it on repeated frames.
 */
namespace RenteNo;

using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System;
using TMPro;
using UnityEngine;

[HarmonyPatch(typeof(Character), "GetHoverText")]
internal static class WildSexHover {
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void Postfix(Character __instance, ref string __result) {
    // Only creatures without Tameable and with a sex mode are changed. An empty base result falls
    // back to the localized hover name, so the token still has a name to follow.
    if (!__instance.GetComponent<Tameable>() && AnimalSexState.Mode(__instance) != SexMode.None)
      __result = BreedingPresentation.Hover(__instance,
        string.IsNullOrEmpty(__result) ? Texts.L(__instance.GetHoverName()) : __result);
  }
  }

[HarmonyPatch(typeof(Hud), "UpdateMount")]
internal static class PregnancyMountHud {
  [HarmonyPostfix, HarmonyPriority(Priority.Last)]
  static void Postfix(Hud __instance, Player player) {
    Sadle? saddle = player.GetDoodadController() as Sadle;
    // With no saddle, Mount still runs, finds no mount and hides the pregnancy line.
    if (saddle is null || !MountInteractions.Supported(saddle))
      BreedingPresentation.Mount(__instance, player);
  }
}

[HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
internal static class PregnancyContrast {
  [HarmonyPostfix]
  static void Postfix(Hud __instance) => BreedingPresentation.HoverOutline(__instance);
}

internal static class BreedingPresentation {
  internal const string Pink = "#FF91CB";
  static TextMeshProUGUI? mountLine;
  static Material? hoverOriginal;
  static Material? hoverOutline;
  static TextMeshProUGUI? hoverLabel;

  /// <summary>
  /// Returns empty unless the creature is tamed and has Procreation, a valid ZNetView and a nonzero
  /// pregnant flag. Breeding creatures count their age from a stored start against the server clock
  /// and show a synchronizing note until both are available. Other creatures use the native
  /// pregnancy age against network time.
  /// </summary>
  internal static string Pregnancy(Character? c) {
    ZNetView? view = c ? c!.GetComponent<ZNetView>() : null;
    Procreation? proc = c ? c!.GetComponent<Procreation>() : null;
    if (!c || !c!.IsTamed() || !proc || !view || !view!.IsValid()
      || view!.GetZDO().GetLong(ZDOVars.s_pregnant, 0) == 0) return "";
    string prefix = Texts.T("Gestation : ", "Pregnancy: ");
    if (CreatureState.Breeding(c)) {
      long start = view!.GetZDO().GetLong("zf_pregnancy_start_v1", -1L);
      if (!CreatureState.HasPregnancyStart(view!.GetZDO()) || !ServerClock.TryNow(out long now))
        return prefix + Texts.T("synchronisation…", "synchronizing…");
      return prefix + Texts.Remaining(proc!.m_pregnancyDuration - ProgressMath.AgeSeconds(now, start));
    }
    return prefix + Texts.Remaining(proc!.m_pregnancyDuration -
      NativePregnancy.AgeSeconds(view!.GetZDO(), ZNet.instance.GetTime().Ticks));
  }

  internal static string Sex(Character? c, TMP_Text? label = null) {
    SexMode mode = AnimalSexState.Mode(c);
    AnimalSex sex = mode == SexMode.None ? AnimalSex.Unknown : AnimalSexState.Read(c);
    if (mode == SexMode.None || sex == AnimalSex.Unknown) return "";
    return label ? SexGlyphAtlas.Token(mode, sex, label!)
      : Texts.SexToken(mode, sex, false);
  }

  internal static string Hover(Character? c, string text) {
    if (string.IsNullOrEmpty(text)) return text;
    int headerEnd = text.IndexOf('\n');
    // Only the first line counts as the header, and its parenthesis spacing is tightened. The
    // pregnancy line goes directly beneath the header, ahead of the remaining lines.
    string header = (headerEnd < 0 ? text : text.Substring(0, headerEnd)).Replace("( ", "(").Replace(" )", ")");
    string rest = headerEnd < 0 ? "" : text.Substring(headerEnd);
    string pregnancy = Pregnancy(c);
    string token = Sex(c, Hud.instance ? Hud.instance!.m_hoverName : null);
    return BreedingText.Insert(header, Texts.L(c!.GetHoverName()), token)
      + (pregnancy.Length == 0 ? "" : "\n<color=" + Pink + ">" + pregnancy + "</color>") + rest;
  }

  internal static void Mount(Hud hud, Player player) {
    Sadle? saddle = player.GetDoodadController() as Sadle;
    Character? mount = saddle ? saddle!.GetCharacter() : null;
    // The name text persists between frames, so Insert's check for a token already in place keeps
    // it from being added again on each update.
    if (mount) hud.m_mountNameText.text = BreedingText.Insert(hud.m_mountNameText.text,
      Texts.L(mount!.GetHoverName()), Sex(mount, hud.m_mountNameText));
    string pregnancy = mount ? Pregnancy(mount) : "";
    if (pregnancy.Length == 0) { if (mountLine) mountLine!.gameObject.SetActive(false); return; }
    // The line is built once and rebuilt only when it is missing or parented to another mount
    // panel. It is a clone of the name text, anchored to the panel's top edge with its bottom 33
    // units above it and 30 units tall.
    if (!mountLine || mountLine!.transform.parent != hud.m_mountPanel.transform) {
      GameObject line = UnityEngine.Object.Instantiate(hud.m_mountNameText.gameObject,
        hud.m_mountPanel.transform, false);
      line.name = "Ellavex_Pregnancy";
      RectTransform rt = line.GetComponent<RectTransform>();
      rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(1, 1);
      rt.pivot = new Vector2(0.5f, 0); rt.anchoredPosition = new Vector2(0, 33);
      rt.sizeDelta = new Vector2(0, 30);
      mountLine = line.GetComponent<TextMeshProUGUI>();
      mountLine!.font = hud.m_mountNameText.font;
      mountLine!.fontMaterial = Outlined(hud.m_mountNameText.fontSharedMaterial);
      mountLine!.alignment = TextAlignmentOptions.Center;
      mountLine!.fontSize = 18f;
      mountLine!.raycastTarget = false;
    }
    mountLine!.gameObject.SetActive(true);
    mountLine!.text = "<color=" + Pink + ">" + pregnancy + "</color>";
  }

  static Material Outlined(Material original) {
    Material outline = new Material(original);
    outline.EnableKeyword("OUTLINE_ON");
    outline.SetColor("_OutlineColor", Color.black);
    outline.SetFloat("_OutlineWidth", 0.22f);
    outline.EnableKeyword("UNDERLAY_ON");
    outline.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.95f));
    outline.SetFloat("_UnderlayOffsetX", 1f); outline.SetFloat("_UnderlayOffsetY", -1f);
    outline.SetFloat("_UnderlaySoftness", 0.15f);
    return outline;
  }

  internal static void HoverOutline(Hud hud) {
    // When the HUD label changes, the previous outline material is destroyed first. A new one is
    // then made from the label's current material, which is kept so the label can switch back.
    if (hoverLabel != hud.m_hoverName) {
      if (hoverOutline) UnityEngine.Object.Destroy(hoverOutline);
      hoverLabel = hud.m_hoverName;
      hoverOriginal = hoverLabel!.fontSharedMaterial;
      hoverOutline = Outlined(hoverOriginal);
    }
    // Female tokens use the same pink, so a female token turns the outline on just as the
    // pregnancy line does.
    hoverLabel!.fontSharedMaterial = hoverLabel!.text.Contains("<color=" + Pink + ">")
      ? hoverOutline : hoverOriginal;
  }
}

internal static class BreedingText {
  internal static string Token(SexMode mode, AnimalSex sex, bool glyphAvailable, bool french) {
    // Hermaphrodite mode shows ⚧ whatever the glyph flag says. Otherwise the flag picks ♀ or ♂, or
    // a localized word. The leading space separates the token from the name.
    if (mode == SexMode.None || sex == AnimalSex.Unknown) return "";
    bool hermaphrodite = mode == SexMode.Hermaphrodite;
    bool female = sex == AnimalSex.Female;
    string label = hermaphrodite ? "⚧" : glyphAvailable ? (female ? "♀" : "♂") :
      (female ? (french ? "Femelle" : "Female") : (french ? "Mâle" : "Male"));
    return " <color=" + (hermaphrodite ? "#CE9BFF" : female ? BreedingPresentation.Pink : "#76BEFF") +
      ">" + label + "</color>";
  }

  internal static string Insert(string text, string localizedName, string token) {
    if (token.Length == 0) return text;
    int nameStart = text.IndexOf(localizedName, StringComparison.Ordinal);
    if (localizedName.Length == 0 || nameStart < 0) return text;
    int tokenStart = nameStart + localizedName.Length;
    // If the token already sits right after the name, the text is returned unchanged. For example,
    // "Boar (Tame)" with " ♂" becomes "Boar ♂ (Tame)", and a second call leaves it as it is.
    return text.IndexOf(token, tokenStart, StringComparison.Ordinal) == tokenStart ? text
      : text.Insert(tokenStart, token).Replace("( ", "(").Replace(" )", ")");
  }
}
