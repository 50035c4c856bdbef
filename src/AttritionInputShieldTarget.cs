using UnityEngine;
using UnityEngine.EventSystems;

namespace Attrition
{
    /// <summary>
    /// The shield's raycast target. It takes the pointer events that land on it and marks them
    /// used, so the game's own UI under the panel does not get them.
    /// </summary>
    internal sealed class AttritionInputShieldTarget : MonoBehaviour, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler, IDragHandler, IScrollHandler
    {
        public void OnPointerDown(PointerEventData eventData) { eventData.Use(); }
        public void OnPointerUp(PointerEventData eventData) { eventData.Use(); }
        public void OnPointerClick(PointerEventData eventData) { eventData.Use(); }
        public void OnDrag(PointerEventData eventData) { eventData.Use(); }
        public void OnScroll(PointerEventData eventData) { eventData.Use(); }
    }
}
