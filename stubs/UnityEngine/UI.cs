// Stand-in for Unity's UI (uGUI: RectTransform, Canvas, Graphic, Button, EventSystem) and
// TextMeshPro, written for this project because the engine cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        // A root overlay canvas is driven by the screen: it covers it, centred on its middle.
        internal bool IsRootOverlayCanvas
        {
            get
            {
                Canvas canvas = gameObject != null ? gameObject.GetComponent<Canvas>() : null;
                return canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.isRootCanvas;
            }
        }

        // How much the anchors stretch the rect over the parent's size.
        Vector2 Stretch => parent is RectTransform rectParent
            ? new Vector2(rectParent.rect.width * (anchorMax.x - anchorMin.x), rectParent.rect.height * (anchorMax.y - anchorMin.y))
            : Vector2.zero;

        public Rect rect
        {
            get
            {
                if (IsRootOverlayCanvas)
                    return new Rect(-Screen.width * 0.5f, -Screen.height * 0.5f, Screen.width, Screen.height);
                Vector2 size = sizeDelta + Stretch;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The point of the parent's rect that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            if (parent is not RectTransform rectParent)
                return Vector2.zero;
            Rect area = rectParent.rect;
            return new Vector2(area.x + area.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                area.y + area.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRootOverlayCanvas)
                {
                    Vector3 centre = new(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                    return parent == null ? centre : parent.InverseTransformPoint(centre);
                }
                Vector2 point = AnchorReference() + anchoredPosition;
                return new Vector3(point.x, point.y, base.localPosition.z);
            }
            set
            {
                base.localPosition = value;
                anchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 stretch = Stretch;
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size - stretch.x, sizeDelta.y) : new Vector2(sizeDelta.x, size - stretch.y);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }

        public bool isRootCanvas => rootCanvas == this;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform node = transform.parent; node != null; node = node.parent)
                    if (node.gameObject.GetComponent<Canvas>() is Canvas found && found != null)
                        root = found;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        float alphaValue = 1f;

        public float alpha { get => alphaValue; set => alphaValue = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
                return false;
            // An overlay canvas lies in the screen plane, so the ray runs straight into the screen.
            Vector3 origin = new(screenPoint.x, screenPoint.y, 0f);
            Vector3 direction = Vector3.forward;
            if (camera != null)
            {
                Ray ray = camera.ScreenPointToRay(screenPoint);
                origin = ray.origin;
                direction = ray.direction;
            }
            var chain = new List<Transform>();
            for (Transform node = rect; node != null; node = node.parent)
            {
                if (camera == null && node is RectTransform rectNode && rectNode.IsRootOverlayCanvas)
                {
                    origin -= new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
                    break;
                }
                chain.Add(node);
            }
            for (int index = chain.Count - 1; index >= 0; index--)
            {
                Transform node = chain[index];
                Quaternion inverse = Quaternion.Inverse(node.localRotation);
                Vector3 scale = node.localScale;
                origin = inverse * (origin - node.localPosition);
                direction = inverse * direction;
                origin = new Vector3(origin.x / scale.x, origin.y / scale.y, origin.z / scale.z);
                direction = new Vector3(direction.x / scale.x, direction.y / scale.y, direction.z / scale.z);
            }
            if (Mathf.Abs(direction.z) < 1e-6f)
                return false;
            Vector3 hit = origin - direction * (origin.z / direction.z);
            localPoint = new Vector2(hit.x, hit.y);
            return true;
        }
    }

    public static partial class EngineHost
    {
        public static void Click(GameObject target)
        {
            if (target == null || !target.activeInHierarchy)
                return;
            RunTriggers(target, EventTriggerType.PointerDown);
            var selectable = target.GetComponent<Selectable>();
            if (selectable != null && selectable.IsActive() && selectable.IsInteractable())
                EventSystem.current?.SetSelectedGameObject(target);
            RunTriggers(target, EventTriggerType.PointerUp);
            target.GetComponent<Button>()?.Press();
            RunTriggers(target, EventTriggerType.PointerClick);
        }

        public static void PointerEnter(GameObject target) => RunTriggers(target, EventTriggerType.PointerEnter);
        public static void PointerExit(GameObject target) => RunTriggers(target, EventTriggerType.PointerExit);

        internal static void RunTriggers(GameObject target, EventTriggerType type)
        {
            if (target == null || !target.activeInHierarchy)
                return;
            foreach (EventTrigger trigger in target.components.OfType<EventTrigger>().ToArray())
                if (trigger.isActiveAndEnabled)
                    trigger.Execute(type, new BaseEventData(EventSystem.current));
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();

        public void AddListener(UnityAction call) => calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void RemoveListener(UnityAction call) => calls.RemoveAll(listener => listener.Equals(call));

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray())
                call();
        }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new();

        public void AddListener(UnityAction<T0> call) => calls.Add(call ?? throw new ArgumentNullException(nameof(call)));
        public void RemoveListener(UnityAction<T0> call) => calls.RemoveAll(listener => listener.Equals(call));

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in calls.ToArray())
                call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected,
        Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) => this.eventSystem = eventSystem;
        protected EventSystem eventSystem { get; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new();

        public static EventSystem current
        {
            get
            {
                for (int index = enabledSystems.Count - 1; index >= 0; index--)
                    if (enabledSystems[index] != null && enabledSystems[index].isActiveAndEnabled)
                        return enabledSystems[index];
                return null;
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        protected override void OnEnable()
        {
            base.OnEnable();
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        protected override void OnDisable()
        {
            enabledSystems.Remove(this);
            base.OnDisable();
        }
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new();
        }

        public List<Entry> triggers { get; set; } = new();

        internal void Execute(EventTriggerType type, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
                if (entry.eventID == type)
                    entry.callback?.Invoke(eventData);
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<Vector3> positions = new();
        internal readonly List<Color32> colors = new();
        internal readonly List<Vector2> uvs = new();
        internal readonly List<int> indices = new();

        public int currentVertCount => positions.Count;
        public int currentIndexCount => indices.Count;

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            uvs.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            positions.Add(position);
            colors.Add(color);
            uvs.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            // Unity fails only when the mesh is filled; failing here points at the caller.
            if ((uint)idx0 >= positions.Count || (uint)idx1 >= positions.Count || (uint)idx2 >= positions.Count)
                throw new ArgumentOutOfRangeException(nameof(idx0), $"Triangle {idx0},{idx1},{idx2} past {positions.Count} vertices.");
            indices.AddRange(new[] { idx0, idx1, idx2 });
        }

        internal void AddQuad(Rect area, Color32 color, Rect uv)
        {
            int first = currentVertCount;
            AddVert(new Vector3(area.xMin, area.yMin, 0f), color, new Vector2(uv.xMin, uv.yMin));
            AddVert(new Vector3(area.xMin, area.yMax, 0f), color, new Vector2(uv.xMin, uv.yMax));
            AddVert(new Vector3(area.xMax, area.yMax, 0f), color, new Vector2(uv.xMax, uv.yMax));
            AddVert(new Vector3(area.xMax, area.yMin, 0f), color, new Vector2(uv.xMax, uv.yMin));
            AddTriangle(first, first + 1, first + 2);
            AddTriangle(first + 2, first + 3, first);
        }
    }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color colorValue = Color.white;
        bool verticesDirty = true;
        Rect builtRect;

        // The mesh of the last rebuild; null while disabled, as the canvas then draws nothing.
        internal VertexHelper builtMesh { get; private set; }

        public virtual Color color
        {
            get => colorValue;
            set
            {
                if (colorValue.Equals(value))
                    return;
                colorValue = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                for (Transform node = transform; node != null; node = node.parent)
                {
                    var found = node.gameObject.GetComponent<Canvas>();
                    if (found != null && found.enabled)
                        return found;
                }
                return null;
            }
        }

        public virtual void SetVerticesDirty() => verticesDirty = true;
        public virtual void SetAllDirty() => SetVerticesDirty();
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            vh.AddQuad(GetPixelAdjustedRect(), color, new Rect(0f, 0f, 1f, 1f));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            builtMesh = null;
            base.OnDisable();
        }

        // Layout first, then the mesh, as Unity's canvas update does before rendering.
        internal override void EngineEndOfFrame(float deltaTime)
        {
            var fitter = gameObject.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.isActiveAndEnabled)
                fitter.Fit();
            Rect area = GetPixelAdjustedRect();
            if (!verticesDirty && builtMesh != null && builtRect.Equals(area))
                return;
            var mesh = new VertexHelper();
            OnPopulateMesh(mesh);
            builtMesh = mesh;
            builtRect = area;
            verticesDirty = false;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        Rect uvRectValue = new(0f, 0f, 1f, 1f);

        public Texture texture { get; set; }
        public Rect uvRect { get => uvRectValue; set { if (uvRectValue.Equals(value)) return; uvRectValue = value; SetVerticesDirty(); } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            vh.AddQuad(GetPixelAdjustedRect(), color, uvRect);
        }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        public virtual bool IsInteractable()
        {
            if (!interactable)
                return false;
            for (Transform node = transform; node != null; node = node.parent)
                if (node.gameObject.components.OfType<CanvasGroup>().Any(group => group.enabled && !group.interactable))
                    return false;
            return true;
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        internal void Press()
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        internal override void EngineEndOfFrame(float deltaTime) => Fit();

        internal void Fit()
        {
            var text = gameObject.GetComponent<TMP_Text>();
            var rect = transform as RectTransform;
            if (text == null || rect == null)
                return;
            // TMP reports a minimum size of zero; the preferred size comes from the text.
            if (horizontalFit != FitMode.Unconstrained)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, horizontalFit == FitMode.PreferredSize ? text.preferredWidth : 0f);
            if (verticalFit != FitMode.Unconstrained)
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, verticalFit == FitMode.PreferredSize ? text.preferredHeight : 0f);
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    // Low byte: horizontal alignment; second byte: vertical, as in TextMeshPro.
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104,
        Left = 0x201, Center = 0x202, Right = 0x204,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404,
        CenterGeoAligned = 0x220
    }

    public enum TextWrappingModes { NoWrap, Normal }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Estimated advance of one character, as a fraction of the font size.
        const float Advance = 0.55f;
        string textValue = "";
        float fontSizeValue = 36f;

        public virtual string text { get => textValue; set { if (textValue != value) { textValue = value ?? ""; SetVerticesDirty(); } } }
        public float fontSize { get => fontSizeValue; set { fontSizeValue = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableAutoSizing { get; set; }
        public float preferredWidth => Lines.Max(line => line.Length) * fontSize * Advance;
        public float preferredHeight => Lines.Length * fontSize;
        string[] Lines => text.Split('\n');

        // One quad per visible character on its line, placed by the alignment.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect area = GetPixelAdjustedRect();
            string[] lines = Lines;
            float advance = fontSize * Advance, height = lines.Length * fontSize;
            int horizontal = (int)alignment & 0xFF, vertical = (int)alignment & 0xFF00;
            float top = vertical == 0x100 ? area.yMax : vertical == 0x400 ? area.yMin + height : area.center.y + height * 0.5f;
            for (int row = 0; row < lines.Length; row++)
            {
                float width = lines[row].Length * advance;
                float left = horizontal == 0x1 ? area.xMin : horizontal == 0x4 ? area.xMax - width : area.center.x - width * 0.5f;
                for (int index = 0; index < lines[row].Length; index++)
                    if (!char.IsWhiteSpace(lines[row][index]))
                        vh.AddQuad(new Rect(left + index * advance, top - (row + 1) * fontSize, advance, fontSize), color, new Rect(0f, 0f, 1f, 1f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
