/*
 * Lets a drag on this UI element spin the sphere horizontally; the sphere turns in proportion to
 * how far the pointer moved sideways.
 */
namespace Overly.Configuration
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    
    public class SphereDrag : MonoBehaviour, IDragHandler
    {
        [SerializeField] private float rotationSpeed;
        [SerializeField] private Transform sphere    = null;

        private Vector2 lastPos;
        private bool isTouched;
        float time;

        // Start is called before the first frame update
        void Start()
        {
            
        }

        void Update()
        {
            if (time < 0.0f)
            {
                isTouched = false;
            } else
            {
                time -= Time.smoothDeltaTime;
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Drags with two or more touches are ignored.
            if (Input.touchCount < 2)
            {
                Vector2 delta = eventData.delta;
                // Horizontal pointer movement in pixels times rotationSpeed gives the degrees to
                // turn around this object's up axis; vertical movement is ignored.
                sphere.Rotate(transform.up, delta.x * rotationSpeed, Space.World);
            }
        }
    }
}
