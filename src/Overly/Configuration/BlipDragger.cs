/*
 * Keeps a draggable UI marker and a world-space blip in step. OnDrag and PositionBlip convert
 * screen pixels into canvas units by the ratio of the canvas sizeDelta to the screen size, and
 * store the result as the marker's anchoredPosition. Every frame, Update converts that position
 * back to pixels and places realBlip one unit in front of the main camera. BlipPosition reports
 * realBlip's local position, which is what gets saved.
 */
namespace Overly.Configuration
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;
    
    public class BlipDragger : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        [SerializeField] private RectTransform canvasRekt    = null;
        [SerializeField] private Transform     realBlip      = null;

        private RectTransform thisTrans;

        void Start()
        {
            thisTrans = GetComponent<RectTransform>();
        }

        private void Update()
        {
            var pos = InverseTransformPosition(thisTrans.anchoredPosition);
            // A z of 1 makes ScreenToWorldPoint return the point one world unit in front of the
            // camera along that screen ray.
            realBlip.position = Camera.main.ScreenToWorldPoint(new Vector3(pos.x, pos.y, 1.0f));
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 screenCoord = eventData.position;
            screenCoord = TransformPosition(screenCoord);
            thisTrans.anchoredPosition = screenCoord;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            
        }

        public void PositionBlip(Vector2 screenCoord)
        {
            thisTrans.anchoredPosition = TransformPosition(screenCoord);
        }

        public Vector3 BlipPosition()
        {
            return realBlip.localPosition;
        }

        /// <summary>
        /// Scales proportionally. With a 1920x1080 screen and a 960x540 canvas, a pointer at (960,
        /// 540) becomes (0.5, 0.5) of the screen and then (480, 270) on the canvas.
        /// InverseTransformPosition undoes this exactly.
        /// </summary>
        private Vector2 TransformPosition(Vector2 toTransform)
        {
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            Vector2 percent = new Vector2(toTransform.x / screenSize.x, toTransform.y / screenSize.y);
            Vector2 canvasSize = canvasRekt.sizeDelta;
            Vector2 actualScreenCoord = new Vector2(canvasSize.x * percent.x, canvasSize.y * percent.y);

            return actualScreenCoord;
        }

        private Vector2 InverseTransformPosition(Vector2 thingPos)
        {
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            Vector2 canvasSize = canvasRekt.sizeDelta;
            Vector2 result = new Vector2(screenSize.x * (thingPos.x / canvasSize.x), screenSize.y * (thingPos.y / canvasSize.y));

            return result;
        }
    }
}
