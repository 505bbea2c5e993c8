using UnityEngine;

namespace Overly
{
    public class RawImagePositioner : MonoBehaviour
    {
        [SerializeField]
        public RectTransform uiRekt;

        [SerializeField]
        private RectTransform parentRekt;

        private Vector2 parentSize;
        
        // Start is called before the first frame update
        void Start()
        {
            if (parentRekt == null)
                parentRekt = GetComponentInParent<RectTransform>();

            SetParentSize();
        }

        // Update is called once per frame
        void Update()
        {
            
        }

        public void SetParentSize()
        {
            parentSize = uiRekt.sizeDelta;
        }
    }
}
