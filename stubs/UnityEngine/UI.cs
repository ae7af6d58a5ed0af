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
    /// <summary>
    /// Graphics rebuild one quad mesh at end of frame if marked dirty, just enabled or resized.
    /// Text first widens to its estimated width when a ContentSizeFitter asks for the preferred
    /// size. Rect geometry comes from anchors, pivot and the parent's rect, and a root overlay
    /// canvas takes the screen's size. EngineHost's Click and pointer calls stand in for input and
    /// reach buttons and event triggers only on active objects.
    /// </summary>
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
        internal bool IsRootOverlayCanvas => gameObject != null && gameObject.GetComponent<Canvas>() is Canvas canvas && canvas != null
            && canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.rootCanvas == canvas;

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

        public void SetSizeWithCurrentAnchors(Axis axis, float size) => sizeDelta = axis == Axis.Horizontal
            ? new Vector2(size - Stretch.x, sizeDelta.y) : new Vector2(sizeDelta.x, size - Stretch.y);
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }

        public Canvas rootCanvas => RectTransformUtility.Lineage(transform).Select(node => node.GetComponent<Canvas>())
            .LastOrDefault(found => found != null) ?? this;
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
        // The object of the node, then those of its parents up to the root.
        internal static IEnumerable<GameObject> Lineage(Transform node)
        {
            for (; node != null; node = node.parent)
                yield return node.gameObject;
        }

        // Only overlay canvases are used, so the camera is ignored: the ray runs straight into the screen.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null)
                return false;
            (Vector3 origin, Vector3 direction) = ScreenRay(rect, screenPoint);
            if (Mathf.Abs(direction.z) < 1e-6f)
                return false;
            Vector3 hit = origin - direction * (origin.z / direction.z);
            localPoint = new Vector2(hit.x, hit.y);
            return true;
        }

        // The screen ray in the node's local space, carried down from the root overlay canvas.
        static (Vector3 origin, Vector3 direction) ScreenRay(Transform node, Vector2 screenPoint)
        {
            if (node == null)
                return (new Vector3(screenPoint.x, screenPoint.y, 0f), Vector3.forward);
            if (node is RectTransform rectNode && rectNode.IsRootOverlayCanvas)
                return (new Vector3(screenPoint.x - Screen.width * 0.5f, screenPoint.y - Screen.height * 0.5f, 0f), Vector3.forward);
            (Vector3 origin, Vector3 direction) = ScreenRay(node.parent, screenPoint);
            Quaternion inverse = Quaternion.Inverse(node.localRotation);
            Vector3 scale = node.localScale;
            origin = inverse * (origin - node.localPosition);
            direction = inverse * direction;
            return (new Vector3(origin.x / scale.x, origin.y / scale.y, origin.z / scale.z),
                new Vector3(direction.x / scale.x, direction.y / scale.y, direction.z / scale.z));
        }
    }

    public static partial class EngineHost
    {
        public static void Click(GameObject target)
        {
            if (target == null || !target.activeInHierarchy)
                return;
            var button = target.GetComponent<Button>();
            if (button == null || !button.isActiveAndEnabled || !button.IsInteractable())
                return;
            EventSystem.current?.SetSelectedGameObject(target);
            button.onClick.Invoke();
        }

        public static void PointerEnter(GameObject target) => RunTriggers(target, EventTriggerType.PointerEnter);
        public static void PointerExit(GameObject target) => RunTriggers(target, EventTriggerType.PointerExit);

        static void RunTriggers(GameObject target, EventTriggerType type)
        {
            if (target == null || !target.activeInHierarchy)
                return;
            foreach (EventTrigger trigger in target.components.OfType<EventTrigger>().ToArray())
                if (trigger.isActiveAndEnabled)
                    foreach (EventTrigger.Entry entry in trigger.triggers.ToArray())
                        if (entry.eventID == type)
                            entry.callback?.Invoke(new BaseEventData());
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        UnityAction calls;

        public void AddListener(UnityAction call) => calls += call ?? throw new ArgumentNullException(nameof(call));
        public void Invoke() => calls?.Invoke();
    }

    public class UnityEvent<T0>
    {
        UnityAction<T0> calls;

        public void AddListener(UnityAction<T0> call) => calls += call ?? throw new ArgumentNullException(nameof(call));
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public enum EventTriggerType { PointerEnter, PointerExit }

    public class BaseEventData { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new();

        /// <summary>
        /// The most recently enabled system is current here, whereas Unity's EventSystem.current
        /// gives the first one enabled that is still enabled.
        /// </summary>
        public static EventSystem current => enabledSystems.LastOrDefault(system => system != null && system.isActiveAndEnabled);

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        protected override void OnEnable()
        {
            enabledSystems.Remove(this);
            enabledSystems.Add(this);
        }

        protected override void OnDisable() => enabledSystems.Remove(this);
    }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new();
        }

        public List<Entry> triggers { get; } = new();
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<(Vector3 position, Color32 color, Vector2 uv0)> vertices = new();
        internal readonly List<int> indices = new();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add((position, color, uv0));

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            // Unity fails only when the mesh is filled; failing here points at the caller.
            if ((uint)idx0 >= vertices.Count || (uint)idx1 >= vertices.Count || (uint)idx2 >= vertices.Count)
                throw new ArgumentOutOfRangeException(nameof(idx0), $"Triangle {idx0},{idx1},{idx2} past {vertices.Count} vertices.");
            indices.AddRange(new[] { idx0, idx1, idx2 });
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

        public virtual Color color { get => colorValue; set => Change(ref colorValue, value); }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => RectTransformUtility.Lineage(transform).Select(node => node.GetComponent<Canvas>())
            .FirstOrDefault(found => found != null && found.enabled);

        public virtual void SetVerticesDirty() => verticesDirty = true;
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;

        internal void Change<T>(ref T field, T value)
        {
            if (Equals(field, value))
                return;
            field = value;
            SetVerticesDirty();
        }

        // One quad over the rect, mapped to a raw image's uvRect; text draws as that quad too, as
        // nothing reads its glyphs.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect area = GetPixelAdjustedRect(), uv = this is RawImage image ? image.uvRect : new Rect(0f, 0f, 1f, 1f);
            vh.Clear();
            foreach ((bool right, bool top) in new[] { (false, false), (false, true), (true, true), (true, false) })
                vh.AddVert(new Vector3(right ? area.xMax : area.xMin, top ? area.yMax : area.yMin, 0f), color,
                    new Vector2(right ? uv.xMax : uv.xMin, top ? uv.yMax : uv.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        protected override void OnEnable() => SetVerticesDirty();
        protected override void OnDisable() => builtMesh = null;

        internal override void EngineEndOfFrame(float deltaTime)
        {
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
        public Rect uvRect { get => uvRectValue; set => Change(ref uvRectValue, value); }
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color selectedColor { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f)
        };
    }

    public class Button : UIBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new();
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>
        /// Each call walks the object and every ancestor, and any enabled CanvasGroup with
        /// interactable off blocks the button. Unity's Selectable stops that walk at a group with
        /// ignoreParentGroups, which this CanvasGroup lacks.
        /// </summary>
        public bool IsInteractable() => interactable && !RectTransformUtility.Lineage(transform)
            .Any(node => node.components.OfType<CanvasGroup>().Any(group => group.enabled && !group.interactable));
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { TopLeft, CenterGeoAligned }

    public enum TextWrappingModes { NoWrap, Normal }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Estimated advance of one character, as a fraction of the font size.
        const float Advance = 0.55f;
        string textValue = "";

        public virtual string text { get => textValue; set => textValue = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableAutoSizing { get; set; }
        /// <summary>
        /// The width is estimated from character counts, not from the font's glyphs as TextMeshPro
        /// measures it: "abc\nab" at size 36 gives 3 * 36 * 0.55 = 59.4.
        /// </summary>
        public float preferredWidth => text.Split('\n').Max(line => line.Length) * fontSize * Advance;

        // Layout first, then the mesh, as Unity's canvas update does before rendering.
        internal override void EngineEndOfFrame(float deltaTime)
        {
            if (GetComponent<ContentSizeFitter>() is ContentSizeFitter fitter && fitter != null && fitter.isActiveAndEnabled
                && fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize)
                rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
            base.EngineEndOfFrame(deltaTime);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
