// Stand-in for the engine's uGUI (UnityEngine Canvas, UnityEngine.UI, UnityEngine.EventSystems): screen-space overlay raycasts and pointer events, nothing drawn.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>
        /// The engine rebuilds canvas layouts here; the stand-in reads each rect when it is asked,
        /// so there is nothing to rebuild.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class GraphicRaycaster : BaseRaycaster { }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public abstract class BaseRaycaster : UIBehaviour { }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        public bool used { get; private set; }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        /// <summary>
        /// Screen pixels, origin bottom-left.
        /// </summary>
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public BaseRaycaster module { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class EventSystem : UIBehaviour
    {
        private GameObject pressed;
        public static EventSystem current { get; set; }

        private void OnEnable() => current = this;

        /// <summary>
        /// Each active raycast-target Graphic under an active screen-space overlay Canvas with a
        /// GraphicRaycaster whose rect holds the pointer, highest sortingOrder first.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (UI.Graphic graphic in FindObjectsOfType<UI.Graphic>())
            {
                Canvas canvas = graphic.GetComponentInParent<Canvas>();
                UI.GraphicRaycaster raycaster = canvas != null ? canvas.GetComponent<UI.GraphicRaycaster>() : null;
                // Only screen-space overlay canvases can be hit in this stub, whereas the engine's
                // GraphicRaycaster also serves screen-space camera and world-space canvases.
                if (!graphic.isActiveAndEnabled || !graphic.raycastTarget || canvas == null || !canvas.isActiveAndEnabled ||
                    canvas.renderMode != RenderMode.ScreenSpaceOverlay || raycaster == null || !raycaster.isActiveAndEnabled ||
                    !(graphic.transform is RectTransform rect) || !rect.ScreenRect().Contains(eventData.position))
                    continue;
                raycastResults.Add(new RaycastResult { gameObject = graphic.gameObject, module = raycaster, sortingOrder = canvas.sortingOrder });
            }
            // Hits are ordered by canvas sortingOrder alone, and List.Sort does not keep ties in
            // order. The engine's comparer also weighs sorting layer, depth and distance.
            raycastResults.Sort((a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
        }

        /// <summary>
        /// The input module's part: the left button's press, drag, release and click go to the
        /// handler on the topmost hit or its parents.
        /// </summary>
        private void Update()
        {
            var pointer = new PointerEventData(this) { position = Input.mousePosition };
            // In this stub, drag events go to the pressed object's handler on any pointer movement
            // while the left button stays down. The engine's input module waits for the drag
            // threshold first.
            if (Input.GetMouseButtonDown(0))
            {
                pressed = TopHit(pointer);
                Execute<IPointerDownHandler>(pressed, h => h.OnPointerDown(pointer));
            }
            else if (Input.GetMouseButton(0) && Input.pointerMoved)
                Execute<IDragHandler>(pressed, h => h.OnDrag(pointer));
            if (Input.GetMouseButtonUp(0))
            {
                Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(pointer));
                if (pressed != null && pressed == TopHit(pointer)) Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(pointer));
                pressed = null;
            }
        }

        private GameObject TopHit(PointerEventData pointer)
        {
            var hits = new List<RaycastResult>();
            RaycastAll(pointer, hits);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        private static void Execute<T>(GameObject target, System.Action<T> send) where T : class, IEventSystemHandler
        {
            T handler = target != null ? target.GetComponentInParent<T>() : null;
            if (handler != null) send(handler);
        }
    }
}
