// Stand-in of the game Valheim: Player, the local viking: controls read from ZInput, hover and interaction
// with what it looks at, attacks (with bow drawing), attaching to chairs and saddles, doodad control
// (riding), teleporting, skills and stamina.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mimics Valheim's local player. Update acts only on the owned local instance: it reads ZInput
/// into SetControls, hover and Use interaction, and hotbar use. FixedUpdate pins an attached player
/// to its attach point, runs teleport and stamina, and turns the attack flags that SetControls
/// stored into StartAttack calls. Instances join a static list in Awake and leave it in OnDestroy,
/// and the range queries walk that list.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_localPlayerExists;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_maxInteractDistance = 5f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 5f;
    public Transform m_eye;

    private long m_playerID;
    private string m_playerName = "";
    private Skills m_skills;
    private float m_stamina = 100f;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private float m_lastHoverInteractTime;
    private int m_interactMask;
    private bool m_attached;
    private string m_attachAnimation = "";
    private Transform m_attachPoint;
    private Vector3 m_detachOffset = Vector3.zero;
    private Collider[] m_attachColliders;
    private IDoodadController m_doodadController;
    private float m_lookPitch;
    private bool m_attack;
    private bool m_attackHold;
    private bool m_secondaryAttack;
    private bool m_secondaryAttackHold;
    private bool m_blocking;
    private bool m_toggleBlock;
    private bool m_autoRun;
    private float m_queuedAttackTimer;
    private float m_queuedSecondAttackTimer;
    private bool m_weaponLoaded;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos = Vector3.zero;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private bool m_ghostMode;
    private bool m_crownMode;
    private readonly List<string> m_actionQueue = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (!m_skills) m_skills = gameObject.AddComponent<Skills>();
        if (!m_eye) m_eye = transform.Find("EyePos");
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
    }

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnEnable() { base.OnEnable(); }

    protected override void OnDisable() { base.OnDisable(); }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
            m_localPlayerExists = false;
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        m_localPlayerExists = true;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        view.GetZDO().Set(ZDOVars.s_playerID, playerID);
        view.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }

    /// <summary>Read from the player's ZDO, as for any player in the game (the local field only before it has one).</summary>
    public long GetPlayerID()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : m_playerID;
    }
    public string GetPlayerName()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view && view.IsValid() ? view.GetZDO().GetString(ZDOVars.s_playerName, m_playerName) : m_playerName;
    }
    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills;
    public float GetStamina() => m_stamina;
    public override Vector3 GetEyePoint() => m_eye ? m_eye.position : base.GetEyePoint();
    public override GameObject GetHoverObject() => m_hovering;
    public Transform GetAttachPoint() => m_attachPoint;
    public override bool IsAttached() => m_attached;
    public override bool IsDebugFlying() => base.IsDebugFlying();
    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// Always false in this stub, so TakeInput never blocks input for a cutscene; in Valheim the
    /// result depends on the player's current state.
    /// </summary>
    public bool InCutscene() => false;
    public bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghost) { m_ghostMode = ghost; }
    public bool InCrownMode() => m_crownMode;
    /// <summary>
    /// Always false in this stub, so a minor action never cancels a bow draw; in Valheim it is true
    /// while a minor-action animation such as equipping plays.
    /// </summary>
    public bool InMinorAction() => false;
    public bool IsWeaponLoaded() => m_weaponLoaded;
    public int GetActionQueueCount() => m_actionQueue.Count;
    public void ClearActionQueue() { m_actionQueue.Clear(); }
    /// <summary>
    /// In this stub nothing is ever taken from the queue and carried out; it is only emptied while
    /// attacking. In Valheim, queued actions such as equipping or eating are run from it over time.
    /// </summary>
    private void UpdateActionQueue(float dt) { if (InAttack()) m_actionQueue.Clear(); }
    public override float GetNoiseRange() => IsCrouching() ? 5f : IsRunning() ? 30f : 15f;

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            if (!p) continue;
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in s_players)
            if (p && Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    public static Player GetCrownedPlayerInRange(Vector3 point, float range)
    {
        foreach (Player p in s_players)
            if (p && p.InCrownMode() && Vector3.Distance(p.transform.position, point) < range) return p;
        return null;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else Debug.Log("Message: " + msg);
    }

    // ---------------------------------------------------------------- frame

    private void Update()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner() || this != m_localPlayer) return;
        bool takeInput = TakeInput();
        UpdateHover();
        if (takeInput)
        {
            PlayerControls();
            if (ZInput.GetButtonDown("Use"))
            {
                bool alt = ZInput.GetButton("AltPlace");
                if (m_hovering) Interact(m_hovering, false, alt);
                else if (m_doodadController != null) StopDoodadControl();
            }
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
        }
        UpdateActionQueue(Time.deltaTime);
    }

    protected override void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateAttach();
        base.FixedUpdate();
        UpdateAttach();
        UpdateTeleport(dt);
        UpdateStamina(dt);
        if (this == m_localPlayer && !IsDead()) PlayerAttackInput(dt);
    }

    private void LateUpdate()
    {
        UpdateAttach();
    }

    /// <summary>
    /// In this stub, running while moving drains a fixed 10 stamina per second, and at all other
    /// times stamina regenerates at m_staminaRegen with no delay; in Valheim drain and regeneration
    /// also depend on skills and equipment, and regeneration starts after a delay.
    /// </summary>
    private void UpdateStamina(float dt)
    {
        if (IsRunning() && GetMoveDir().magnitude > 0.1f) m_stamina = Mathf.Max(0f, m_stamina - 10f * dt);
        else m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    /// <summary>
    /// This stub checks fewer open windows than Valheim, which also blocks input while panels such
    /// as the minimap or a trader's store are shown.
    /// </summary>
    public bool TakeInput()
    {
        bool result = !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !global::Menu.IsVisible();
        if (IsDead() || InCutscene() || IsTeleporting()) result = false;
        return result;
    }

    /// <summary>What the player controller does each frame: keys to movement and actions.</summary>
    private void PlayerControls()
    {
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        if (ZInput.GetButtonDown("AutoRun")) m_autoRun = !m_autoRun;
        bool attack = ZInput.GetButtonDown("Attack");
        bool attackHold = ZInput.GetButton("Attack");
        bool secondary = ZInput.GetButtonDown("SecondaryAttack");
        bool secondaryHold = ZInput.GetButton("SecondaryAttack");
        bool block = ZInput.GetButtonDown("Block");
        bool blockHold = ZInput.GetButton("Block");
        bool jump = ZInput.GetButtonDown("Jump");
        bool crouch = ZInput.GetButtonDown("Crouch");
        bool run = ZInput.GetButton("Run");
        SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
        SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, m_autoRun, false);
    }

    /// <summary>The mouse turns the look (degrees; pitch grows downwards) and the eye, which the camera follows.</summary>
    private void SetMouseLook(Vector2 mouse)
    {
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouse.y, -89f, 89f);
        Quaternion look = GetLookYaw() * Quaternion.Euler(m_lookPitch, mouse.x, 0f);
        if (m_eye) m_eye.rotation = look;
        SetLookDir(look * Vector3.forward);
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsAttached() && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch) && GetDoodadController() == null)
        {
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            AttachStop();
        }
        if (m_doodadController != null)
        {
            Vector3 look = GetLookDir();
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, look, run, autoRun, blockHold);
            movedir = Vector3.zero;
            autoRun = false;
            run = false;
            if (jump || attack || secondaryAttack || dodge)
            {
                attack = false;
                attackHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
                StopDoodadControl();
            }
        }
        if (run) SetWalk(false);
        m_autoRun = autoRun;
        Vector3 lookDir = GetLookDir();
        lookDir.y = 0f;
        lookDir.Normalize();
        Vector3 move = movedir.z * lookDir + movedir.x * Vector3.Cross(Vector3.up, lookDir);
        if (m_autoRun && movedir == Vector3.zero) move = lookDir;
        SetMoveDir(move.sqrMagnitude > 1f ? move.normalized : move);
        SetRun(run);
        if (crouch) SetCrouch(!IsCrouching());
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        if (m_toggleBlock) { if (block) m_blocking = !m_blocking; }
        else m_blocking = blockHold;
        if (jump && !IsAttached()) Jump();
    }

    // ---------------------------------------------------------------- attacks

    public void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            UpdateAttackBowDraw(weapon, dt);
            return;
        }
        if (m_attack)
        {
            m_queuedAttackTimer = 0.5f;
            m_queuedSecondAttackTimer = 0f;
        }
        if (m_secondaryAttack)
        {
            m_queuedSecondAttackTimer = 0.5f;
            m_queuedAttackTimer = 0f;
        }
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        string drawState = weapon.m_shared.m_attack.m_drawAnimationState;
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (m_blocking || InMinorAction() || IsAttached())
        {
            m_attackDrawTime = -1f;
            if (zanim && !string.IsNullOrEmpty(drawState)) zanim.SetBool(drawState, false);
            return;
        }
        if (m_attackHold)
        {
            if (m_attackDrawTime < 0f)
            {
                if (!InAttack()) m_attackDrawTime = 0f;
            }
            else m_attackDrawTime += dt;
            if (zanim && !string.IsNullOrEmpty(drawState)) zanim.SetBool(drawState, m_attackDrawTime >= 0f);
            return;
        }
        if (m_attackDrawTime > 0f)
        {
            if (zanim && !string.IsNullOrEmpty(drawState)) zanim.SetBool(drawState, false);
            StartAttack(null, false);
        }
        m_attackDrawTime = 0f;
    }

    public override float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDurationMin));
    }

    // ---------------------------------------------------------------- hover and interaction

    private void UpdateHover()
    {
        if (InGhostMode() || IsDead())
        {
            m_hovering = null;
            m_hoveringCreature = null;
            return;
        }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Vector3 eye = GetEyePoint();
        Vector3 dir = GameCamera.instance ? GameCamera.instance.transform.forward : GetLookDir();
        Vector3 origin = GameCamera.instance ? GameCamera.instance.transform.position : eye;
        RaycastHit[] hits = Physics.RaycastAll(origin, dir, 50f, m_interactMask);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider || hit.collider.attachedRigidbody && hit.collider.attachedRigidbody.gameObject == gameObject) continue;
            if (Vector3.Distance(eye, hit.point) >= m_maxInteractDistance) break;
            GameObject go = hit.collider.GetComponent<Hoverable>() != null || !hit.collider.attachedRigidbody ? hit.collider.gameObject : hit.collider.attachedRigidbody.gameObject;
            hover = go;
            hoverCreature = go.GetComponentInParent<Character>();
            return;
        }
        // Without a collider hit: the creature the player faces within reach.
        float bestAngle = 15f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == this) continue;
            Vector3 to = c.GetCenterPoint() - eye;
            if (to.magnitude - c.GetRadius() > m_maxInteractDistance) continue;
            float angle = Vector3.Angle(dir, to);
            if (angle >= bestAngle) continue;
            bestAngle = angle;
            hoverCreature = c;
            hover = c.gameObject;
            Tameable tame = c.GetComponent<Tameable>();
            Sadle saddle = tame ? tame.m_saddle : null;
            if (saddle && saddle.gameObject.activeInHierarchy && saddle.m_attachPoint && Vector3.Angle(dir, saddle.m_attachPoint.position - eye) <= angle)
                hover = saddle.gameObject;
        }
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (!go || InAttack()) return;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    /// <summary>Uses an inventory item on what the player looks at (Interactable.UseItem), as the hotbar does.</summary>
    public bool UseItemOnHover(ItemDrop.ItemData item)
    {
        if (item == null || !m_hovering) return false;
        Interactable interactable = m_hovering.GetComponentInParent<Interactable>();
        if (interactable != null && interactable.UseItem(this, item)) return true;
        Message(MessageHud.MessageType.Center, "$msg_cantuseon");
        return false;
    }

    private CraftingStation m_currentStation;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public bool HaveRequirements(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement req in resources)
            if (req.m_resItem && GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] resources)
    {
        foreach (Piece.Requirement req in resources)
            if (req.m_resItem) GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
    }

    /// <summary>A hotbar key: the item in that slot of the first inventory row is used on what the player looks at, else equipped or eaten.</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = GetInventory().GetItemAt(index - 1, 0);
        if (item == null) return;
        if (m_hovering && m_hovering.GetComponentInParent<Interactable>() != null) { UseItemOnHover(item); return; }
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) ConsumeItem(GetInventory(), item);
    }

    // ---------------------------------------------------------------- attach and doodads

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (zanim && m_attachAnimation.Length > 0) zanim.SetBool(m_attachAnimation, true);
        if (colliderRoot)
        {
            m_attachColliders = colliderRoot.GetComponentsInChildren<Collider>();
            Collider own = GetCollider();
            if (own) foreach (Collider c in m_attachColliders) Physics.IgnoreCollision(own, c, true);
        }
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        Collider own = GetCollider();
        if (m_attachColliders != null && own)
            foreach (Collider c in m_attachColliders) if (c) Physics.IgnoreCollision(own, c, false);
        m_attachColliders = null;
        m_attached = false;
        m_attachPoint = null;
        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
        if (zanim && m_attachAnimation.Length > 0) zanim.SetBool(m_attachAnimation, false);
    }

    private void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint)
        {
            AttachStop();
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body) body.linearVelocity = Vector3.zero;
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public void StartDoodadControl(IDoodadController controller)
    {
        m_doodadController = controller;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller.IsValid()) controller.OnUseStop(this);
    }

    // ---------------------------------------------------------------- teleport

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>
    /// In this stub the player snaps to the target once more than 2 seconds of FixedUpdate time
    /// have passed; in Valheim teleporting also waits for the destination area to load.
    /// </summary>
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportTimer = 0f;
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        m_teleporting = false;
    }
}
