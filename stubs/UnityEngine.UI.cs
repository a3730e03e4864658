// Stand-in for Unity UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events): canvases, graphics
// that fill a VertexHelper when dirty, buttons with CanvasGroup locks, and the pointer click through a
// raycast over the graphics' screen rectangles. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [Flags] public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float planeDistance = 100, scaleFactor = 1;
        public int sortingOrder;
        public AdditionalCanvasShaderChannels additionalShaderChannels;

        /// <summary>The canvas update: the scaler sets the scale factor, then each dirty graphic fills its mesh.</summary>
        internal static void UpdateCanvases()
        {
            foreach (var canvas in EngineLoop.Behaviours().OfType<Canvas>().Where(c => c.isActiveAndEnabled && c.GetComponent<RectTransform>().IsRootCanvas).ToList())
            {
                var scaler = canvas.GetComponent<CanvasScaler>();
                if (scaler && scaler.enabled) canvas.scaleFactor = scaler.ScaleFactor();
            }
            foreach (var graphic in EngineLoop.Behaviours().OfType<Graphic>())
                if (graphic.verticesDirty && graphic.isActiveAndEnabled && graphic.canvas) graphic.Rebuild();
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera argument is ignored and this always succeeds with the rectangle's own
            // local point; in Unity the camera is used to cast a ray for camera and world-space
            // canvases, and false is returned when that ray misses the rectangle's plane.
            localPoint = rect.ScreenToLocal(screenPoint);
            return true;
        }
    }

    public static partial class EngineLoop
    {
        /// <summary>A pointer click at a screen point: the topmost raycast graphic under a canvas is hit, then
        /// pointer down, up, exit and click go up from it to the first handler of each.</summary>
        public static GameObject Click(Vector2 screenPoint)
        {
            var hit = Behaviours().OfType<Graphic>().LastOrDefault(g => g.raycastTarget && g.isActiveAndEnabled && g.canvas
                && g.rectTransform.ScreenContains(screenPoint));
            if (hit == null) return null;
            var data = new PointerEventData(EventSystem.current) { position = screenPoint, pressEventCamera = Camera.main };
            Execute<IPointerDownHandler>(hit.gameObject, h => h.OnPointerDown(data));
            Execute<IPointerUpHandler>(hit.gameObject, h => h.OnPointerUp(data));
            Execute<IPointerExitHandler>(hit.gameObject, h => h.OnPointerExit(data));
            Execute<IPointerClickHandler>(hit.gameObject, h => h.OnPointerClick(data));
            return hit.gameObject;
        }

        static void Execute<T>(GameObject target, Action<T> call)
        {
            for (var t = target.transform; t != null; t = t.parent)
            {
                var handlers = t.gameObject.components.OfType<T>().Where(h => h is Behaviour b && b.isActiveAndEnabled).ToList();
                if (handlers.Count == 0) continue;
                foreach (var handler in handlers) Guard(() => call(handler));
                return;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var listener in listeners.ToList()) listener(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public class PointerEventData
    {
        public Vector2 position;
        public Camera pressEventCamera;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        /// <summary>
        /// Only the first enabled EventSystem becomes current, and disabling it leaves current null
        /// even if another one is still enabled; Unity keeps a list of enabled event systems and
        /// falls back to the next one.
        /// </summary>
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }

    public class StandaloneInputModule : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public sealed class CanvasRenderer : Component { }
    public sealed class GraphicRaycaster : Behaviour { }
    public sealed class RectMask2D : MonoBehaviour { }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;

        internal float ScaleFactor()
        {
            // ConstantPixelSize and ConstantPhysicalSize both give 1 here, and ScaleWithScreenSize
            // only matches width or height. Unity uses the scaler's own scale factor for constant
            // pixel size, derives physical size from the screen's DPI, and also offers expand and
            // shrink matching.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1;
            float logWidth = MathF.Log2(Screen.width / referenceResolution.x);
            float logHeight = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2, logWidth + (logHeight - logWidth) * matchWidthOrHeight);
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex { color = Color.white };
    }

    public class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color color, Vector2 uv0) => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(UIVertex vertex) => vertices.Add(vertex);
        public void AddTriangle(int a, int b, int c)
        {
            if (a < 0 || b < 0 || c < 0 || a >= vertices.Count || b >= vertices.Count || c >= vertices.Count)
                throw new ArgumentOutOfRangeException(nameof(a), "Triangle index outside the vertices");
            indices.Add(a); indices.Add(b); indices.Add(c);
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        static Material defaultGraphicMaterial;
        public static Material defaultMaterial => defaultGraphicMaterial ??= new Material(Shader.Find("UI/Default"));

        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;
        [SerializeField] bool m_RaycastTarget = true;
        [NonSerialized] internal bool verticesDirty = true;

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                // The first Canvas component found going up is returned even if it is disabled;
                // Unity takes the nearest canvas that is active and enabled.
                for (var t = transform; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c) return c; }
                return null;
            }
        }

        public virtual void SetVerticesDirty() => verticesDirty = true;
        /// <summary>
        /// The rectangle is returned as is; in Unity it is snapped to pixels when the canvas is
        /// pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        protected virtual void OnEnable() => SetVerticesDirty();
        protected virtual void OnDisable() { }

        internal void Rebuild()
        {
            verticesDirty = false;
            var helper = new VertexHelper();
            EngineLoop.Guard(() => OnPopulateMesh(helper));
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.one);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.right);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture2D texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    /// <summary>Text fields only: no font rendering and no layout.</summary>
    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public Font font;
        public int fontSize = 14, resizeTextMinSize = 10, resizeTextMaxSize = 40;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true, resizeTextForBestFit;
        public string text { get => m_Text; set { m_Text = value ?? ""; SetVerticesDirty(); } }
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0, 0, 0, .5f);
        public Vector2 effectDistance = new Vector2(1, -1);
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool interactable = true, ignoreParentGroups;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        /// <summary>
        /// All five colors are plain white here; Unity's default block has greyer highlighted,
        /// pressed, selected and disabled colors, a half-transparent disabled color, and a color
        /// multiplier and fade duration.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white };
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition = Transition.ColorTint;
        public Graphic targetGraphic;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        /// <summary>
        /// The transition, target graphic and colors are only stored: no tint or sprite swap is
        /// ever applied, whatever the interactable state.
        /// </summary>
        public bool interactable = true;

        public bool IsActive() => isActiveAndEnabled;

        /// <summary>False when this is not interactable or a CanvasGroup above it locks it.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Unity also requires the left mouse button; PointerEventData has no button here, so
            // every click invokes onClick.
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }
}
