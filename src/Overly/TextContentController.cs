using UnityEngine;
using UnityEngine.UI;


namespace Overly
{
    public class TextContentController : Singleton<TextContentController>
    {

        [SerializeField] Text textToZoom;
        bool isActive;
        float currentSize;

        void Start()
        {
            currentSize = textToZoom.fontSize;
        }
        // Update is called once per frame
        void Update()
        {
            if (isActive)
            {
                if (Input.touchCount == 2)
                {
                    // Store both touches.
                    Touch touchZero = Input.GetTouch(0);
                    Touch touchOne = Input.GetTouch(1);

                    // Find the position in the previous frame of each touch.
                    Vector2 touchZeroPrevPos = touchZero.position - touchZero.deltaPosition;
                    Vector2 touchOnePrevPos = touchOne.position - touchOne.deltaPosition;

                    // Find the magnitude of the vector (the distance) between the touches in each frame.
                    float prevTouchDeltaMag = (touchZeroPrevPos - touchOnePrevPos).magnitude;
                    float touchDeltaMag = (touchZero.position - touchOne.position).magnitude;

                    // Find the difference in the distances between each frame.
                    float deltaMagnitudeDiff = (touchDeltaMag - prevTouchDeltaMag) / 5;

                    if (currentSize + deltaMagnitudeDiff > 10)
                        currentSize += deltaMagnitudeDiff;
                    else
                        currentSize = 10;

                    int newSize = Mathf.RoundToInt(currentSize);
                    if (newSize != 0)
                    {
                        textToZoom.text = textToZoom.text.Replace("<size="+(textToZoom.fontSize + 4)+">", "<size="+(newSize + 4)+">");
                        textToZoom.fontSize = newSize;
                    }
                }
            }
        }

        public void SetActive(bool state)
        {
            isActive = state;
        }

    }
}
