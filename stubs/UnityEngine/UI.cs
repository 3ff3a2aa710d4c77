// Stand-in of the Unity engine (UnityEngine.UI / UGUI, Canvas, EventSystems, AI.NavMeshBuildSettings,
// TextCore glyph structs): component state only, no layout or raycasting.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
        Color m_Color = Color.white;
        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetTexture(Texture texture) { }
        public void Clear() { }
    }

}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; }
        public bool used { get; private set; }
        public void Use() => used = true;
        public void Reset() => used = false;
        public object currentInputModule { get; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        protected virtual void OnEnable() { if (current == null) current = this; }
        protected virtual void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public int depth => 0;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        Sprite m_Sprite, m_Override;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_Override ? m_Override : m_Sprite; set => m_Override = value; }
        public Type type { get; set; }
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f), pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable
    {
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        float m_Value, m_Size = 0.2f;
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float value { get => m_Value; set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public ScrollEvent onValueChanged { get; set; } = new();
        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp01(input);
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float m_Value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public float value { get => m_Value; set { float v = Mathf.Clamp(value, minValue, maxValue); if (wholeNumbers) v = Mathf.Round(v); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
        public SliderEvent onValueChanged { get; set; } = new();
        public RectTransform handleRect { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        Scrollbar m_Vertical, m_Horizontal;
        Vector2 m_Normalized = new Vector2(0f, 1f);
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();
        public Scrollbar verticalScrollbar
        {
            get => m_Vertical;
            set { m_Vertical = value; if (value != null) value.SetValueWithoutNotify(m_Normalized.y); }
        }
        public Scrollbar horizontalScrollbar
        {
            get => m_Horizontal;
            set { m_Horizontal = value; if (value != null) value.SetValueWithoutNotify(m_Normalized.x); }
        }
        public Vector2 normalizedPosition
        {
            get => m_Normalized;
            set
            {
                Vector2 v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (movementType == MovementType.Unrestricted) v = value;
                m_Normalized = v;
                if (m_Vertical != null) m_Vertical.SetValueWithoutNotify(v.y);
                if (m_Horizontal != null) m_Horizontal.SetValueWithoutNotify(v.x);
                onValueChanged.Invoke(v);
            }
        }
        public float verticalNormalizedPosition { get => m_Normalized.y; set => normalizedPosition = new Vector2(m_Normalized.x, value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
    }

}

namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect : IEquatable<GlyphRect>
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public GlyphRect(Rect rect) : this((int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height) { }
        public static GlyphRect zero => default;
        public bool Equals(GlyphRect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is GlyphRect g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public static bool operator ==(GlyphRect a, GlyphRect b) => a.Equals(b);
        public static bool operator !=(GlyphRect a, GlyphRect b) => !a.Equals(b);
    }

    public struct GlyphMetrics : IEquatable<GlyphMetrics>
    {
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        { this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance; }
        public bool Equals(GlyphMetrics o) => width == o.width && height == o.height && horizontalBearingX == o.horizontalBearingX && horizontalBearingY == o.horizontalBearingY && horizontalAdvance == o.horizontalAdvance;
        public override bool Equals(object o) => o is GlyphMetrics g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance);
        public static bool operator ==(GlyphMetrics a, GlyphMetrics b) => a.Equals(b);
        public static bool operator !=(GlyphMetrics a, GlyphMetrics b) => !a.Equals(b);
    }

    public class Glyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1f;
        public int atlasIndex { get; set; }
        public Glyph() { }
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect) { this.index = index; this.metrics = metrics; this.glyphRect = glyphRect; }
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex) : this(index, metrics, glyphRect) { this.scale = scale; this.atlasIndex = atlasIndex; }
    }
}
