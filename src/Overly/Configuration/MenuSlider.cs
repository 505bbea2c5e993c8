/*
 * Slides a panel between anchoredPosition zero and anchoredTarget each time it is clicked, easing
 * along lerpValues. It starts with isOpen false, so the first click moves the panel from
 * anchoredTarget to zero.
 */
namespace Overly.Configuration
{
    using System.Collections;
    using UnityEngine;

    public class MenuSlider : MonoBehaviour
    {
        [SerializeField] private Vector2 anchoredTarget       = Vector2.zero;
        [SerializeField] private AnimationCurve lerpValues    = null;
        
        private bool isOpen                                   = false;
        private RectTransform rekt                            = null;
        
        private void Awake()
        {
            rekt = GetComponent<RectTransform>();
        }

        public void OnClick()
        {
            // Stops a slide that is still running, so a second click reverses from the current
            // position instead of racing the first.
            StopAllCoroutines();
            StartCoroutine(MoveThis());
        }

        private IEnumerator MoveThis()
        {
            var target = (isOpen) ? anchoredTarget : Vector2.zero;
            var origin = (isOpen) ? Vector2.zero : anchoredTarget;
            var distanceBetween = Vector2.Distance(Vector2.zero, anchoredTarget);
            var currDistance = Vector2.Distance(Vector2.zero, rekt.anchoredPosition);
            // Picks the curve time from how far along the path the panel already is. With a path
            // 200 long and the panel 50 from zero while heading to zero, InverseLerp(200, 0, 50)
            // gives 0.75.
            var time = Mathf.InverseLerp(isOpen ? 0.0f : distanceBetween, isOpen ? distanceBetween : 0.0f, currDistance);
            isOpen = !isOpen;
            // Runs until the curve value reaches 1.
            while (lerpValues.Evaluate(time) < 1.0f)
            {
                time += Time.smoothDeltaTime;
                rekt.anchoredPosition = Vector2.Lerp(origin, target, lerpValues.Evaluate(time));
                
                yield return null;
            }
        }
    }
}
