/*
 * Passes left mouse presses on this UI object to BirdPanel.OnFeedSlot; other buttons do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Birdheim
{
    internal sealed class FeedSlot : MonoBehaviour, IPointerDownHandler
    {
        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) BirdPanel.OnFeedSlot();
        }
    }
}
