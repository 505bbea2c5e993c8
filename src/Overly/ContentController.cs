/*
 * Runs the single content panel that shows one item: it grows from an anchor point, fills in the
 * title, text, main image, gallery and videos, and records usage timings for analytics. SetButtons
 * must run before NewContent, because NewContent reads the stored flag string, where index 0
 * enables interactive content, 1 enables long text and 3 enables videos. Any remote media URL that
 * has a downloaded copy in the local data is swapped for that copy's local path. The panel moves
 * through closed, open, content and interract states. The buttons and Escape move it forward and
 * back one level at a time, while Update counts the time spent open and inside a content view.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using System.IO;
using Overly.Data;

namespace Overly
{
    public class ContentController : Singleton<ContentController>
    {


        Vector2 screenDelta;
        /// <summary>
        /// The panel's own rect. Its size goes from zero to the parent's size as it expands.
        /// </summary>
        RectTransform rekt;

        Vector2 anchorPoint;

        [SerializeField] AnimationCurve expandCurve;

        [SerializeField] Button[] buttons;

        ContentState currentState;

        Animator anim;

        /// <summary>
        /// Seconds left before ContentButton accepts another press.
        /// </summary>
        float buttonPress;

        /// <summary>
        /// Both count milliseconds: timeOfUse for the whole open session, internalTime for the
        /// current content view named by lastTrigger.
        /// </summary>
        long timeOfUse = 0, internalTime;
        string lastTrigger;

        public enum ContentState
        {
            closed, open, content, interract
        }

        [Header("Stuff for content Controll")]
        [SerializeField] private Text _title;
        [SerializeField] private Text _textTitle;
        [SerializeField] private Text _textContent;
        [SerializeField] private Image _mainImage;
        [SerializeField] private GalleryControll galleryController;

        [System.Serializable]
        class ContentToAnimator
        {
            /// <summary>
            /// Pairs an interactive type with the animator that plays it. NewContent picks the
            /// first pair whose variant matches.
            /// </summary>
            public InterractiveVariants variant;
            public Animator associatedAnimator;
        }

        [SerializeField] List<ContentToAnimator> contentAnimators = new List<ContentToAnimator>();
        public string currentID { get; private set; }
        public Data.DataHolder _currentHolder { get; private set; }
        string _content;

        Animator activeContent;

        void Start()
        {
            anim = GetComponent<Animator>();
            currentState = ContentState.closed;
            rekt = GetComponent<RectTransform>();
            screenDelta = transform.parent.GetComponent<RectTransform>().sizeDelta;
            // Starts at zero size, so the panel stays invisible until StartExpand grows it.
            rekt.sizeDelta = Vector2.zero;
        }

        // Update is called once per frame
        void Update()
        {
            // Escape does the same as the close button, going back one level.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                CloseContentButton();
            }

            if (buttonPress > 0)
            {
                buttonPress -= Time.smoothDeltaTime;
            }

            if (currentState != ContentState.closed)
            {
                // Each frame adds rounded milliseconds. At 60 fps smoothDeltaTime is about 0.0167,
                // which adds 17.
                timeOfUse += Mathf.RoundToInt(Time.smoothDeltaTime * 1000);
            }

            if (currentState == ContentState.content)
            {
                internalTime += Mathf.RoundToInt(Time.smoothDeltaTime * 1000);
            }
        }

        /// <summary>
        /// Uses the anchor both as the pivot and as a fraction of the parent's size, so the panel
        /// grows out of that point. With a parent of 1080x1920 and anchor (0.5, 0.25), the position
        /// is (540, 480).
        /// </summary>
        public void SetNewAnchor(Vector2 anchor)
        {
            screenDelta = transform.parent.GetComponent<RectTransform>().sizeDelta;
            anchorPoint = anchor;
            rekt.pivot = anchorPoint;
            rekt.anchoredPosition = new Vector2(screenDelta.x * anchorPoint.x, screenDelta.y * anchorPoint.y);
        }

        public void NewContent(Data.DataHolder newHolder, PackDownloader.LocalData localData, string currentID)
        {
            this.currentID = currentID;
            _currentHolder = newHolder;
            // Clears the old picture first, because LoadMainImage may leave the sprite unset when
            // no local file exists.
            _mainImage.sprite = null;

            StartCoroutine(LoadMainImage(newHolder, localData));

            // _content comes from SetButtons and needs at least four characters, because indices
            // 0, 1 and 3 are read.
            char[] actives = _content.ToCharArray();
            if (actives[0] == '1')
            {
                if (newHolder.GetInterractType() == default(InterractiveVariants))
                {
                    Debug.LogError(newHolder.name + " does not have a valid interract type associated with it");
                }
                // Stays null when no ContentToAnimator matches, and StartInterract then has
                // nothing to open.
                activeContent = contentAnimators.Find(x => x.variant == newHolder.interractType)?.associatedAnimator;
            }

            RefreshTexts(actives[1] == '1');

            // Gallery 
            Data.ImageHolder[] helper = newHolder.GetGalleryArray();

            // Check if local data has these images
            for (int z = 0; z < helper.Length; z++)
            {
                List<PackDownloader.LocalData.ContentData> datas = localData.listOfImageData;
                // ImageHolder is a class, so this rewrites the holder's own gallery entries. On a
                // later call the local path matches no URL and is kept as it is.
                string m_url = (datas.FindIndex(x => x.url == helper[z].toUseImage) > -1) ? datas.Find(x => x.url == helper[z].toUseImage).path : helper[z].toUseImage;

                helper[z].toUseImage = m_url;
            }

            galleryController.SetNewGallery(helper);

            if (actives[3] == '1')
            {
                // Unlike the gallery entries, these strings are in a new array, so the holder's
                // videoPaths list keeps its URLs.
                string[] vidPaths = newHolder.GetVideoPaths();
                List<PackDownloader.LocalData.ContentData> vids = localData.listOfVideoData;

                foreach(PackDownloader.LocalData.ContentData dat in vids)
                {
                    Debug.Log("URL: " + dat.url + ", PATH: " + dat.path);
                }

                for (int z = 0; z < vidPaths.Length; z++)
                {
                    Debug.Log("URL to find: " + vidPaths[z] + ", index: " + vids.FindIndex(x => x.url == vidPaths[z]));
                    string m_url = (vids.FindIndex(x => x.url == vidPaths[z]) > -1) ? vids.Find(x => x.url == vidPaths[z]).path : vidPaths[z];

                    vidPaths[z] = m_url;
                }

                GetComponentInChildren<GalleryMediaPlayerController>().SetNewURLS(vidPaths);
            }

            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// The long text is shown only when hasLong is set and a "$text$" entry exists. If the
        /// current locale has no text, the text becomes empty.
        /// </summary>
        public void RefreshTexts(bool hasLong)
        {
            string currentLocale = LanguageSelector.instance.currLocale;

            // text
            List<Data.DataHolder.LocalizationHolder> allText = _currentHolder.GetTexts();

            if (hasLong && allText.FindIndex(x => x.tag == "$text$") >= 0)
            {
                string helper = allText.Find(x => x.tag == "$text$").textHolder.Find(x => x.localeName == currentLocale)?.heldText ?? string.Empty;
                // Puts the user's name in place of ${Name}, bold and four points larger than the
                // body text. With fontSize 30 this gives size=34.
                helper = helper.Replace("${Name}", "<b><size=" + (_textContent.fontSize + 4) + ">" + NameHolder.instance.userName + "</size></b>");
                _textContent.text = helper;
            }

            if (allText == null || allText.Count == 0)
            {
                // When the item has no texts, a fixed title is used for the LV, ENG or RUS locale.
                // Any other locale leaves the title as it was.
                if (string.Equals(currentLocale, "LV"))
                {
                    _title.text = _textTitle.text = "Svētku uzruna Ķeguma spēkstacijas pamatakmens likšanas svinībās.";
                }
                else if (string.Equals(currentLocale, "ENG"))
                {
                    _title.text = _textTitle.text = "Speech at the Foundation Stone Laying Celebration for Ķegums Hydropower Plant.";
                }

                if (string.Equals(currentLocale, "RUS"))
                {
                    _title.text = _textTitle.text = "Праздничное обращение в день закладки первого камня в фундамент Кегумской электростанции.";
                }
            }
            else
            {
                // The same string goes to both title fields. It is null when there is no "$title$"
                // tag or no text for this locale.
                _title.text = _textTitle.text = allText.Find(x => x.tag == "$title$")?.textHolder.Find(x => x.localeName == currentLocale)?.heldText;
            }
        }

        /// <summary>
        /// Shows only a local copy. If the main image URL has no entry in the local data, the path
        /// is null and the image stays empty.
        /// </summary>
        IEnumerator LoadMainImage(Data.DataHolder newHolder, PackDownloader.LocalData localData)
        {
            string hold = newHolder.GetMainImage();
            PackDownloader.LocalData.ContentData data = localData.listOfImageData.Find(x => x.url == hold);

            Debug.Log("file://" + data?.path);

            Texture2D SpriteTexture = LoadTexture(data?.path);

            if (SpriteTexture == null)
            {
                yield break;
            }

            Sprite mainImage = Sprite.Create(SpriteTexture, new Rect(0, 0, 
                SpriteTexture.width,
                SpriteTexture.height), new Vector2(0, 0));

            _mainImage.sprite = mainImage;
            // Sets the fitter to the picture's proportions. A 1600x900 texture gives about 1.78.
            float aspect = (float)mainImage.texture.width / mainImage.texture.height;
            _mainImage.GetComponent<AspectRatioFitter>().aspectRatio = aspect;

            yield return null;
        }

        public void StartExpand()
        {
            Analytics.LogEvent("Object");
            // Starts the total-use timing that CloseContentButton reports when the panel closes.
            timeOfUse = 0L;
            StartCoroutine(ExpandContent());
            currentState = ContentState.open;
        }

        /// <summary>
        /// Waits one frame before opening. Needs activeContent to be set by NewContent.
        /// </summary>
        public IEnumerator StartInterract()
        {
            yield return null;
            Analytics.LogEvent("Interract", "OpenInterract", activeContent.name, 0);
            Debug.Log("Derp!");
            currentState = ContentState.interract;
            activeContent.SetTrigger("Open");
        }

        public void Interract()
        {
            StartCoroutine(StartInterract());
        }

        /// <summary>
        /// Only leaves the interract state, going back to open, and does nothing in other states.
        /// </summary>
        public void CloseInterract()
        {
            if (currentState == ContentState.interract)
            {
                anim.SetTrigger("Close");
                currentState = ContentState.open;
            }
        }

        public bool IsOpen()
        {
            return currentState != ContentState.closed;
        }

        /// <summary>
        /// Button i can be used only when character i is '1'. The string may not be longer than the
        /// buttons array.
        /// </summary>
        public void SetButtons(string content)
        {
            _content = content;
            for (int i = 0; i < content.Length; i++)
            {
                buttons[i].interactable = content[i] == '1';
            }
        }

        /// <summary>
        /// Closes one level per call. From open, the panel shrinks and the total time is logged.
        /// From content, the view's time is logged under its trigger, the media player closes and
        /// the text is hidden. From interract, only the close animation is triggered, and the state
        /// stays interract until CloseInterract runs.
        /// </summary>
        public void CloseContentButton()
        {
            if (currentState == ContentState.open)
            {
                Analytics.LogEvent("PinScreen");
                Analytics.LogTiming("ContentTime", timeOfUse, "TotalUse", currentID);
                StartCoroutine(CloseContent());
                currentState = ContentState.closed;
            }
            else if (currentState == ContentState.content)
            {
                Analytics.LogEvent("Object");
                anim.SetTrigger("Close");
                Analytics.LogTiming("ContentTime", internalTime, lastTrigger, currentID);
                currentState = ContentState.open;
                // closed the media content
                GetComponentInChildren<GalleryMediaPlayerController>().ClosePlayer();
                GalleryControll.instance.SetBackgroundImage();
                TextContentController.instance.SetActive(false);
            }
            else if (currentState == ContentState.interract)
            {
                Analytics.LogEvent("Object");
                activeContent.SetTrigger("Close");
            }
        }

        public void ContentButton(string trigger)
        {
            // Ignores presses for half a second after an accepted one.
            if (buttonPress > 0) { return; }
            if (trigger == "Gallery")
            {
                // Prepares the gallery's centre image before the Gallery animation starts.
                StartCoroutine(GalleryControll.instance.SetCenterImageAspect(false));
            }
            anim.SetTrigger(trigger);
            Analytics.LogEvent(trigger);
            currentState = ContentState.content;
            buttonPress = .5f;

            lastTrigger = trigger;
            internalTime = 0L;
        }

        public ContentState GetState()
        {
            return currentState;
        }

        /// <summary>
        /// Grows the panel along expandCurve until the curve reaches 1, so the curve must reach 1
        /// or the loop never ends.
        /// </summary>
        IEnumerator ExpandContent()
        {
            float time = 0f;
            do
            {
                time += Time.smoothDeltaTime;

                rekt.sizeDelta = screenDelta * expandCurve.Evaluate(time);
                yield return null;
            } while (expandCurve.Evaluate(time) < 1);
        }

        IEnumerator CloseContent()
        {
            float time = 0f;
            float lastKeyTime = expandCurve.keys[expandCurve.length - 1].time;
            do
            {
                time += Time.smoothDeltaTime;

                // Reads the curve backwards from its last key, so the panel shrinks. With a last
                // key at 0.5 s, after 0.2 s the curve is read at 0.3.
                rekt.sizeDelta = screenDelta * expandCurve.Evaluate(lastKeyTime - time);
                yield return null;
            } while (expandCurve.Evaluate(time) < 1);
        }

        /// <summary>
        /// Returns null when the file does not exist, including a null path, or when its bytes
        /// cannot be decoded. LoadImage resizes the 2x2 placeholder to the image's real size.
        /// </summary>
        public static Texture2D LoadTexture(string FilePath)
        {
            if (File.Exists(FilePath))
            {
                byte[] FileData = File.ReadAllBytes(FilePath);

                Texture2D Tex2D = new Texture2D(2, 2);          

                if (Tex2D.LoadImage(FileData))
                {
                     return Tex2D; 
                }
            }
            return null;                     
        }
    }
}
