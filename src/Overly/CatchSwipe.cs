using UnityEngine;
using UnityEngine.EventSystems;

namespace Overly
{
    /// <summary>
    /// A UI element that takes drags: NetSwipe is this frame's drag as a fraction of the screen size.
    /// </summary>
    public class CatchSwipe : MonoBehaviour, IDragHandler
    {
        private Vector2 swipe;
        private int swipeFrame = -1;

        public Vector2 NetSwipe
        {
            get { return swipeFrame == Time.frameCount ? swipe : Vector2.zero; }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (swipeFrame != Time.frameCount)
            {
                swipe = Vector2.zero;
                swipeFrame = Time.frameCount;
            }
            swipe += new Vector2(eventData.delta.x / Screen.width, eventData.delta.y / Screen.height);
        }
    }
}
