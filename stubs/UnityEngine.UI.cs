/*
 * Stand-in for Unity UI, its EventSystem and events, and TextMeshPro. Graphics are hit-tested by
 * their screen rectangles; the EventSystem is a MonoBehaviour whose Update reads the legacy Input
 * each frame and sends pointer clicks and drags to the topmost graphic's handlers, as Unity's
 * input module does. Only the members that src/ and example/ call.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : MonoBehaviour
    {
        private const float DragThreshold = 10f;
        private readonly GameObject[] pressed = new GameObject[2];
        private readonly Vector2[] pressPosition = new Vector2[2];
        private IEndDragHandler dragging;

        public static EventSystem current { get; private set; }

        void Awake() { current = this; }
        void OnDestroy() { if (current == this) current = null; }

        /// <summary>Active raycast-target graphics under the point, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            List<GameObject> hits = new List<GameObject>();
            // Every root canvas is hit-tested here, and results come in reverse hierarchy order.
            // Unity tests only canvases that carry a GraphicRaycaster, and sorts hits by canvas
            // sort order and graphic depth.
            foreach (Canvas canvas in FindObjectsOfType<Canvas>())
            {
                if (canvas.transform.parent == null) Collect(canvas.transform, eventData.position, hits);
            }
            hits.Reverse();
            foreach (GameObject go in hits) raycastResults.Add(new RaycastResult { gameObject = go });
        }

        private static void Collect(Transform t, Vector2 point, List<GameObject> hits)
        {
            if (!t.gameObject.activeInHierarchy) return;
            CanvasGroup group = t.gameObject.GetComponent<CanvasGroup>();
            if (group != null && !group.blocksRaycasts) return;
            UI.Graphic g = t.gameObject.GetComponent<UI.Graphic>();
            if (g != null && g.enabled && g.raycastTarget && RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, null)) hits.Add(t.gameObject);
            foreach (Transform child in t.children.ToArray()) Collect(child, point, hits);
        }

        private GameObject Top(Vector2 point)
        {
            List<RaycastResult> results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = point }, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        private static T Handler<T>(GameObject go) where T : class
        {
            return go != null ? go.GetComponentInParent<T>() : null;
        }

        void Update()
        {
            Vector2 mouse = Input.mousePosition;
            // Only the left and right buttons are read here, while Unity's standalone input module
            // also sends middle-button events.
            for (int b = 0; b < 2; b++)
            {
                PointerEventData data = new PointerEventData(this) { button = (PointerEventData.InputButton)b, position = mouse };
                if (Input.GetMouseButtonDown(b)) { pressed[b] = Top(mouse); pressPosition[b] = mouse; }
                // In this stub a drag starts only with the left button and on any
                // IBeginDragHandler. Unity lets any button drag, starts a drag only on an object
                // that has an IDragHandler, and also sends drag and drop events.
                if (b == 0 && dragging == null && Input.GetMouseButton(0) && pressed[0] != null
                    && (mouse - pressPosition[0]).x * (mouse - pressPosition[0]).x + (mouse - pressPosition[0]).y * (mouse - pressPosition[0]).y > DragThreshold * DragThreshold)
                {
                    IBeginDragHandler begin = Handler<IBeginDragHandler>(pressed[0]);
                    if (begin != null) { begin.OnBeginDrag(data); dragging = begin as IEndDragHandler; }
                }
                if (!Input.GetMouseButtonUp(b)) continue;
                if (b == 0 && dragging != null)
                {
                    IEndDragHandler end = dragging;
                    dragging = null;
                    pressed[0] = null;
                    end.OnEndDrag(data);
                    continue;
                }
                IPointerClickHandler click = Handler<IPointerClickHandler>(Top(mouse));
                if (click != null && click == Handler<IPointerClickHandler>(pressed[b])) click.OnPointerClick(data);
                pressed[b] = null;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    /// <summary>
    /// This stub clips nothing, unlike Unity's RectMask2D, which hides the parts of its children
    /// that fall outside its rectangle and keeps them from being clicked there.
    /// </summary>
    public class RectMask2D : Behaviour
    {
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode;
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint }
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick { get; } = new UnityEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Unity's Button also ignores clicks when a parent CanvasGroup is not interactable;
            // this stub checks only its own interactable flag. ColorTint colors are stored but
            // never applied to the target graphic.
            if (eventData.button == PointerEventData.InputButton.Left && interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Center }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }

    public sealed class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public float lineSpacing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
    }
}
