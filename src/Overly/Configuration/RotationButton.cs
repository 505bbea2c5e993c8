/*
 * Rotates a target transform continuously while this UI element is held down, using the pointer
 * down and up events to switch the rotation on and off.
 */
namespace Overly.Configuration
{
    using UnityEngine;
    using UnityEngine.EventSystems;
    
    public class RotationButton : MonoBehaviour, IPointerUpHandler, IPointerDownHandler
    {
        [SerializeField] private Transform sphere = null;
        [SerializeField] private Vector3 rotAxis;
        [SerializeField] private float speed;

        bool buttonPressed;

        public void OnPointerDown(PointerEventData eventData)
        {
            buttonPressed = true;
            Debug.Log("Mouse pressed on " + name);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            buttonPressed = false;
            Debug.Log("Mouse released on " + name);
        }

        private void Update()
        {
            if (buttonPressed)
            {
                // Turns by speed degrees per frame around rotAxis in the sphere's local space, so
                // the rate depends on the frame rate.
                sphere.Rotate(rotAxis, speed);
            }
        }
    }
}
