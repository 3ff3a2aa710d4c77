// Stand-in of the game Valheim: items and storage (ItemDrop with ItemData/SharedData, Inventory, InventoryGrid,
// InventoryGui, VariantDialog, Container, Recipe, Piece, CraftingStation, ObjectDB).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>An item lying in the world; its ItemData is saved in the ZDO.</summary>
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod,
            Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_variants;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiInvertAngleCheck;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public Vector2i m_gridPos = Vector2i.zero;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public float m_lastAttackTime;
        [NonSerialized] public bool m_pickedUp;
        [NonSerialized] public bool m_cheated;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t != ItemType.Material && t != ItemType.Consumable && t != ItemType.Trophy && t != ItemType.Misc
                && t != ItemType.Fish && t != ItemType.None && t != ItemType.AmmoNonEquipable;
        }

        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        /// <summary>
        /// This tooltip is far shorter in this stub. The game's tooltip also lists stats such as
        /// damage, armor and durability.
        /// </summary>
        public string GetTooltip(int stackOverride = -1)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(m_shared.m_description);
            sb.Append("\n");
            if (m_crafterID != 0L) sb.Append("\n$item_crafter: ").Append(m_crafterName);
            if (!m_shared.m_teleportable) sb.Append("\n$item_noteleport");
            if (m_shared.m_maxQuality > 1) sb.Append("\n$item_quality: ").Append(m_quality);
            sb.Append("\n$item_weight: ").Append(GetWeight(stackOverride).ToString("0.0", CultureInfo.InvariantCulture));
            return Localization.instance.Localize(sb.ToString());
        }

        /// <summary>Writes this item in the current format (prefab name first).</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab ? m_dropPrefab.name : "");
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads one saved item into <paramref name="item"/>; returns the saved prefab name.</summary>
        public static string Load(ZPackage pkg, ItemData item, Version.Item version)
        {
            string name = pkg.ReadString();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int n = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < n; i++) { string k = pkg.ReadString(); item.m_customData[k] = pkg.ReadString(); }
            item.m_worldLevel = version >= Version.Item.E8 ? pkg.ReadInt() : 0;
            item.m_pickedUp = version >= Version.Item.E8 && pkg.ReadBool();
            if (ObjectDB.instance)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab) item.m_dropPrefab = prefab;
            }
            return name;
        }

        public static (string, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            ItemData item = new ItemData();
            string name = Load(pkg, item, version);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop) item.m_shared = drop.m_itemData.m_shared;
            return (name, item);
        }

        public override string ToString() => m_shared.m_name + " x" + m_stack + " q" + m_quality + " @" + m_gridPos;
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;
    private float m_spawnTime;
    private uint m_loadedRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
        if (ObjectDB.instance)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
            if (prefab) m_itemData.m_dropPrefab = prefab;
        }
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register("RequestOwn", RPC_RequestOwn);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("loaded")) Save();
        else Load();
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static List<ItemDrop> GetInstances() => s_instances;

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name;
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "]";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat) return false;
        Pickup(character);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public void Pickup(Humanoid character)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        Inventory inventory = character.GetInventory();
        if (inventory == null) return;
        Load();
        ItemData copy = m_itemData.Clone();
        copy.m_pickedUp = true;
        if (!inventory.AddItem(copy)) return;
        ZNetScene.instance.Destroy(gameObject);
    }

    public void RequestOwn()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner()) return;
        m_nview.InvokeRPC("RequestOwn");
    }

    private void RPC_RequestOwn(long uid)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().SetOwner(uid);
    }

    public bool RemoveOne()
    {
        // An item without a network view (a menu or fixture object) is local: it is always its own.
        bool networked = m_nview && m_nview.IsValid();
        if (networked && !m_nview.IsOwner()) { RequestOwn(); return false; }
        if (m_itemData.m_stack <= 1)
        {
            if (networked) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
            return true;
        }
        m_itemData.m_stack--;
        Save();
        return true;
    }

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
        m_loadedRevision = m_nview.GetZDO().DataRevision;
    }

    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision) return;
        m_loadedRevision = zdo.DataRevision;
        LoadFromZDO(m_itemData, zdo);
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        string p = index < 0 ? "" : index + "_";
        zdo.Set(p + "durability", itemData.m_durability);
        zdo.Set(p + "stack", itemData.m_stack);
        zdo.Set(p + "quality", itemData.m_quality);
        zdo.Set(p + "variant", itemData.m_variant);
        zdo.Set(p + "crafterID", itemData.m_crafterID);
        zdo.Set(p + "crafterName", itemData.m_crafterName ?? "");
        zdo.Set(p + "worldLevel", itemData.m_worldLevel);
        zdo.Set(p + "pickedUp", itemData.m_pickedUp);
        zdo.Set(p + "dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in itemData.m_customData)
        {
            zdo.Set(p + "data_" + i, kv.Key);
            zdo.Set(p + "data__" + i, kv.Value ?? "");
            i++;
        }
        zdo.Set("loaded", true);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        string p = index < 0 ? "" : index + "_";
        itemData.m_durability = zdo.GetFloat(p + "durability", itemData.m_durability);
        itemData.m_stack = zdo.GetInt(p + "stack", itemData.m_stack);
        itemData.m_quality = zdo.GetInt(p + "quality", itemData.m_quality);
        itemData.m_variant = zdo.GetInt(p + "variant", itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(p + "crafterID", itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(p + "crafterName", itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(p + "worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool(p + "pickedUp", itemData.m_pickedUp);
        int n = zdo.GetInt(p + "dataCount", -1);
        if (n < 0) return;
        itemData.m_customData.Clear();
        for (int i = 0; i < n; i++) itemData.m_customData[zdo.GetString(p + "data_" + i)] = zdo.GetString(p + "data__" + i);
    }

    /// <summary>Spawns a drop of <paramref name="amount"/> of the item at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate<GameObject>(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (!drop) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    public Action m_onChanged;

    private string m_name;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width;
    private int m_height;
    private float m_totalWeight;

    /// <summary>
    /// This stub drops the background sprite. The game keeps it so the inventory GUI can show it.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name; m_width = w; m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) room += i.m_shared.m_maxStackSize - i.m_stack;
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int moved = Mathf.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
                free.m_stack += moved;
                item.m_stack -= moved;
            }
            while (item.m_stack > 0)
            {
                Vector2i slot = FindEmptySlot(true);
                if (slot.x < 0) break;
                // As in the game, a rest that fits one slot goes in as the item itself.
                if (item.m_stack <= item.m_shared.m_maxStackSize) { item.m_gridPos = slot; m_inventory.Add(item); break; }
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize);
                part.m_gridPos = slot;
                item.m_stack -= part.m_stack;
                m_inventory.Add(part);
            }
        }
        else
        {
            Vector2i slot = FindEmptySlot(true);
            if (slot.x < 0) return false;
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, true);

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowStack)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        bool added;
        if (at != null)
        {
            if (!allowStack || at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality) return false;
            int moved = Mathf.Min(at.m_shared.m_maxStackSize - at.m_stack, amount);
            at.m_stack += moved;
            added = moved == amount;
        }
        else
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
            added = true;
        }
        Changed();
        return added;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp;
        return AddItem(item) ? item : null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int n = Mathf.Min(item.m_stack, amount);
            item.m_stack -= n; amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) n += item.m_stack;
        return n;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            ItemDrop.ItemData copy = item.Clone();
            if (AddItem(copy)) fromInventory.RemoveItem(item);
            else if (copy.m_stack != item.m_stack) fromInventory.RemoveItem(item, item.m_stack - copy.m_stack);
        }
        Changed();
        fromInventory.Changed();
    }

    /// <summary>Moves the stacks of <paramref name="fromInventory"/> whose item this inventory already holds.</summary>
    public int StackAll(Inventory fromInventory, bool animate = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || CountItems(item.m_shared.m_name) == 0) continue;
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData free = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (free == null) break;
                int n = Mathf.Min(free.m_shared.m_maxStackSize - free.m_stack, item.m_stack);
                free.m_stack += n; item.m_stack -= n; moved += n;
            }
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        }
        Changed();
        fromInventory.Changed();
        return moved;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.CurrentVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (string name, ItemDrop.ItemData loaded) = ItemDrop.ItemData.Load(pkg, version);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Debug.LogWarning("Inventory " + m_name + ": missing item prefab " + name);
                continue;
            }
            loaded.m_shared = drop.m_itemData.m_shared;
            loaded.m_dropPrefab = prefab;
            m_inventory.Add(loaded);
        }
        Changed();
    }

    public void Changed()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
        m_onChanged?.Invoke();
    }

    public override string ToString() => m_name + " " + m_width + "x" + m_height + " items=" + m_inventory.Count;
}

/// <summary>The GUI grid of one inventory.</summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;

    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// This stub only stores the inventory. The game also rebuilds and refreshes the grid's slot
    /// elements.
    /// </summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => m_inventory = inventory;

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null) return false;
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            // Swap the two stacks.
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(at);
            bool a = fromInventory.AddItem(at, at.m_stack, from.x, from.y, false);
            bool b = m_inventory.AddItem(item, item.m_stack, pos.x, pos.y, false);
            return a && b;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

/// <summary>Lets the player pick one of an item's variants.</summary>
public class VariantDialog : MonoBehaviour
{
    public Transform m_listRoot;
    public GameObject m_elementPrefab;
    public float m_spacing = 70f;
    public int m_gridWidth = 4;
    public Action<int> m_selected;

    private List<GameObject> m_elements = new List<GameObject>();

    public void Setup(ItemDrop.ItemData item)
    {
        gameObject.SetActive(true);
        foreach (GameObject e in m_elements) UnityEngine.Object.Destroy(e);
        m_elements.Clear();
        if (!m_listRoot) return;
        for (int i = 0; i < item.m_shared.m_variants; i++)
        {
            GameObject element = m_elementPrefab
                ? UnityEngine.Object.Instantiate<GameObject>(m_elementPrefab, m_listRoot)
                : new GameObject("Variant" + i, typeof(RectTransform));
            element.transform.SetParent(m_listRoot, false);
            element.SetActive(true);
            RectTransform rt = element.GetComponent<RectTransform>();
            if (rt)
            {
                rt.sizeDelta = new Vector2(64f, 64f);
                rt.anchoredPosition = new Vector2(i % m_gridWidth * m_spacing, -(i / m_gridWidth) * m_spacing);
            }
            m_elements.Add(element);
        }
    }

    /// <summary>The variant buttons, one per element (drawn as IMGUI so the host can click them).</summary>
    private void OnGUI()
    {
        GUILayout.Label("Variants: " + m_elements.Count + " in " + string.Join("/", ElementPath()));
        for (int i = 0; i < m_elements.Count; i++)
            if (GUILayout.Button("Variant " + i)) { OnClick(i); return; }
    }

    private IEnumerable<string> ElementPath()
    {
        List<string> path = new List<string>();
        if (m_elements.Count == 0) return path;
        for (Transform t = m_elements[0].transform.parent; t && t != m_listRoot; t = t.parent) path.Insert(0, t.name);
        path.Insert(0, m_listRoot ? m_listRoot.name : "");
        return path;
    }

    public void OnClick(int index)
    {
        gameObject.SetActive(false);
        m_selected?.Invoke(index);
    }
}

/// <summary>Storage in the world; its inventory is saved in the ZDO and opened through RPCs.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    public GameObject m_open;
    public GameObject m_closed;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;
    private string m_lastDataString = "";

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
        Load();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool IsOwner() => m_nview && m_nview.IsOwner();

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "");
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!m_nview || !m_nview.IsValid()) return false;
        long playerID = Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        // This stub has no ward check. The game can also refuse to open a container inside a ward
        // the player has no access to.
        if (!CheckAccess(playerID))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", playerID);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// This stub ignores playerID, so it refuses a Private container to everyone. In the game, the
    /// container's creator can open it.
    /// </summary>
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_privacy == PrivacySetting.Group;

    public void SetInUse(bool inUse)
    {
        if (!m_nview || !m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        if (m_open) m_open.SetActive(inUse);
        if (m_closed) m_closed.SetActive(!inUse);
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if ((IsInUse() || m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0 && uid != ZDOMan.GetSessionID()) || !CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "OpenRespons", false);
            return;
        }
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
    }

    public bool TakeAll(Humanoid character)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestTakeAll", Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L);
        return true;
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if (IsInUse() || !CheckAccess(playerID)) { m_nview.InvokeRPC(uid, "TakeAllRespons", false); return; }
        ZDOMan.instance.ForceSendZDO(uid, m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "TakeAllRespons", true);
    }

    private void RPC_TakeAllRespons(long uid, bool granted)
    {
        if (!Player.m_localPlayer || !granted) return;
        m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
    }

    public int StackAll()
    {
        Player player = Player.m_localPlayer;
        if (!player || m_inventory == null) return 0;
        return m_inventory.StackAll(player.GetInventory());
    }

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    private void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        string data = pkg.GetBase64();
        m_nview.GetZDO().Set(ZDOVars.s_items, data);
        m_lastRevision = m_nview.GetZDO().DataRevision;
        m_lastDataString = data;
    }

    private bool Load()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        string data = zdo.GetString(ZDOVars.s_items);
        m_lastRevision = zdo.DataRevision;
        if (data == m_lastDataString || string.IsNullOrEmpty(data)) return false;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
        m_lastDataString = data;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    public long GetCreator() => m_creator;
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public float m_rangeBuild = 20f;

    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    private void Awake() => m_allStations.Add(this);
    private void OnDestroy() => m_allStations.Remove(this);

    /// <summary>One, plus one for each extension of this station standing within its reach.</summary>
    public int GetLevel()
    {
        // Every extension in reach counts in this stub, even two of the same kind. In the game,
        // each kind of extension adds at most one level.
        int level = 1;
        foreach (StationExtension e in StationExtension.s_all)
            if (e && e.m_craftingStation && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance) level++;
        return level;
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;

    /// <summary>Opens the inventory with this station's recipes.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // This stub has no roof check. In the game, a station that needs a roof cannot be used
        // under open sky.
        Player player = user as Player;
        if (hold || !player || !InventoryGui.instance) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public static CraftingStation GetCraftingStation(Vector3 point)
    {
        foreach (CraftingStation s in m_allStations) if (Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }
}

/// <summary>A piece that raises the level of a crafting station near it (forge bellows, anvils ...).</summary>
public class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> s_all = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
    public override string ToString() => (m_item ? m_item.name : "?") + " x" + m_amount;
}

/// <summary>The item and recipe database.</summary>
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject p) ? p : null;
}
