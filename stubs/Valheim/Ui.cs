// Stand-in of the game Valheim: the GUI side (ZInput, Hud, GuiBar, EnemyHud, Minimap, MessageHud, Menu,
// InventoryGui, TextInput, Terminal, Console). Messages and console lines are printed to standard output;
// Hud, EnemyHud and Minimap can describe their state as text for the host; the crafting list of InventoryGui and the
// TextInput field draw as IMGUI, so the host's `click`/`type` lines reach them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Named game buttons over the engine's keys.</summary>
public class ZInput
{
    /// <summary>
    /// Mimics Valheim's GUI classes, mostly as plain state without drawing. ZInput maps button
    /// names to fixed keys, and the panels read that input in Update. The inventory, crafting list
    /// and rename field are drawn as IMGUI, and DescribeState turns the HUD, enemy bars and map
    /// into text.
    /// </summary>
    private static ZInput m_instance;
    public static ZInput instance => m_instance ??= new ZInput();

    /// <summary>
    /// The buttons are tied to fixed keyboard and mouse keys in this stub, unlike Valheim, where
    /// players can rebind them and a gamepad is mapped as well.
    /// </summary>
    private static readonly Dictionary<string, KeyCode[]> s_buttons = new Dictionary<string, KeyCode[]>
    {
        { "Attack", new[] { KeyCode.Mouse0 } }, { "SecondaryAttack", new[] { KeyCode.Mouse2 } }, { "Block", new[] { KeyCode.Mouse1 } },
        { "Jump", new[] { KeyCode.Space } }, { "Use", new[] { KeyCode.E } }, { "Inventory", new[] { KeyCode.Tab } },
        { "Map", new[] { KeyCode.M } }, { "Run", new[] { KeyCode.LeftShift } }, { "Crouch", new[] { KeyCode.LeftControl } },
        { "AltPlace", new[] { KeyCode.LeftShift } }, { "Forward", new[] { KeyCode.W } }, { "Backward", new[] { KeyCode.S } },
        { "Left", new[] { KeyCode.A } }, { "Right", new[] { KeyCode.D } }, { "AutoRun", new[] { KeyCode.Q } },
        { "Hide", new[] { KeyCode.R } }, { "Sit", new[] { KeyCode.X } }, { "GP", new[] { KeyCode.F } },
        { "Console", new[] { KeyCode.F5 } }, { "Menu", new[] { KeyCode.Escape } },
        { "Hotbar1", new[] { KeyCode.Alpha1 } }, { "Hotbar2", new[] { KeyCode.Alpha2 } }, { "Hotbar3", new[] { KeyCode.Alpha3 } }, { "Hotbar4", new[] { KeyCode.Alpha4 } },
        { "Hotbar5", new[] { KeyCode.Alpha5 } }, { "Hotbar6", new[] { KeyCode.Alpha6 } }, { "Hotbar7", new[] { KeyCode.Alpha7 } }, { "Hotbar8", new[] { KeyCode.Alpha8 } }
    };

    private static readonly Dictionary<string, int> s_resetFrame = new Dictionary<string, int>();

    private static bool Reset(string name) => s_resetFrame.TryGetValue(name, out int f) && f == Time.frameCount;

    public static bool GetButton(string name)
    {
        if (Reset(name) || !s_buttons.TryGetValue(name, out KeyCode[] keys)) return false;
        return keys.Any(Input.GetKey);
    }

    public static bool GetButtonDown(string name)
    {
        if (Reset(name) || !s_buttons.TryGetValue(name, out KeyCode[] keys)) return false;
        return keys.Any(Input.GetKeyDown);
    }

    public static void ResetButtonStatus(string name) => s_resetFrame[name] = Time.frameCount;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
    /// <summary>
    /// This stub always reports no gamepad, unlike Valheim, which returns true while a gamepad is
    /// the active input.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;

    public class ButtonDef
    {
        public UnityEngine.InputSystem.InputAction ButtonAction { get; }
        public ButtonDef(string name, KeyCode[] keys) { ButtonAction = new UnityEngine.InputSystem.InputAction(name, keys); }
    }

    private readonly Dictionary<string, ButtonDef> m_buttonDefs = new Dictionary<string, ButtonDef>();

    public ButtonDef GetButtonDef(string name)
    {
        if (m_buttonDefs.TryGetValue(name, out ButtonDef def)) return def;
        if (!s_buttons.TryGetValue(name, out KeyCode[] keys)) return null;
        return m_buttonDefs[name] = new ButtonDef(name, keys);
    }

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (s_buttons.TryGetValue(name, out KeyCode[] keys) && keys.Length > 0) return keys[0].ToString();
        return emptyStringOnMissing ? "" : name;
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>An input action bound to keys.</summary>
    public class InputAction
    {
        private readonly KeyCode[] m_keys;
        public string name { get; }
        public InputAction(string name, KeyCode[] keys) { this.name = name; m_keys = keys; }
        public bool IsPressed() => m_keys.Any(Input.GetKey);
    }
}

public class GuiBar : MonoBehaviour
{
    private float m_value = 1f;
    private float m_maxValue = 1f;

    public void SetValue(float value) => m_value = Mathf.Clamp(value, 0f, m_maxValue);
    public void SetMaxValue(float max) { m_maxValue = Mathf.Max(0.0001f, max); m_value = Mathf.Min(m_value, m_maxValue); }
    public override string ToString() => m_value.ToString("0.#") + "/" + m_maxValue.ToString("0.#");
}

internal static class UiBuild
{
    public static GameObject Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    private static TMP_FontAsset s_font;

    /// <summary>A label in the game's font, whose asset carries the shared font material.</summary>
    public static TextMeshProUGUI Text(Transform parent, string name)
    {
        TextMeshProUGUI text = Child(parent, name).AddComponent<TextMeshProUGUI>();
        text.font = s_font ??= new TMP_FontAsset { name = "Valheim-AveriaSerifLibre SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        return text;
    }

    public static GuiBar Bar(Transform parent, string name)
    {
        GameObject go = Child(parent, name);
        return go.AddComponent<GuiBar>();
    }
}

/// <summary>The player's HUD: hover text, crosshair and the mount panel.</summary>
public class Hud : MonoBehaviour
{
    private static Hud m_instance;
    public static Hud instance => m_instance;

    public GameObject m_rootObject;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    public GameObject m_mountPanel;
    public Image m_mountIcon;
    public TextMeshProUGUI m_mountNameText;
    public GuiBar m_mountHealthBarFast;
    public GuiBar m_mountHealthBarSlow;
    public GuiBar m_mountStaminaBar;
    public TextMeshProUGUI m_mountHealthText;
    public TextMeshProUGUI m_mountStaminaText;

    private bool m_radialOpen;

    private void Awake()
    {
        m_instance = this;
        m_rootObject = UiBuild.Child(transform, "hudroot");
        m_hoverName = UiBuild.Text(m_rootObject.transform, "HoverName");
        m_crosshair = UiBuild.Child(m_rootObject.transform, "crosshair").AddComponent<Image>();
        m_mountPanel = UiBuild.Child(m_rootObject.transform, "MountPanel");
        m_mountIcon = UiBuild.Child(m_mountPanel.transform, "MountIcon").AddComponent<Image>();
        m_mountNameText = UiBuild.Text(m_mountPanel.transform, "MountName");
        m_mountHealthBarFast = UiBuild.Bar(m_mountPanel.transform, "HealthFast");
        m_mountHealthBarSlow = UiBuild.Bar(m_mountPanel.transform, "HealthSlow");
        m_mountHealthText = UiBuild.Text(m_mountPanel.transform, "HealthText");
        m_mountStaminaBar = UiBuild.Bar(m_mountPanel.transform, "Stamina");
        m_mountStaminaText = UiBuild.Text(m_mountPanel.transform, "StaminaText");
        m_mountPanel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        // The bow draw is always passed as zero, and UpdateCrosshair here ignores it, unlike
        // Valheim's HUD, which uses it to show how far a bow is drawn.
        UpdateCrosshair(player, 0f);
        UpdateMount(player, Time.deltaTime);
    }

    public static bool InRadial() => m_instance && m_instance.m_radialOpen;

    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        if (hoverable != null && !TextInput.IsVisible())
        {
            string text = hoverable.GetHoverText();
            m_hoverName.text = Localization.instance.Localize(text);
            m_crosshair.color = m_hoverName.text.Length > 0 ? Color.yellow : Color.white;
        }
        else
        {
            m_crosshair.color = Color.white;
            m_hoverName.text = "";
        }
    }

    private void UpdateMount(Player player, float dt)
    {
        Sadle sadle = player.GetDoodadController() as Sadle;
        if (sadle == null)
        {
            m_mountPanel.SetActive(false);
            return;
        }
        Character character = sadle.GetCharacter();
        m_mountPanel.SetActive(true);
        m_mountIcon.sprite = sadle.m_mountIcon;
        m_mountHealthBarFast.SetMaxValue(character.GetMaxHealth());
        m_mountHealthBarFast.SetValue(character.GetHealth());
        m_mountHealthBarSlow.SetMaxValue(character.GetMaxHealth());
        m_mountHealthBarSlow.SetValue(character.GetHealth());
        m_mountHealthText.text = Mathf.CeilToInt(character.GetHealth()).ToString();
        m_mountStaminaBar.SetMaxValue(sadle.GetMaxStamina());
        m_mountStaminaBar.SetValue(sadle.GetStamina());
        m_mountStaminaText.text = Mathf.CeilToInt(sadle.GetStamina()).ToString();
        m_mountNameText.text = character.GetHoverName() + " ( " + Localization.instance.Localize(sadle.GetTameable().GetStatusString()) + " )";
    }

    /// <summary>Host hook: the HUD as text.</summary>
    public string DescribeState()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("Hud hover: ").Append(m_hoverName.text.Replace("\n", " | "));
        if (m_mountPanel.activeSelf)
            sb.Append("\nHud mount: ").Append(m_mountNameText.text).Append(" health ").Append(m_mountHealthBarFast.ToString())
              .Append(" stamina ").Append(m_mountStaminaBar.ToString());
        // Other lines shown on the mount panel (mods add their own texts there).
        if (m_mountPanel.activeSelf)
            foreach (TextMeshProUGUI line in m_mountPanel.GetComponentsInChildren<TextMeshProUGUI>())
                if (line != m_mountNameText && line != m_mountHealthText && line != m_mountStaminaText && line.text.Length > 0)
                    sb.Append(" | ").Append(line.text.Replace("\n", " | "));
        return sb.ToString();
    }
}

/// <summary>Health bars and names over nearby creatures.</summary>
public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_healthRoot;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public GuiBar m_stamina;
        public TextMeshProUGUI m_healthText;
        public TextMeshProUGUI m_name;
        public GameObject m_alerted;
        public GameObject m_aware;
        public float m_hoverTimer = 99999f;
        public bool m_isMount;
    }

    private static EnemyHud m_instance;
    public static EnemyHud instance => m_instance;

    public GameObject m_hudRoot;
    public float m_maxShowDistance = 30f;
    public float m_hoverShowDuration = 60f;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        m_instance = this;
        m_hudRoot = UiBuild.Child(transform, "EnemyHudRoot");
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Sadle mount = player.GetDoodadController() as Sadle;
        Character mountCharacter = mount != null ? mount.GetCharacter() : null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c || c == player || c.IsDead()) continue;
            if (Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            ShowHud(c, c == mountCharacter);
        }
        UpdateHuds(player, mount, Time.deltaTime);
    }

    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out HudData existing))
        {
            if (existing.m_isMount == isMount)
            {
                existing.m_hoverTimer = 0f;
                return;
            }
            // Mounting or dismounting swaps the creature's HUD for the mount HUD or back.
            UnityEngine.Object.Destroy(existing.m_gui);
        }
        HudData hud = new HudData { m_character = c, m_ai = c.GetComponent<BaseAI>(), m_hoverTimer = 0f, m_isMount = isMount };
        hud.m_gui = UiBuild.Child(m_hudRoot.transform, "Hud " + c.name);
        hud.m_healthRoot = UiBuild.Child(hud.m_gui.transform, "Health");
        hud.m_healthFast = UiBuild.Bar(hud.m_healthRoot.transform, "health_fast");
        hud.m_healthSlow = UiBuild.Bar(hud.m_healthRoot.transform, "health_slow");
        hud.m_healthText = UiBuild.Text(hud.m_healthRoot.transform, "HealthText");
        hud.m_name = UiBuild.Text(hud.m_gui.transform, "Name");
        hud.m_alerted = UiBuild.Child(hud.m_gui.transform, "Alerted");
        hud.m_aware = UiBuild.Child(hud.m_gui.transform, "Aware");
        if (isMount)
        {
            hud.m_stamina = UiBuild.Bar(hud.m_gui.transform, "Stamina");
        }
        hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
        m_huds[c] = hud;
    }

    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        Character removed = null;
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            HudData hud = kv.Value;
            if (!hud.m_character || hud.m_character.IsDead() || hud.m_hoverTimer > m_hoverShowDuration)
            {
                if (removed == null) { removed = kv.Key; UnityEngine.Object.Destroy(hud.m_gui); }
                continue;
            }
            hud.m_hoverTimer += dt;
            hud.m_name.text = Localization.instance.Localize(hud.m_character.GetHoverName());
            hud.m_healthFast.SetMaxValue(hud.m_character.GetMaxHealth());
            hud.m_healthFast.SetValue(hud.m_character.GetHealth());
            hud.m_healthSlow.SetMaxValue(hud.m_character.GetMaxHealth());
            hud.m_healthSlow.SetValue(hud.m_character.GetHealth());
            hud.m_healthText.text = Mathf.CeilToInt(hud.m_character.GetHealth()).ToString();
            bool alerted = hud.m_ai && hud.m_ai.IsAlerted();
            hud.m_alerted.SetActive(alerted);
            hud.m_aware.SetActive(!alerted && hud.m_ai is MonsterAI monster && monster.GetTargetCreature());
            if (hud.m_stamina && sadle != null && sadle.GetCharacter() == hud.m_character)
            {
                hud.m_stamina.SetMaxValue(sadle.GetMaxStamina());
                hud.m_stamina.SetValue(sadle.GetStamina());
            }
        }
        if (removed != null) m_huds.Remove(removed);
    }

    /// <summary>Host hook: one line per shown creature.</summary>
    public string DescribeState()
    {
        StringBuilder sb = new StringBuilder();
        foreach (HudData hud in m_huds.Values)
        {
            if (!hud.m_character) continue;
            sb.Append("EnemyHud: ").Append(hud.m_name.text.Replace("\n", " | ")).Append(" health ").Append(hud.m_healthFast.ToString());
            if (hud.m_stamina) sb.Append(" stamina ").Append(hud.m_stamina.ToString());
            // Bars others add under the health bar: their name and how far their "Fill" reaches.
            foreach (Transform bar in hud.m_healthRoot.transform)
                if (bar.gameObject.activeSelf && bar.Find("Fill") is RectTransform fill)
                    sb.Append(" | ").Append(bar.name).Append(' ').Append((fill.anchorMax.x * 100f).ToString("0")).Append('%');
            if (hud.m_gui.activeSelf == false) sb.Append(" (hidden)");
            sb.Append('\n');
        }
        return sb.ToString().TrimEnd('\n');
    }
}

/// <summary>The map and its pins.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public RectTransform m_uiElement;
        public Image m_iconElement;
        public PinNameData m_NamePinData;

        public override string ToString() => m_type + " '" + m_name + "' at " + m_pos;
    }

    public class PinNameData
    {
        public TMP_Text PinNameText { get; internal set; }
        public GameObject PinNameGameObject { get; internal set; }
        public RectTransform PinNameRectTransform { get; internal set; }
        public PinData ParentPin { get; }

        public PinNameData(PinData pin) => ParentPin = pin;
    }

    private static Minimap m_instance;
    public static Minimap instance => m_instance;

    public MapMode m_mode = MapMode.Small;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public Sprite[] m_icons = new Sprite[0];

    private List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    private void Awake()
    {
        m_instance = this;
        m_pinRootSmall = UiBuild.Child(transform, "pin_root_small").GetComponent<RectTransform>();
        m_pinRootLarge = UiBuild.Child(transform, "pin_root_large").GetComponent<RectTransform>();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        if (ZInput.GetButtonDown("Map") && !Console.IsVisible() && !TextInput.IsVisible())
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        if (m_mode == mode) return;
        m_mode = mode;
        m_pinUpdateRequired = true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_type = type, m_name = name, m_pos = pos };
        int icon = (int)type;
        if (icon >= 0 && icon < m_icons.Length) pin.m_icon = m_icons[icon];
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData?.PinNameGameObject) UnityEngine.Object.Destroy(pin.m_NamePinData.PinNameGameObject);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    public List<PinData> GetPins() => m_pins;

    private void UpdatePins()
    {
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        foreach (PinData pin in m_pins)
        {
            if (m_mode == MapMode.None)
            {
                if (pin.m_uiElement) { UnityEngine.Object.Destroy(pin.m_uiElement.gameObject); pin.m_uiElement = null; pin.m_iconElement = null; }
                continue;
            }
            if (!pin.m_uiElement || pin.m_uiElement.parent != root || m_pinUpdateRequired)
            {
                if (pin.m_uiElement) UnityEngine.Object.Destroy(pin.m_uiElement.gameObject);
                GameObject element = UiBuild.Child(root, "pin");
                pin.m_uiElement = element.GetComponent<RectTransform>();
                pin.m_iconElement = element.AddComponent<Image>();
                pin.m_iconElement.sprite = pin.m_icon;
                if (pin.m_NamePinData != null && !pin.m_NamePinData.PinNameGameObject && pin.m_name.Length > 0)
                {
                    GameObject label = UiBuild.Child(root, "pin_name");
                    TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
                    text.text = Localization.instance.Localize(pin.m_name);
                    pin.m_NamePinData.PinNameGameObject = label;
                    pin.m_NamePinData.PinNameText = text;
                    pin.m_NamePinData.PinNameRectTransform = label.GetComponent<RectTransform>();
                }
            }
            // Pins are placed at the raw world x and z in this stub, unlike Valheim, which
            // converts world positions into map coordinates for the chosen map mode.
            pin.m_uiElement.anchoredPosition = new Vector2(pin.m_pos.x, pin.m_pos.z);
        }
        m_pinUpdateRequired = false;
    }

    /// <summary>Host hook: the map mode and one line per pin.</summary>
    public string DescribeState()
    {
        StringBuilder sb = new StringBuilder("Minimap mode: " + m_mode);
        foreach (PinData p in m_pins) sb.Append("\nPin: ").Append(p);
        return sb.ToString();
    }
}

/// <summary>Center and corner messages; each one is printed to standard output.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    private readonly List<string> m_messages = new List<string>();

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showOnlyOnce = false, bool localize = true)
    {
        string shown = localize ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        if (showOnlyOnce && m_messages.Count > 0 && m_messages[m_messages.Count - 1] == shown) return;
        m_messages.Add(shown);
        if (m_messages.Count > 50) m_messages.RemoveAt(0);
        System.Console.WriteLine("[Message " + type + "] " + shown);
    }

    public IReadOnlyList<string> GetMessages() => m_messages;
}

/// <summary>The in-game pause menu.</summary>
public class Menu : MonoBehaviour
{
    private static Menu m_instance;

    public GameObject m_root;

    private void Awake()
    {
        m_instance = this;
        m_root = UiBuild.Child(transform, "Menu");
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_root.activeSelf;

    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);

    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape) && !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Console.IsVisible())
        {
            if (m_root.activeSelf) Hide(); else Show();
        }
    }
}

/// <summary>The inventory screen, with the player's grid and an open container's grid.</summary>
public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public GameObject m_inventoryRoot;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public GameObject m_container;
    public VariantDialog m_variantDialog;
    public float m_autoCloseDistance = 4f;

    private Container m_currentContainer;
    private bool m_visible;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;

    private void Awake()
    {
        m_instance = this;
        m_inventoryRoot = UiBuild.Child(transform, "root");
        m_playerGrid = UiBuild.Child(m_inventoryRoot.transform, "PlayerGrid").AddComponent<InventoryGrid>();
        m_container = UiBuild.Child(m_inventoryRoot.transform, "Container");
        m_containerGrid = UiBuild.Child(m_container.transform, "ContainerGrid").AddComponent<InventoryGrid>();
        GameObject dialog = UiBuild.Child(m_inventoryRoot.transform, "VariantDialog");
        m_variantDialog = dialog.AddComponent<VariantDialog>();
        m_variantDialog.m_listRoot = UiBuild.Child(dialog.transform, "ListRoot").transform;
        dialog.SetActive(false);
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_inventoryRoot.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.InCutscene() || player.IsTeleporting()) return;
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_visible = true;
        m_inventoryRoot.SetActive(true);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (container != null && container != m_currentContainer)
        {
            m_currentContainer = container;
            m_currentContainer.SetInUse(true);
        }
        UpdateContainer(player);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_inventoryRoot.SetActive(false);
        m_dragItem = null;
        m_selectedRecipe = null;
        if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null);
        CloseContainer();
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_visible)
        {
            if (ZInput.GetButtonDown("Inventory") || ZInput.GetKeyDown(KeyCode.Escape) || player.IsDead())
            {
                ZInput.ResetButtonStatus("Inventory");
                Hide();
                return;
            }
            UpdateContainer(player);
        }
        else if (ZInput.GetButtonDown("Inventory") && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible())
        {
            ZInput.ResetButtonStatus("Inventory");
            Show(null);
        }
    }

    private void UpdateContainer(Player player)
    {
        if (!m_currentContainer)
        {
            m_currentContainer = null;
            m_container.SetActive(false);
            return;
        }
        // The container closes only beyond m_autoCloseDistance plus 100 units in this stub, unlike
        // Valheim, which closes it once the player is farther than m_autoCloseDistance.
        if (!m_currentContainer.IsOwner() ||
            Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance + 100f)
        {
            CloseContainer();
            return;
        }
        m_currentContainer.SetInUse(true);
        m_container.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    private void CloseContainer()
    {
        if (m_currentContainer)
        {
            m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        if (m_container) m_container.SetActive(false);
        if (m_containerGrid) m_containerGrid.UpdateInventory(null, null, null);
    }

    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) m_dragItem = null;
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move && m_currentContainer)
        {
            Inventory from = grid.GetInventory();
            Inventory to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            ItemDrop.ItemData copy = item.Clone();
            if (to.AddItem(copy)) from.RemoveItem(item);
            return;
        }
        m_dragItem = item;
        m_dragInventory = grid.GetInventory();
        m_dragAmount = mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack;
    }

    // ---------------------------------------------------------------- crafting (drawn as IMGUI so the host can click it)

    private Recipe m_selectedRecipe;
    private int m_craftVariant;

    /// <summary>The enabled recipes the player's current station (or, without one, the inventory) can make.</summary>
    public List<Recipe> AvailableRecipes(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        List<Recipe> list = new List<Recipe>();
        if (!ObjectDB.instance) return list;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r && r.m_enabled && r.m_item && (r.m_craftingStation ? station && r.m_craftingStation.m_name == station.m_name : !station)) list.Add(r);
        return list;
    }

    private void OnGUI()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || !player) return;
        GUILayout.Label("Inventory, weight " + player.GetInventory().GetTotalWeight().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + (m_dragItem != null ? ": holding " + Localization.instance.Localize(m_dragItem.m_shared.m_name) + " x" + m_dragAmount : ""));
        foreach (ItemDrop.ItemData slot in player.GetInventory().GetAllItems())
        {
            string amount = slot.m_shared.m_maxStackSize > 1 ? " " + slot.m_stack + "/" + slot.m_shared.m_maxStackSize : "";
            if (GUILayout.Button(Localization.instance.Localize(slot.m_shared.m_name) + amount)) { m_playerGrid.m_onSelected(m_playerGrid, slot, slot.m_gridPos, InventoryGrid.Modifier.Select); return; }
        }
        // The open container's grid: one button per slot ("name x,y[: item amount]"); a click picks up or drops there.
        Inventory held = m_currentContainer ? m_containerGrid.GetInventory() : null;
        if (held != null)
        {
            string title = Localization.instance.Localize(m_currentContainer.m_name);
            GUILayout.Label("Container: " + title + " " + held.GetWidth() + "x" + held.GetHeight() + ", weight " + held.GetTotalWeight().ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            for (int y = 0; y < held.GetHeight(); y++)
                for (int x = 0; x < held.GetWidth(); x++)
                {
                    ItemDrop.ItemData slot = held.GetItemAt(x, y);
                    string amount = slot != null && slot.m_shared.m_maxStackSize > 1 ? " " + slot.m_stack + "/" + slot.m_shared.m_maxStackSize : "";
                    if (GUILayout.Button(title + " " + x + "," + y + (slot != null ? ": " + Localization.instance.Localize(slot.m_shared.m_name) + amount : "")))
                    { m_containerGrid.m_onSelected(m_containerGrid, slot, new Vector2i(x, y), InventoryGrid.Modifier.Select); return; }
                }
            if (GUILayout.Button("Take all")) { OnTakeAll(); return; }
        }
        // The area around the panel: clicking there with an item held drops it.
        if (m_dragItem != null && GUILayout.Button("Outside")) OnDropOutside();
        CraftingStation station = player.GetCurrentCraftingStation();
        GUILayout.Label("Crafting: " + (station ? Localization.instance.Localize(station.m_name) + " level " + station.GetLevel() : "inventory"));
        foreach (Recipe r in AvailableRecipes(player))
            if (GUILayout.Button(Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name))) { m_selectedRecipe = r; m_craftVariant = 0; }
        if (!m_selectedRecipe) return;
        ItemDrop.ItemData item = m_selectedRecipe.m_item.m_itemData;
        StringBuilder needs = new StringBuilder();
        foreach (Piece.Requirement req in m_selectedRecipe.m_resources)
            if (req.m_resItem) needs.Append(Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name) + " " + player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) + "/" + req.m_amount + " ");
        GUILayout.Label(Localization.instance.Localize(item.m_shared.m_name) + " variant " + m_craftVariant + ": " + needs.ToString().TrimEnd());
        if (item.m_shared.m_variants > 1 && GUILayout.Button("Style"))
        {
            m_variantDialog.m_selected = OnVariantSelected;
            m_variantDialog.Setup(item);
        }
        if (GUILayout.Button("Craft")) DoCrafting(player);
    }

    private void OnVariantSelected(int index) => m_craftVariant = index;

    public void OnDropOutside()
    {
        Player player = Player.m_localPlayer;
        if (m_dragItem == null || !player) return;
        if (m_dragInventory.ContainsItem(m_dragItem)) player.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        m_dragItem = null;
    }

    private void DoCrafting(Player player)
    {
        CraftingStation station = player.GetCurrentCraftingStation();
        if (m_selectedRecipe.m_craftingStation && (!station || station.GetLevel() < m_selectedRecipe.GetRequiredStationLevel(1)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return;
        }
        if (!player.HaveRequirements(m_selectedRecipe.m_resources))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        // This stub always makes a new item at quality 1, with the station level checked for
        // quality 1, unlike Valheim, where a recipe can also upgrade an item the player already
        // has to a higher quality.
        ItemDrop.ItemData made = player.GetInventory().AddItem(m_selectedRecipe.m_item.gameObject.name, m_selectedRecipe.m_amount, 1, m_craftVariant, player.GetPlayerID(), player.GetPlayerName());
        if (made == null) return;
        player.ConsumeResources(m_selectedRecipe.m_resources);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + made.m_shared.m_name);
    }

    private void OnTakeAll()
    {
        if (!m_currentContainer) return;
        Player player = Player.m_localPlayer;
        if (player) player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    private void OnStackAll()
    {
        if (m_currentContainer) m_currentContainer.StackAll();
    }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The text box behind the rename dialog.</summary>
public class GuiInputField
{
    public string text { get; set; } = "";
    public int characterLimit { get; set; } = 64;
}

/// <summary>A dialog asking for one line of text, sent to a TextReceiver on Enter.</summary>
public class TextInput : MonoBehaviour
{
    private static TextInput m_instance;
    public static TextInput instance => m_instance;

    public GameObject m_panel;
    public TextMeshProUGUI m_topic;

    private GuiInputField m_inputField = new GuiInputField();
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        m_instance = this;
        m_panel = UiBuild.Child(transform, "panel");
        m_topic = UiBuild.Text(m_panel.transform, "topic");
        m_panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_panel.activeSelf;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
        System.Console.WriteLine("[TextInput] " + m_topic.text + ": " + m_inputField.text);
    }

    /// <summary>Host hook: types the text into the open dialog and submits it.</summary>
    public void Submit(string text)
    {
        m_inputField.text = text;
        OnEnter();
    }

    public void OnEnter()
    {
        string text = m_inputField.text ?? "";
        if (text.Length > m_inputField.characterLimit) text = text.Substring(0, m_inputField.characterLimit);
        m_queuedSign?.SetText(text);
        Hide();
    }

    public void Hide()
    {
        m_panel.SetActive(false);
    }

    private void Update()
    {
        if (!m_panel.activeSelf) return;
        if (Input.GetKeyDown(KeyCode.Escape)) Hide();
        else if (Input.GetKeyDown(KeyCode.Return)) OnEnter();
    }

    /// <summary>The dialog's text field (drawn as IMGUI so the host can type into it).</summary>
    private void OnGUI()
    {
        if (!m_panel.activeSelf) return;
        GUILayout.Label(m_topic.text);
        m_inputField.text = GUILayout.TextField(m_inputField.text ?? "", m_inputField.characterLimit);
    }
}

/// <summary>The command console. A ConsoleCommand registers itself by name; a typed line runs it.</summary>
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        public bool IsSecret;
        private ConsoleEvent action;
        private ConsoleEventFailable actionFailable;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Init(command, description, isCheat, isNetwork, onlyServer, isSecret, onlyAdmin);
            this.action = action;
        }

        private void Init(string command, string description, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool onlyAdmin)
        {
            Command = command.ToLower();
            Description = description;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            if (action != null) { action(args); return true; }
            return actionFailable != null ? actionFailable(args) : false;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck) return true;
            if (OnlyServer && ZNet.instance && !ZNet.instance.IsServer()) return false;
            return !IsCheat || m_cheat || (ZNet.instance && ZNet.instance.IsServer());
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_terminalInitialized;
    protected static bool m_cheat;

    protected readonly List<string> m_chatBuffer = new List<string>();
    protected readonly List<string> m_history = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.OrderBy(c => c.Command))
                if (!c.IsSecret) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("spawn", "[amount] [level] [radius] [p] - spawn something. (End word with a number to set amount/level/radius)", SpawnCommand, isCheat: true);
        new ConsoleCommand("tame", "Tame all nearby tameable creatures", args =>
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Tameable.TameAllInArea(player.transform.position, 20f);
        }, isCheat: true);
        new ConsoleCommand("killall", "kill nearby creatures", args =>
        {
            int killed = 0;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (!c || c.IsPlayer()) continue;
                HitData hit = new HitData();
                hit.m_damage.m_damage = 1E+10f;
                c.Damage(hit);
                killed++;
            }
            args.Context.AddString("Killed " + killed + " monsters.");
        }, isCheat: true);
        new ConsoleCommand("save", "force saving of world", args =>
        {
            if (ZNet.instance && ZNet.instance.IsServer()) ZNet.instance.Save();
        });
        new ConsoleCommand("ghost", "Ghost mode", args =>
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            player.SetGhostMode(!player.InGhostMode());
            args.Context.AddString("Setting ghost mode " + (player.InGhostMode() ? "TRUE" : "FALSE"));
        }, isCheat: true);
        new ConsoleCommand("pos", "print current player position", args =>
        {
            Player player = Player.m_localPlayer;
            if (player) args.Context.AddString("Player position (X,Y,Z): " + player.transform.position.ToString("F0"));
        });
    }

    private static void SpawnCommand(ConsoleEventArgs args)
    {
        if (args.Length <= 1 || !ZNetScene.instance) return;
        Player player = Player.m_localPlayer;
        if (!player) return;
        string name = args[1];
        int count = args.Length > 2 && int.TryParse(args[2], out int c) ? c : 1;
        int level = args.Length > 3 && int.TryParse(args[3], out int l) ? l : 1;
        float radius = args.Length > 4 && float.TryParse(args[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float r) ? r : 0.5f;
        bool pickup = args.Length > 5 && args[5] == "p";
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (!prefab)
        {
            args.Context.AddString("Missing object " + name);
            return;
        }
        Vector3 basePos = player.transform.position + player.transform.forward * 2f + Vector3.up;
        for (int i = 0; i < count; i++)
        {
            Vector3 offset = UnityEngine.Random.insideUnitSphere * (count == 1 ? 0f : radius);
            offset.y = 0f;
            GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab, basePos + offset, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop)
            {
                drop.m_itemData.m_quality = Mathf.Clamp(level, 1, Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality));
                drop.Save();
                if (pickup) drop.Pickup(player);
            }
            Character character = go.GetComponent<Character>();
            if (character && level > 1) character.SetLevel(level);
        }
        args.Context.AddString("Spawning object " + name);
    }

    /// <summary>Prints a console line (to standard output as well).</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 300) m_chatBuffer.RemoveAt(0);
        System.Console.WriteLine(text);
    }

    public IReadOnlyList<string> GetChatBuffer() => m_chatBuffer;

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = text.Trim();
        if (text.Length == 0) return;
        m_history.Add(text);
        string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(parts[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + parts[0]);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + parts[0] + "' is not allowed (devcommands needed)");
            return;
        }
        object result = command.RunAction(new ConsoleEventArgs(text, this));
        if (result is string error && !silentFail) AddString("Error executing command: " + error);
        else if (result is bool ok && !ok && !silentFail) AddString("Error executing command: " + parts[0]);
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    public GameObject m_chatWindow;

    protected override void Awake()
    {
        m_instance = this;
        m_chatWindow = UiBuild.Child(transform, "Chat");
        m_chatWindow.SetActive(false);
        base.Awake();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_chatWindow.activeSelf;

    public void Print(string text) => AddString(text);

    private void Update()
    {
        if (ZInput.GetButtonDown("Console")) m_chatWindow.SetActive(!m_chatWindow.activeSelf);
    }
}
