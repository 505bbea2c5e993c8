/*
 * Shows a larger copy of whatever GalleryHandler has selected by copying that item's Image sprite
 * onto this object's Image whenever the selection changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Overly
{
    public class GalleryViewer : MonoBehaviour
    {
        [SerializeField] private GalleryHandler handler;
        /// <summary>
        /// Last selection that was copied, so the sprite is only reassigned when the selection
        /// changes.
        /// </summary>
        private RectTransform prevSelected;
        // Use this for initialization
        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {
            if (handler.selected != null && handler.selected != prevSelected)
            {
                GetComponent<Image>().sprite = handler.selected.GetComponent<Image>().sprite;
                prevSelected = handler.selected;
            }
        }
    }
}
