using UnityEngine;
using UnityEngine.EventSystems;

namespace Birdheim
{
    /// <summary>
    /// On the bird panel's folded tab: passes the pointer's drag to the panel, which moves the tab and saves its place.
    /// </summary>
    internal sealed class TabDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public void OnBeginDrag(PointerEventData eventData) => BirdPanel.TabDragBegin(eventData);

        public void OnDrag(PointerEventData eventData) => BirdPanel.TabDrag(eventData);

        public void OnEndDrag(PointerEventData eventData) => BirdPanel.TabDragEnd();
    }
}
