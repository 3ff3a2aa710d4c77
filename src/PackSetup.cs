/*
 * Sets up mount saddlebags: it binds server and client settings, registers a craftable bag item
 * whose recipe is parsed from a text setting, and drives per-mount storage components. A repeating
 * scan in Tick attaches MountPackStorage to tamed or equipped characters. Input turns shortcut
 * presses into open or remove requests on that storage. Private game fields and methods are
 * reached through Harmony accessors built once when the class loads. The static Active set and the
 * scan timer are shared state, and End clears them when a session stops. Configure must run before
 * anything reads the setting entries, which start out null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenteNo;

internal static class MountPacks
{
    internal const string Id = "Ellavex_MountSaddlebags";
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<int> Columns = null!, Rows = null!, MaxPairs = null!;
    internal static ConfigEntry<string> Cost = null!;
    internal static ConfigEntry<KeyboardShortcut> OpenKey = null!, RemoveKey = null!;
    /// <summary>
    /// MountPackStorage instances currently in play; CancelGui and End walk this set.
    /// </summary>
    internal static readonly HashSet<MountPackStorage> Active = [];
    /// <summary>
    /// Harmony field references that read and write private game fields directly, without per-call
    /// reflection lookups.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Container, Inventory> InventoryField =
        AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
    internal static readonly AccessTools.FieldRef<Container, ZNetView> ViewField =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Container, bool> InUseField =
        AccessTools.FieldRefAccess<Container, bool>("m_inUse");
    internal static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    /// <summary>
    /// Delegates bound to private game methods, so they can be called like ordinary methods.
    /// </summary>
    private static readonly System.Action<InventoryGui> CloseGui =
        AccessTools.MethodDelegate<System.Action<InventoryGui>>(
            AccessTools.Method(typeof(InventoryGui), "CloseContainer"));
    private static readonly Func<Player, bool> TakeInput =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    private static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly Func<PrivateArea, Vector3, float, bool> Inside =
        AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsInside"));
    private static readonly Func<PrivateArea, long, bool> Permitted =
        AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    private static readonly Func<PrivateArea, bool> AreaEnabled =
        AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
            AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
    private static CustomItem? item;
    private static float nextScan;

    /// <summary>
    /// Returns true when no enabled ward covers the point, or when at least one covering ward lets
    /// the player in, either as its creator or through IsPermitted. Example: two enabled wards
    /// cover the point and only the second permits the player, so any and allowed both end true and
    /// access is granted. `&amp;&amp;` binds tighter than `||`, so IsPermitted is checked even when
    /// the area has no Piece.
    /// </summary>
    internal static bool Access(long player, Vector3 point)
    {
        bool any = false, allowed = false;
        foreach (PrivateArea area in (List<PrivateArea>)Areas.GetValue(null)!)
        {
            if (!area || !AreaEnabled(area) || !Inside(area, point, 0)) continue;
            Piece? piece = area.GetComponent<Piece>();
            any = true;
            if (piece && piece.GetCreator() == player || Permitted(area, player)) allowed = true;
        }
        return !any || allowed;
    }

    /// <summary>
    /// Binds every setting, then runs a one-time migration guarded by a stored revision number.
    /// After that migration has run, later calls return right after binding.
    /// </summary>
    internal static void Configure(ConfigFile config)
    {
        Enabled = config.Bind("Mount Storage", "Crafting enabled", true,
            Ul("Server setting. Disabling prevents new crafting/equipping; existing bags remain accessible."));
        Columns = config.Bind("Mount Storage", "Columns", 3,
            Ul("Server columns per pair for new/empty bags. Filled pairs retain saved dimensions until emptied.",
                new AcceptableValueRange<int>(2, 8)));
        Rows = config.Bind("Mount Storage", "Rows", 2,
            Ul("Server rows per pair for new/empty bags. Filled pairs retain saved dimensions until emptied.",
                new AcceptableValueRange<int>(1, 6)));
        MaxPairs = config.Bind("Mount Storage", "Maximum equipped pairs", 1,
            Ul("Server limit: one pair by default, optionally two. Lowering it never removes existing bags or cargo.",
                new AcceptableValueRange<int>(1, 2)));
        Cost = config.Bind("Mount Storage", "Crafting requirements", "Iron:10,LeatherScraps:20,BronzeNails:20,TrollHide:15",
            Ul("Server workbench recipe shared by Bjorn, Lox, Asksvin and Moose, unique Prefab:positiveAmount pairs."));
        OpenKey = config.Bind("Client", "Open saddlebags shortcut", new KeyboardShortcut(KeyCode.Tab),
            "Open player and mount inventories together, mounted or aiming at a supported mount on foot.");
        RemoveKey = config.Bind("Client", "Remove empty saddlebags shortcut", new KeyboardShortcut(KeyCode.Tab, KeyCode.LeftShift),
            "Remove one empty pair while on foot or mounted. If both pairs are filled, neither is removed.");
        ConfigEntry<int> revision = config.Bind("Migrations", "Saddlebags policy revision", 0,
            "Local adoption of the requested saddlebag defaults, preserving custom settings and occupied saved slots.");
        if (revision.Value >= 26) return;
        // Migrations rewrite only values that exactly match older defaults, so custom settings
        // survive. Example: 4 columns with 2 rows becomes 3 columns, but 4 columns with 3 rows
        // stays as it is.
        ConfigMigrations.Backup(config);
        if (Columns.Value == 4 && Rows.Value == 2) Columns.Value = 3;
        if (Cost.Value is "LeatherScraps:8,DeerHide:4,BronzeNails:10" or "Iron:10,LeatherScraps:20,BronzeNails:20,LoxPelt:4")
            Cost.Value = "Iron:10,LeatherScraps:20,BronzeNails:20,TrollHide:15";
        if (OpenKey.Value.MainKey == KeyCode.G && !OpenKey.Value.Modifiers.Any())
            OpenKey.Value = new KeyboardShortcut(KeyCode.Tab);
        if (RemoveKey.Value.MainKey == KeyCode.G &&
            RemoveKey.Value.Modifiers.SequenceEqual([KeyCode.LeftShift]))
            RemoveKey.Value = new KeyboardShortcut(KeyCode.Tab, KeyCode.LeftShift);
        // Stores the revision and saves, so the backup and rewrites are not repeated on the next
        // start.
        revision.Value = 26;
        config.Save();
    }

    /// <summary>
    /// Matches by the name of the item's drop prefab, so a null item or a missing prefab counts as
    /// no match.
    /// </summary>
    internal static bool IsItem(ItemDrop.ItemData? data) => data != null && data.m_dropPrefab &&
        Utils.GetPrefabName(data.m_dropPrefab) == Id;

    /// <summary>
    /// Parses the Cost text into recipe requirements and throws FormatException on any bad entry.
    /// Example: "Iron:10,Iron:5" fails on the duplicate name, "Iron:-1" fails because
    /// NumberStyles.None rejects the sign, and an empty string fails because its single part has no
    /// colon. Amounts must fall between 1 and 10000, and the recipe between 1 and 16 entries.
    /// </summary>
    private static RequirementConfig[] Requirements()
    {
        List<RequirementConfig> requirements = [];
        HashSet<string> names = new(StringComparer.Ordinal);
        foreach (string pair in Cost.Value.Split(','))
        {
            string[] parts = pair.Trim().Split(':');
            if (parts.Length != 2 || parts[0].Length == 0 || !names.Add(parts[0]) ||
                !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int amount) || amount is < 1 or > 10_000)
                throw new FormatException("Saddlebag requirements must be unique Prefab:positiveAmount pairs");
            requirements.Add(new(parts[0], amount, 0, false));
        }
        if (requirements.Count is 0 or > 16) throw new FormatException("Saddlebag recipe size");
        return [.. requirements];
    }

    /// <summary>
    /// Registers the bag item once, since later calls return early. The `disabled` flag starts true
    /// and is cleared when the requirements cannot be parsed or name a prefab without an ItemDrop.
    /// In that case the item is still registered, with an empty recipe that is then switched off.
    /// </summary>
    internal static void Register()
    {
        if (item != null) return;
        RequirementConfig[] requirements;
        bool disabled = true;
        try
        {
            requirements = Requirements();
            if (requirements.Any(r =>
                    !PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>()))
            {
                requirements = [];
                disabled = false;
            }
        }
        catch (FormatException ex)
        {
            requirements = [];
            disabled = false;
            Plugin.Error("Saddlebag crafting disabled: " + ex.Message);
        }
        item = new CustomItem(Id, "LeatherScraps", new()
        {
            Name = "$zf_mount_packs",
            Description = "$zf_mount_packs_desc",
            CraftingStation = "piece_workbench",
            MinStationLevel = 1,
            Amount = 1,
            Requirements = requirements
        });
        // Turns the cloned prefab into a single, non-stacking material weighing 2 with its own
        // icon. Its original renderers are hidden, and MountPackVisual supplies the visible model.
        GameObject ingredient = item.ItemPrefab;
        ItemDrop.ItemData.SharedData shared = ingredient.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_maxStackSize = 1;
        shared.m_weight = 2;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxQuality = 1;
        Texture2D iconTexture = SaddleStyles.Texture("storage-packs-icon");
        shared.m_icons = new[] { Sprite.Create(iconTexture,
            new Rect(0, 0, iconTexture.width, iconTexture.height), new Vector2(.5f, .5f), 100) };
        foreach (Renderer renderer in ingredient.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        MountPackVisual.ItemModel(ingredient.transform);
        ItemManager.Instance.AddItem(item);
        // The recipe is disabled if the requirements were unusable or the server setting turns
        // crafting off.
        if (!disabled || !Enabled.Value) item.Recipe.Recipe.m_enabled = false;
        Plugin.Info("Registered our craftable saddlebags; PackBeasts is not a dependency.");
    }

    /// <summary>
    /// Rebuilds the recipe's resources from ObjectDB using the current Cost value. Any failure,
    /// whether a parse error or a missing material, leaves crafting disabled rather than
    /// half-updated. This call does nothing until both the item and ObjectDB exist.
    /// </summary>
    internal static void RefreshRecipe()
    {
        if (item?.Recipe == null || !ObjectDB.instance) return;
        try
        {
            RequirementConfig[] chosen = Requirements();
            List<Piece.Requirement> resources = [];
            foreach (RequirementConfig requirement in chosen)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(requirement.Item);
                if (!prefab || !prefab.GetComponent<ItemDrop>())
                    throw new InvalidOperationException("Missing saddlebag material " + requirement.Item);
                resources.Add(new()
                {
                    m_resItem = prefab.GetComponent<ItemDrop>(),
                    m_amount = requirement.Amount,
                    m_amountPerLevel = 0,
                    m_recover = false
                });
            }
            item.Recipe.Recipe.m_resources = [.. resources];
            item.Recipe.Recipe.m_enabled = Enabled.Value;
        }
        catch (Exception ex)
        {
            item.Recipe.Recipe.m_enabled = false;
            Plugin.Error("Saddlebag crafting disabled: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns null for characters that are not eligible for storage. Otherwise it reuses or adds
    /// the MountPackStorage component and calls its Bind each time, so repeated calls are expected.
    /// </summary>
    internal static MountPackStorage? Bind(Character character)
    {
        if (!PlacementLifecycle.StorageLive(character)) return null;
        MountCapabilities.EnableCommands(character);
        MountPackStorage storage = character.GetComponent<MountPackStorage>();
        if (!storage) storage = character.gameObject.AddComponent<MountPackStorage>();
        storage.Bind();
        return storage;
    }

    /// <summary>
    /// Throttled to one scan every 3 seconds of real time. PackTransfers.Tick only runs on those
    /// scans, not every frame.
    /// </summary>
    internal static void Tick()
    {
        if (!ZNet.instance || !ZNetScene.instance || PlacementLifecycle.Ending) return;
        if (Plugin.ConfigReady && Time.realtimeSinceStartup >= nextScan)
        {
            nextScan = Time.realtimeSinceStartup + 3;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                // Skips characters that are neither tamed nor already carrying mount equipment.
                if (!candidate || !candidate.IsTamed() && !MountCapabilities.HasEquipment(candidate)) continue;
                if (PlacementLifecycle.Live(candidate))
                {
                    MountPlacement.Bind(candidate);
                    StyledSaddleEquip.Bind(candidate.GetComponent<Tameable>());
                }
                if (PlacementLifecycle.StorageLive(candidate)) Bind(candidate);
            }
            PackTransfers.Tick();
        }
    }

    /// <summary>
    /// Prefers the mount the player is riding. Otherwise it falls back to the hovered object's
    /// parent Character, and returns null if storage is unsupported there.
    /// </summary>
    internal static Character? Target(Player player)
    {
        if (player.GetDoodadController() is Sadle saddle && saddle && MountCapabilities.StorageSupported(saddle.GetCharacter()))
            return saddle.GetCharacter();
        GameObject hovered = player.GetHoverObject();
        Character? character = hovered ? hovered.GetComponentInParent<Character>() : null;
        if (!character || !MountCapabilities.StorageSupported(character)) return null;
        return character;
    }

    internal static void Input(InventoryGui gui)
    {
        Player? player = Player.m_localPlayer;
        if (!Plugin.ConfigReady || PlacementLifecycle.Ending || !player || player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || !ZNet.instance || !ZNetScene.instance || MountPanel.Blocked) return;
        // Remove is checked first and blocks open. With the defaults, Shift+Tab would also satisfy
        // the plain Tab shortcut, so without this order one press would trigger both actions.
        bool remove = Pressed(RemoveKey.Value);
        bool open = !remove && Pressed(OpenKey.Value);
        if (!remove && !open) return;
        MountPackContainer? current = Current.Invoke(gui) as MountPackContainer;
        // While the inventory is showing, only removal of the mount bag currently on screen is
        // handled. The GUI is closed before the removal request.
        if (InventoryGui.IsVisible())
        {
            if (remove && current && current!.Storage && current.Storage!.CanEdit)
            {
                ConsumeInventory();
                Close(current.Storage);
                current.Storage.RequestRemove();
            }
            return;
        }
        if (!TakeInput(player)) return;
        Character? target = Target(player);
        MountPackStorage? storage = target ? Bind(target!) : null;
        // Open and remove both need equipped, usable and recoverable storage.
        if (!storage || !storage!.Equipped || !storage.Usable || !storage.Recoverable) return;
        ConsumeInventory();
        if (remove)
        {
            storage.RequestRemove();
            return;
        }
        // Opens the inventory screen with no container first, then lets the storage attach its own
        // container.
        gui.Show(null, 1);
        storage.RequestOpen(gui);
    }

    /// <summary>
    /// Clears the "Inventory" button state, so the same key press is not read again as that button.
    /// </summary>
    private static void ConsumeInventory() => ZInput.ResetButtonStatus("Inventory");

    /// <summary>
    /// A shortcut with no main key never fires. Each modifier must be held, and a LeftShift
    /// modifier also accepts RightShift.
    /// </summary>
    private static bool Pressed(KeyboardShortcut key)
    {
        return key.MainKey != KeyCode.None && ZInput.GetKeyDown(key.MainKey) &&
               key.Modifiers.All(k => ZInput.GetKey(k) || k == KeyCode.LeftShift && ZInput.GetKey(KeyCode.RightShift));
    }

    internal static void CancelGui(InventoryGui gui)
    {
        // Iterates a snapshot, so the set may change during the calls without breaking the loop.
        foreach (MountPackStorage s in Active.ToArray()) if (s) s.CancelOpen(gui);
    }
    internal static string KeyLabel(KeyboardShortcut shortcut) => shortcut.ToString();

    /// <summary>
    /// Closes the GUI only when it is showing this storage's container, leaving any other open
    /// container alone.
    /// </summary>
    internal static void Close(MountPackStorage storage)
    {
        if (storage.Container && InventoryGui.instance && Current.Invoke(InventoryGui.instance) == storage.Container)
            CloseGui(InventoryGui.instance);
    }

    /// <summary>
    /// Releases every live storage and resets the timer and transfers. A new session then starts
    /// scanning at once.
    /// </summary>
    internal static void End()
    {
        foreach (MountPackStorage storage in Active.ToArray()) if (storage) storage.Release();
        Active.Clear();
        nextScan = 0;
        PackTransfers.Reset();
    }

    /// <summary>
    /// Reports a character as having storage from elsewhere when it holds any Container other than
    /// MountPackContainer. The same applies when its ZDO carries that bool flag or a non-empty
    /// saved items array.
    /// </summary>
    internal static bool Foreign(Character character)
    {
        if (character.GetComponentsInChildren<Container>(true).Any(x => x is not MountPackContainer)) return true;
        ZNetView view = character.GetComponent<ZNetView>();
        ZDO? zdo = view && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null) return zdo.GetBool("anwo_pb_bags") ||
                                (zdo.GetByteArray(ZDOVars.s_items, null)?.Length ?? 0) > 0;
        return false;
    }

    /// <summary>
    /// Shows the text chosen by Texts.T from the two versions at the center of the screen, but only
    /// when a local player and the HUD exist.
    /// </summary>
    internal static void Message(string fr, string en)
    {
        if (Player.m_localPlayer && MessageHud.instance)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Texts.T(fr, en));
    }

    /// <summary>
    /// Returns false and closes the GUI when the open container is a mount bag whose storage is
    /// gone or no longer editable. Any other container passes through unchanged.
    /// </summary>
    internal static bool ValidGui(InventoryGui gui)
    {
        if (Current.Invoke(gui) is not MountPackContainer container) return true;
        if (container.Storage && container.Storage!.CanEdit) return true;
        CloseGui(gui);
        return false;
    }

    /// <summary>
    /// Marks the setting as admin-only for the configuration manager, with an optional value range.
    /// </summary>
    internal static ConfigDescription Ul(string description, AcceptableValueBase? range = null) =>
        new(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
}

/// <summary>
/// Container subclass used for mount bags. Storage links back to the owning storage, and the empty
/// private Awake hides Container's own so its usual setup does not run.
/// </summary>
internal sealed class MountPackContainer : Container
{
    internal MountPackStorage? Storage;
    private new void Awake() { }
}
