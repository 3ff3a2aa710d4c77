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
    }

    public sealed class CanvasRenderer : Component
    {
    }

}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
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
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        Sprite m_Sprite, m_Override;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Sprite overrideSprite { get => m_Override ? m_Override : m_Sprite; set => m_Override = value; }
    }

    public class Text : MaskableGraphic
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        Scrollbar m_Vertical;
        Vector2 m_Normalized = new Vector2(0f, 1f);
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new();
        /// <summary>
        /// Only stores the scrollbar here, while Unity's ScrollRect setter also moves its
        /// value-change listener from the old scrollbar to the new one.
        /// </summary>
        public Scrollbar verticalScrollbar
        {
            get => m_Vertical;
            set => m_Vertical = value;
        }
        public Vector2 normalizedPosition
        {
            get => m_Normalized;
            // With no content to move, the stub keeps the value itself and raises onValueChanged
            // at once with the stored value, while Unity's ScrollRect shifts the content and
            // reports the change from its LateUpdate.
            set
            {
                Vector2 v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (movementType == MovementType.Unrestricted) v = value;
                m_Normalized = v;
                onValueChanged.Invoke(v);
            }
        }
        public float verticalNormalizedPosition { get => m_Normalized.y; set => normalizedPosition = new Vector2(m_Normalized.x, value); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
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
        public bool Equals(GlyphRect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object o) => o is GlyphRect g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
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
