/*
 * Builds a click-triggered popup list of buttons for a Unity UI canvas. Start creates one hidden
 * holder object under the pooler, with one button per activityList entry, and keeps it in pooled.
 * Clicking this object's collider moves the holder to the mouse position and shows it. CloseMenu
 * hides it again. Because OnMouseDown and CloseMenu both read pooled, they depend on Start having
 * completed without an early return.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ContextMenu : MonoBehaviour
{

    /// <summary>
    /// Each activityList entry gets one instance of this prefab, which needs a child Text and a
    /// child Button.
    /// </summary>
    [SerializeField, Tooltip("Button prefab to use")]
    private GameObject buttonPrefab;
    /// <summary>
    /// Parent of the generated holder; the holder is anchored to this transform's lower-left
    /// corner.
    /// </summary>
    [SerializeField, Tooltip("The object that'll holed the pooled menu object. Should be on the main canvas in the lower left corner. Can be reused between dropdowns")]
    private Transform pooler;
    /// <summary>
    /// Only sizeDelta is read, to scale screen coordinates into canvas units.
    /// </summary>
    [SerializeField, Tooltip("Main canvas RectTransform")]
    private RectTransform mainCanvas;
    [SerializeField, Tooltip("The background image for the button list")]
    private Sprite backgroundForList;

    /// <summary>
    /// The holder built in Start, reused for every opening of the menu.
    /// </summary>
    private GameObject pooled;


    /// <summary>
    /// One button per entry, created in list order, so list order is the on-screen top-to-bottom
    /// order.
    /// </summary>
    [SerializeField, Tooltip("A list of buttons to be instantiated, as well as their associated events")]
    private List<ClickObjectHolder> activityList = new List<ClickObjectHolder>();

    [System.Serializable]
    class ClickObjectHolder
    {
        public string name;
        public UnityEngine.Events.UnityEvent OnClickEvent;
        public string onButtonText;
    }

    void Start()
    {
        if (buttonPrefab == null)
        {
            Debug.LogError("Button prefab not assigned on <color=red>" + (name) + "</color>");
            return;
        }
        if (pooler == null)
        {
            Debug.LogError("Main Canvas not assigned on <color=red>" + (name) + "</color>");
            return;
        }

        // GameObject created with its UI components; the ContentSizeFitter with PreferredSize
        // makes the holder shrink or grow to fit its buttons.
        var types = new System.Type[] { typeof(RectTransform), typeof(ContentSizeFitter), typeof(VerticalLayoutGroup), typeof(Image) };
        var mainHolder = new GameObject("Main Holder", types);
        var fitter = mainHolder.GetComponent<ContentSizeFitter>();
        var layout = mainHolder.GetComponent<VerticalLayoutGroup>();
        var image = mainHolder.GetComponent<Image>();
        var rect = mainHolder.GetComponent<RectTransform>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = false;
        layout.spacing = 2;
        layout.padding = new RectOffset(2, 2, 2, 2);

        // Anchors and pivot at (0,0) make anchoredPosition the offset of the holder's lower-left
        // corner from the pooler's lower-left corner.
        rect.anchorMax = new Vector2(0, 0);
        rect.anchorMin = new Vector2(0, 0);
        rect.pivot = new Vector2(0, 0);
        image.sprite = backgroundForList;
        mainHolder.transform.SetParent(pooler, false);
        foreach (var butts in activityList)
        {
            var newbutt = Instantiate(buttonPrefab, mainHolder.transform, false);
            newbutt.name = butts.name;
            newbutt.GetComponentInChildren<Text>().text = butts.onButtonText;
            // In C# 5 and later each foreach pass captures its own butts, so each button invokes
            // its own entry's event.
            newbutt.GetComponentInChildren<Button>().onClick.AddListener(() => butts.OnClickEvent.Invoke());
        }


        pooled = mainHolder;
        mainHolder.SetActive(false);

    }

    #region Condition Subscribe
    /// <summary>
    /// Unity calls this when this object's collider is clicked; while the menu is already open,
    /// further clicks are ignored.
    /// </summary>
    private void OnMouseDown()
    {
        if (pooled.activeSelf)
            return;


        var absScreenPos = (Vector2)Input.mousePosition;
        // Screen position becomes a 0–1 fraction and is then scaled to canvas size; for example, a
        // mouse at (960,540) on a 1920x1080 screen with an 800x600 canvas gives (400,300).
        var transformable = new Vector2(absScreenPos.x / Screen.width, absScreenPos.y / Screen.height);
        var finalPos = new Vector2(transformable.x * mainCanvas.sizeDelta.x, transformable.y * mainCanvas.sizeDelta.y);


        pooled.SetActive(true);
        pooled.GetComponent<RectTransform>().anchoredPosition = finalPos;
    }
    #endregion


    public void CloseMenu()
    {
        if (!pooled.activeSelf)
            return;

        pooled.SetActive(false);
    }

}
