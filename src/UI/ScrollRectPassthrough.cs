/*
 * Lets an object that catches pointer raycasts still scroll its enclosing ScrollRect. Awake caches
 * the nearest ScrollRect on this object or an ancestor, and OnScroll hands each wheel event to it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FFSPeak.UI;

/// <summary>
/// Forwards scroll events to parent ScrollRect even when child has raycastTarget=true.
/// Use this when child needs raycastTarget=true for hover detection but you want
/// scroll events to work normally on the parent ScrollRect.
/// </summary>
public class ScrollRectPassthrough : MonoBehaviour, IScrollHandler
{
    private ScrollRect? _parentScrollRect;

    private void Awake()
    {
        _parentScrollRect = GetComponentInParent<ScrollRect>();
    }

    public void OnScroll(PointerEventData eventData)
    {
        if (_parentScrollRect != null)
        {
            // A wheel delta of (0, 1) reaches the ScrollRect as (0, 10). When no ScrollRect was
            // found, the event is dropped.
            eventData.scrollDelta *= 10; // Amplify scroll for better responsiveness
            _parentScrollRect.OnScroll(eventData);
        }
    }
}
