/*
 * Gives tamed animals a working saddle, mostly when Providers.Mounts is null. BuiltIns adds
 * default Wolf and Boar rules to MountUpSetup.customMounts and remembers them in defaultRigs.
 * RegisterItems clones eight tier saddles and a taming tool from existing prefabs. RefreshRecipes
 * runs after ObjectDB and ZNetScene wake. It renames the saddles, disables every tier saddle
 * recipe and builds the taming tool recipe from settings. Ensure, called after taming, clones the
 * Lox saddle onto a body bone and links it to the Tameable along with the item the rule selects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RenteNo;

internal static class StandaloneMounts
{
    internal const string ModelName = "Ellavex_RidingSaddle";
    /// <summary>
    /// Index i maps to item SaddleT(i+1) and localization key TierWord(i).
    /// </summary>
    internal static readonly string[] TierNames =
        "Meadows Saddle,Forest Saddle,Swamp Saddle,Mountain Saddle,Plains Saddle,Mistlands Saddle,Ashlands Saddle,Deep North Saddle".Split(',');
    /// <summary>
    /// The same names as one comma string, used as the default of the Saddle Names setting.
    /// </summary>
    private const string Names = "Meadows Saddle,Forest Saddle,Swamp Saddle,Mountain Saddle,Plains Saddle,Mistlands Saddle,Ashlands Saddle,Deep North Saddle";
    /// <summary>
    /// Items registered here, by prefab id; RefreshRecipes only edits recipes of ids in this map.
    /// </summary>
    private static readonly Dictionary<string, CustomItem> items = [];
    /// <summary>
    /// Rules made by AddBuiltIn, kept to tell whether customMounts still holds the built-in rule
    /// for a species.
    /// </summary>
    private static readonly Dictionary<string, MountRule> defaultRigs = [];

    /// <summary>
    /// Index 0 gives zf_biome_saddle_1 and index 7 gives zf_biome_saddle_8.
    /// </summary>
    internal static string TierWord(int index) =>
        "zf_biome_saddle_" + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// True only when the active rule is the very object AddBuiltIn stored, so a rule replaced
    /// later in customMounts counts as custom.
    /// </summary>
    internal static bool UsesDefaultRig(string species) =>
        Providers.Mounts == null && defaultRigs.TryGetValue(species, out var mine)
        && MountUpSetup.customMounts.TryGetValue(species, out var active) && ReferenceEquals(mine, active);

    internal static void BuiltIns()
    {
        // AddBuiltIn skips species already in customMounts, so those are left out of the rebuilt
        // map.
        defaultRigs.Clear();
        AddBuiltIn("Wolf", "WolfSmooth/CG/Pelvis/Spine/Spine1", 4, 120f,
            new(-0.327f, -0.127f, 0.023f), new(0.00398f, -0.177f, 0f), new(0.9f, 1.27f, 1.05f));
        AddBuiltIn("Boar", "CG/Pelvis/Spine/Spine1", 1, 60f,
            new(-0.509f, -0.2195f, 0.0495f), new(0.0189f, -0.283f, 0f), new(0.9f, 1f, 1f));
    }

    private static void Register(string id, string donor, string display)
    {
        // Skips ids already added here or already present as a prefab, so repeated calls register
        // nothing twice.
        if (items.ContainsKey(id) || PrefabManager.Instance.GetPrefab(id)) return;
        // RefreshRecipes later disables or overwrites this one-Wood recipe.
        var read = new ItemConfig
        {
            Name = display,
            Description = display,
            CraftingStation = "piece_workbench",
            Requirements = [new RequirementConfig("Wood")]
        };
        var item = new CustomItem(id, donor, read);
        ItemManager.Instance.AddItem(item);
        items.Add(id, item);
    }

    internal static void RegisterItems()
    {
        if (Providers.Mounts == null)
            for (int index = 0; index < TierNames.Length; index++)
                Register("SaddleT" + (index + 1), "SaddleLox", "$" + TierWord(index));
        if (Providers.Taming == null) Register("LMTY_TamingTool", "Club", "$zf_taming_tool");
    }

    internal static void RefreshRecipes(ObjectDB db)
    {
        // Sets the display name and disables the recipe, then rebuilds it from strings. The price
        // is comma-separated item:amount[:perLevel] and the station is prefab[:minLevel]. Any
        // malformed part returns early and leaves the recipe disabled. For example, price
        // "Resin:5" and station "piece_workbench:1" give five Resin at workbench level 1.
        void Apply(string id, string label, string price, string station)
        {
            if (!items.TryGetValue(id, out var item) || item.Recipe?.Recipe == null) return;
            var recipe = item.Recipe.Recipe;
            item.ItemDrop.m_itemData.m_shared.m_name = label;
            recipe.m_enabled = false;
            if (string.IsNullOrWhiteSpace(price)) return;
            // An empty station name means no crafting station is required.
            var stationParts = station.Trim().Split(':');
            var property = stationParts[0].Length == 0
                ? null
                : PrefabManager.Instance.GetPrefab(stationParts[0])?.GetComponent<CraftingStation>();
            // A named station whose prefab has no CraftingStation aborts.
            if (stationParts[0].Length > 0 && !property) return;
            int level = 1;
            // A level that fails to parse or is below one aborts; with no level part, the level
            // stays 1.
            if (stationParts.Length > 1 && (!int.TryParse(stationParts[1], out level) || level < 1)) return;
            List<Piece.Requirement> requirements = [];
            foreach (var piece in price.Split(','))
            {
                if (string.IsNullOrWhiteSpace(piece)) continue;
                var parts = piece.Trim().Split(':');
                var requirement = db.GetItemPrefab(parts[0].Trim())?.GetComponent<ItemDrop>();
                int extra = 0;
                // A missing item, a missing or non-positive amount, or a negative per-level amount
                // aborts the whole recipe rather than skipping that entry; "Carrot:0" disables it.
                if (!requirement || parts.Length < 2 || !int.TryParse(parts[1], out int amount) || amount < 1 ||
                    (parts.Length > 2 && (!int.TryParse(parts[2], out extra) || extra < 0))) return;
                requirements.Add(new Piece.Requirement
                {
                    m_resItem = requirement,
                    m_amount = amount,
                    m_amountPerLevel = extra,
                    m_recover = false
                });
            }
            recipe.m_craftingStation = property;
            recipe.m_minStationLevel = level;
            recipe.m_resources = requirements.ToArray();
            // A price made only of commas parses no requirement and stays disabled.
            recipe.m_enabled = requirements.Count > 0;
        }

        // Both Awake postfixes call this, and it acts only once ObjectDB and ZNetScene both exist.
        if (!db || !ZNetScene.instance) return;
        if (Providers.Mounts == null)
        {
            string[] names = StandaloneSettings.Setting("Saddle Names", Names).Split(',');
            for (int index = 0; index < TierNames.Length; index++)
            {
                // A blank or missing entry, or one equal to the default English name, falls back
                // to the localization key. For example, "Meadows Saddle,Fast" gives the key for
                // tier 1, "Fast" for tier 2 and keys for tiers 3 to 8.
                string custom = index < names.Length ? names[index].Trim() : "";
                string label = custom.Length == 0 || custom == TierNames[index] ? "$" + TierWord(index) : custom;
                // An empty price leaves these saddle recipes disabled.
                Apply("SaddleT" + (index + 1), label, "", "");
            }
        }
        foreach (var recipe in db.m_recipes)
        {
            if (!recipe || !recipe.m_item) continue;
            // Every recipe for SaddleT1 to SaddleT8 is disabled and gets the Bjorn style icon of
            // its tier, even for items not registered here; tier n uses StyleIds.Biomes[n-1].
            if (BiomeTier(recipe.m_item.gameObject.name) is int tier and > 0)
            {
                recipe.m_enabled = false;
                recipe.m_item.m_itemData.m_shared.m_icons = [SaddleStyles.Icon("Bjorn", StyleIds.Biomes[tier - 1])];
            }
        }
        // With useTamingTool off, the empty price leaves the tool recipe disabled.
        if (Providers.Taming == null)
            Apply("LMTY_TamingTool", "$zf_taming_tool", StandaloneSettings.Flag("useTamingTool", true)
                ? StandaloneSettings.Setting("TamingTool Recipe", "RawMeat:1,Carrot:1,Mushroom:1,Resin:5") : "",
                StandaloneSettings.Setting("TamingTool Station", "piece_workbench:1"));
    }

    /// <summary>
    /// Accepts only SaddleT plus one digit from 1 to 8: SaddleT3 gives 3, while SaddleT9 and
    /// SaddleT10 give 0.
    /// </summary>
    internal static int BiomeTier(string? id) =>
        id == null || id.Length != 8 || !id.StartsWith("SaddleT", StringComparison.Ordinal) || id[7] is < '1' or > '8' ? 0 : id[7] - '0';

    internal static void AddBuiltIn(string id, string path, int tier, float stamina,
        Vector3 seat, Vector3 model, Vector3 scale)
    {
        // An existing rule for the species wins, and it is then not recorded in defaultRigs.
        if (MountUpSetup.customMounts.ContainsKey(id)) return;
        var mount = new MountRule
        {
            PrefabName = id,
            mountPath = path,
            saddleTier = tier,
            stamina = StandaloneSettings.Number(id + " Stamina", stamina),
            mountPoint = seat,
            saddlePos = model,
            saddleScale = scale
        };
        MountUpSetup.customMounts.Add(id, mount);
        defaultRigs[id] = mount;
    }

    /// <summary>
    /// Returns true if the animal already had a saddle or one was fitted. Returns false when a
    /// provider exists, game state or config isn't ready, or the animal is dead, untamed or still
    /// growing. It also returns false when the rule, bone or prefabs are missing.
    /// </summary>
    internal static bool Ensure(Tameable tame)
    {
        if (Providers.Mounts != null || !tame || !ZNetScene.instance || !ObjectDB.instance
            || !Plugin.ConfigReady || PlacementLifecycle.Ending) return false;
        var view = tame.GetComponent<ZNetView>();
        var animal = tame.GetComponent<Character>();
        if (!view || !view.IsValid() || !animal
            || animal.IsDead() || !animal.IsTamed() || animal.GetComponent<Growup>()) return false;
        string species = Utils.GetPrefabName(animal.gameObject);
        // An existing saddle counts as success and is left untouched.
        if (tame.m_saddle) return true;
        if (!MountUpSetup.customMounts.TryGetValue(species, out var mount)
            || !tame.GetComponent<MonsterAI>()) return false;
        var visual = tame.transform.Find("Visual");
        if (!visual) return false;
        // Backslashes become slashes, the separator Transform.Find expects.
        string path = (mount.mountPath ?? "").Trim().Replace('\\', '/');
        Transform? body = path.Length > 0 ? visual.Find(path) : null;
        // Only an empty path falls back to a name search, and a configured path that isn't found
        // fails. The first name in this list that matches any bone, ignoring case, wins.
        if (!body && path.Length == 0)
        {
            var bones = visual.GetComponentsInChildren<Transform>(true);
            foreach (string name in new[] { "spine2", "spine1", "tail2", "spine", "neck", "head", "armature", "main", "thorax", "body", "abdomen" })
            {
                body = bones.FirstOrDefault(t => t.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (!body) continue;
                // A neck bone that isn't a direct child of Visual is replaced by its parent.
                if (name == "neck" && body.parent != visual) body = body.parent;
                break;
            }
        }
        if (!body) return false;
        bool attachment = mount.customSaddle.StartsWith("attach_", StringComparison.Ordinal);
        string selected = mount.customSaddle;
        // An empty value, an "attach_" animation name, or a number selects the item by tier. Tier
        // 0 gives Ellavex_BjornSaddle and 1–8 give SaddleTn. Any other number refuses the fit.
        // Otherwise customSaddle names the item prefab itself.
        if (selected.Length == 0 || attachment || int.TryParse(selected, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            int tier = int.TryParse(selected, NumberStyles.Integer, CultureInfo.InvariantCulture, out int literal)
                ? literal : mount.saddleTier;
            if (tier is < 0 or > 8) return false;
            selected = tier == 0 ? "Ellavex_BjornSaddle" : "SaddleT" + tier;
        }
        // The item gives only the hover name and the Tameable's saddle item; the model is always
        // cloned from the Lox saddle.
        var rider = ObjectDB.instance.GetItemPrefab(selected)?.GetComponent<ItemDrop>();
        var saddle = ZNetScene.instance.GetPrefab("Lox")?.GetComponent<Tameable>()?.m_saddle;
        if (!saddle || !rider) return false;
        var model = Object.Instantiate(saddle.gameObject, visual, false);
        model.name = ModelName;
        model.SetActive(false);
        var result = model.GetComponent<Sadle>();
        var point = new GameObject("Ellavex_RiderPoint").transform;
        point.SetParent(visual, false);
        point.SetParent(body, true);
        // The rule's rotation and seat position are offset by the global adjustments in
        // MountUpSetup.
        point.localRotation = Quaternion.Euler(mount.saddleRotation + MountUpSetup.rotationAdjust);
        point.localPosition = mount.mountPoint + MountUpSetup.Adjustment;
        model.transform.localScale = mount.saddleScale;
        // Scale is set while the model sits under Visual, and the reparent keeps its world pose,
        // so saddleScale is relative to Visual rather than the bone.
        model.transform.SetParent(body, true);
        model.transform.localPosition = mount.saddlePos;
        model.transform.localRotation = point.localRotation;
        result.m_attachPoint = point;
        result.m_maxStamina = mount.stamina;
        result.m_hoverText = rider.m_itemData.m_shared.m_name;
        if (attachment) result.m_attachAnimation = mount.customSaddle;
        // Animals whose AI avoids land get no swim stamina drain.
        if (animal.GetComponent<MonsterAI>().m_avoidLand) result.m_swimStaminaDrain = 0f;
        tame.m_saddleItem = rider;
        tame.m_saddle = result;
        // Every fitted animal gets the saddle RPC, and Bjorn also gets BearMount.
        BjornMountSetup.BindSaddleRpc(tame, view);
        if (species == "Bjorn") BearMount.Bind(tame);
        return true;
    }
}

[HarmonyPatch(typeof(Tameable), "Tame")]
internal static class StandaloneNewMount
{
    [HarmonyPostfix]
    private static void Postfix(Tameable __instance) => StandaloneMounts.Ensure(__instance);
}

[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class StandaloneWorldRecipes
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix() => StandaloneMounts.RefreshRecipes(ObjectDB.instance);
}

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class StandaloneItemRecipes
{
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void Postfix(ObjectDB __instance) => StandaloneMounts.RefreshRecipes(__instance);
}
