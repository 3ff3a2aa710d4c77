// Stand-in of the game Valheim: Humanoid, a Character with an inventory, equipped items and attacks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = Array.Empty<GameObject>();
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public RandomItem[] m_randomItems = Array.Empty<RandomItem>();
    public ItemDrop m_unarmedWeapon;

    private Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_ammoItem;
    private Attack m_currentAttack;
    private Attack m_previousAttack;
    protected float m_attackDrawTime;
    private float m_timeSinceLastAttack = 1000f;
    private VisEquipment m_visEquipment;
    private CharacterAnimEvent m_animEvent;
    private ZSyncAnimation m_zanimHumanoid;
    private bool m_itemsGiven;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_zanimHumanoid = GetComponent<ZSyncAnimation>();
    }

    protected override void Start()
    {
        base.Start();
        if (!IsPlayer()) GiveDefaultItems();
    }

    protected override void OnEnable() { base.OnEnable(); }

    protected override void OnDisable() { base.OnDisable(); }

    protected override void OnDestroy() { base.OnDestroy(); }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
                SetInAttack(false);
            }
        }
    }

    public void GiveDefaultItems()
    {
        if (m_itemsGiven) return;
        m_itemsGiven = true;
        foreach (GameObject prefab in m_defaultItems ?? Array.Empty<GameObject>()) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomShield != null && m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomArmor != null && m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomSets != null && m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items ?? Array.Empty<GameObject>()) GiveDefaultItem(prefab);
        foreach (RandomItem item in m_randomItems ?? Array.Empty<RandomItem>())
            if (item.m_prefab && UnityEngine.Random.value <= item.m_chance) GiveDefaultItem(item.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        m_inventory.AddItem(item);
        if (m_rightItem == null && item.m_shared.m_attack != null && item.m_shared.m_attack.m_attackType != Attack.AttackType.None) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;

    public override ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_attack != null && m_leftItem.m_shared.m_attack.m_attackType != Attack.AttackType.None) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    /// <summary>
    /// Every item except ammo goes into the right hand in this stub, shields and armor included.
    /// The game puts each item type in its own slot, such as left hand, helmet, chest or legs.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (m_unarmedWeapon && item == m_unarmedWeapon.m_itemData) { m_rightItem = null; return true; }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo) { m_ammoItem = item; return true; }
        if (m_rightItem != null && m_rightItem != item) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        if (triggerEquipEffects) m_equipEffects.Create(transform.position + Vector3.up, transform.rotation);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem);

    /// <summary>Drops that many of the stack in front of the character (the inventory's drop).</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + transform.up, transform.rotation);
        if (!drop) return false;
        if (amount == item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, amount);
        Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + drop.m_itemData.m_shared.m_name, drop.m_itemData.m_stack);
        return true;
    }

    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() && m_currentAttack != null || !CanMove() || IsKnockedBack() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, m_zanimHumanoid, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage())) return false;
        m_currentAttack = attack;
        m_timeSinceLastAttack = 0f;
        weapon.m_lastAttackTime = Time.time;
        SetInAttack(true);
        return true;
    }

    public override bool InAttack() => m_currentAttack != null || base.InAttack();

    /// <summary>
    /// This always returns 0 in this stub. The game works the value out from how long a bow has
    /// been drawn.
    /// </summary>
    public virtual float GetAttackDrawPercentage() => 0f;

    public Vector3 GetAimDir(Vector3 fromPoint)
    {
        Vector3 look = GetLookDir();
        Character target = m_currentAttack != null ? m_currentAttack.GetTarget() : null;
        if (!target && GetBaseAI() is MonsterAI ai) target = ai.GetTargetCreature();
        if (!target) return look;
        Vector3 dir = target.GetCenterPoint() - fromPoint;
        return dir.sqrMagnitude > 0.0001f ? dir.normalized : look;
    }

    public virtual GameObject GetHoverObject() => null;

    /// <summary>
    /// This stub removes one of any item the inventory holds and applies no food or status effect.
    /// The game applies those effects when a character consumes an item.
    /// </summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (inventory == null || item == null || !inventory.ContainsItem(item)) return false;
        inventory.RemoveOneItem(item);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        return true;
    }
}
