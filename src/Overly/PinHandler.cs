/*
 * Drives one map pin, whose GameObject name is used as its content UUID. Pack JSON is read from a
 * per-pin cache file under persistentDataPath when the pin is enabled and rewritten when newer
 * text arrives. Beacon-close and download events ask the shared PackDownloader for this pin's
 * media list, turn its progress into a loading sprite, and fade in the pin on first use. A click
 * opens the shared ContentController, but only once the JSON holder is loaded and every media file
 * has a path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Overly
{
    public class PinHandler : MonoBehaviour
    {
        /// <summary>
        /// Object whose SpriteRenderer is faded to transparent by DoTransition and then
        /// deactivated.
        /// </summary>
        [SerializeField] private GameObject inactive;
        [SerializeField] private GameObject debugCanvas;
        /// <summary>
        /// Progress frames, indexed by download completion: element 0 is shown at Start and the
        /// last one at 100%.
        /// </summary>
        [SerializeField] private Sprite[] loadingSprites;
        
        private string contentString;
        private PackDownloader.LocalData data;
        private SpriteRenderer thisRend;
        [SerializeField] private Transform lightbulb;

        public Data.DataHolder holder { get; private set; }
        private bool isTransitioned;
        private bool isDone;
        private float percDone;
        private bool doDebug;

        /// <summary>
        /// Local Y the lightbulb is moved to while the pin transitions in.
        /// </summary>
        [SerializeField] private float targetY = -0.15f;
        [SerializeField] private float lerpFactor = 2f;

        private string cached = string.Empty;
        
        public void SetDebug(bool value)
        {
            doDebug = value;
            debugCanvas.SetActive(value);
        }

        private void Start()
        {
            EventHandler.AddListener(eventChannels.beaconChannel, beaconChannelEvents.gotClose, OnBeaconGotClose);
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.loadedFile, OnLoadedFile);
            EventHandler.AddListener(eventChannels.mainChannel, mainChannelEvents.downloadedFile, OnFileDownload);

            thisRend = GetComponent<SpriteRenderer>();
            thisRend.sprite = loadingSprites[0];
        }

        private void OnFileDownload(eventArgExtend e)
        {
            string uuid = e.args[0] as string;
            if (uuid == name)
            {
                UpdateData();
            }
}

        /// <summary>
        /// Progress counts image and video entries together, and an entry is missing while its path
        /// is null or empty. Example: 3 images and 1 video with 1 missing gives 1 - 1/4 = 0.75, and
        /// with 5 sprites the index is floor(0.75 * 4) = 3. With no entries at all, percDone is 1.
        /// Only the first call starts the fade-in transition; later calls just refresh the sprite
        /// and the data.
        /// </summary>
        private void UpdateData()
        {
            var fromDownloader = Singleton<PackDownloader>.instance.GetDataByUUID(name);
            string debugString = string.Empty;

            float allCount = fromDownloader.listOfImageData.Count;
            allCount += fromDownloader.listOfVideoData.Count;

            float missingCount = fromDownloader.listOfVideoData.FindAll(x => String.IsNullOrEmpty(x.path)).Count;
            missingCount += fromDownloader.listOfImageData.FindAll(x => String.IsNullOrEmpty(x.path)).Count;

            // Both counts are floats, so this is real division, not integer division.
            percDone = allCount == 0 ? 1 : 1 - missingCount / allCount;
            
            Debug.Log(name + " is " + (percDone * 100).ToString("F0") + "% done");

            int index = Mathf.FloorToInt(percDone * (loadingSprites.Length - 1));
            thisRend.sprite = loadingSprites[index];

            isDone = missingCount == 0;
            data = fromDownloader;

            if (isTransitioned)
            {
                return;
            }
            StartCoroutine(DoTransition(0f));
            isTransitioned = true;
        }

        private void OnLoadedFile(eventArgExtend e)
        {
        }
        
        /// <summary>
        /// Loads the cached pack JSON, if any, each time the pin is enabled, so holder can be set
        /// before any download.
        /// </summary>
        private void OnEnable()
        {
            ReadText (Application.persistentDataPath + "/Cached/" + name + ".json");
        }

        [Obsolete ("No longer used in favour of a caching method")]
        private IEnumerator WaitABitBeforeLoad()
        {
            Debug.Log("Herp!");
            yield return new WaitForSeconds (.1f);
            Debug.Log("Derp!");
            ReadText (Application.persistentDataPath + "/Cached/" + this.name + ".json");
        }

        /// <summary>
        /// Writes and re-parses only when the text differs from what was last read or written. A
        /// repeat of the same download does no disk work.
        /// </summary>
        public void SetDownloadedHolder(string downloadedText)
        {
            if (!string.Equals(cached, downloadedText))
            {
                Debug.Log("Cached is not equal for " + name + ". Refreshing!");

                if (!Directory.Exists(Application.persistentDataPath + "/Cached")) {
                    Directory.CreateDirectory(Application.persistentDataPath + "/Cached");
                } 
                File.WriteAllText (Application.persistentDataPath + "/Cached/" + name + ".json", downloadedText);
                
                cached = downloadedText;
                holder = Data.DataHolder.LoadFromJson(downloadedText);
            }
        }
        
        /// <summary>
        /// If the file is absent, cached and holder keep their current values.
        /// </summary>
        private void ReadText(string path) {
            if (File.Exists(path))
            {
                cached = File.ReadAllText(path);
                holder = Data.DataHolder.LoadFromJson(cached);
            }
        }

        /// <summary>
        /// Reacts only to this pin's UUID, and only while no JSON holder has been loaded.
        /// </summary>
        private void OnBeaconGotClose(eventArgExtend e)
        {
            string uuid = e.args[0] as string;
            if (uuid != name || holder != null)
            {
                return;
            }
            CheckStatus();
        }

        [Obsolete ("No longer used in favour of a caching method")]
        IEnumerator DownloadData(string uri) {
            // Retrieve data from URL/URI
            Debug.Log("Starting download from " + uri);
 
            using (UnityWebRequest req = UnityWebRequest.Get(uri)) {
                req.Send();
                while (!req.isDone) {
                    yield return null;
                }

                thisRend.sprite = loadingSprites[loadingSprites.Length - 1];
 
                if (req.isNetworkError) {
                    Debug.LogError(req.error);
                    yield break;
                }
                
                var requestString = req.downloadHandler.text;
                Debug.Log(requestString);
                
                holder = Data.DataHolder.LoadFromJson (requestString);
            }
        }

        public void Transition()
        {
            UpdateData();
        }

        public void TransitionBack()
        {
            StartCoroutine(DoTransition(1f));
        }

        /// <summary>
        /// Looks for the first image with an empty path, then for the first such video when all
        /// images have paths. If either is found, the pin is queued for priority download;
        /// otherwise the downloader data is kept for display. With no downloader entry the index
        /// stays 0, so the pin is queued. The fade-in starts at most once, guarded by
        /// isTransitioned.
        /// </summary>
        public void CheckStatus()
        {
            PackDownloader.LocalData fromDownloader = Singleton<PackDownloader>.instance.GetDataByUUID(name);
            
            int firstMissingImageIndex = fromDownloader == null ? 0 : fromDownloader.listOfImageData.FindIndex(x => x.path == string.Empty);
            if (firstMissingImageIndex < 0)
            {
                firstMissingImageIndex = fromDownloader.listOfVideoData.FindIndex(x => x.path == string.Empty);
            }

            if (firstMissingImageIndex >= 0)
            {
                Singleton<PackDownloader>.instance.AddToPriorityQueue(name);
            }
            else
            {
                data = fromDownloader;
            }

            if (!isTransitioned)
            {
                isTransitioned = true;
                StartCoroutine(DoTransition(0f));
            }
        }

        public void LoadData(PackDownloader.LocalData data)
        {
        }

        /// <summary>
        /// direction 0 runs time from 0 up to 1. direction 1 runs it from 1 down to 0, because the
        /// factor 1 - 2 * direction becomes -1. With lerpFactor 2 at about 30 fps, each frame moves
        /// time by about 0.067, so a pass takes about 15 frames. The inactive object is switched
        /// off at the end in both directions.
        /// </summary>
        private IEnumerator DoTransition(float direction)
        {
            SpriteRenderer inact = inactive.GetComponent<SpriteRenderer>();
            Vector2 startPos = lightbulb.localPosition;
            Vector2 targetPos = new Vector2(0, targetY);

            Color current = inact.color;
            Color target = new Color(1f,1f,1f,0f);

            float time = direction;
            
            do
            {
                time += Time.smoothDeltaTime * lerpFactor * (1f - direction * 2f);
                inact.color = Vector4.Lerp(current, target, time);
                lightbulb.localPosition = Vector2.Lerp(startPos, targetPos, time);
                yield return null;
            } while (direction > 0f ? time > 0f : time < 1f);
            
            inactive.SetActive(false);
        }

        /// <summary>
        /// In debug mode, rebuilds a list of each media file name and whether it exists on disk
        /// every frame, and shows it in the child Text.
        /// </summary>
        void Update()
        {
            if (data != null && doDebug)
            {
                string fronAdding = string.Empty;
                foreach (var VARIABLE in data.listOfImageData)
                {
                    fronAdding += Path.GetFileName(VARIABLE.path) + " " + File.Exists(VARIABLE.path) + "\n";
                }
                foreach (var VARIABLE in data.listOfVideoData)
                {
                    fronAdding += Path.GetFileName(VARIABLE.path) + " " + File.Exists(VARIABLE.path) + "\n";
                }
                
                GetComponentInChildren<Text>().text = fronAdding;
            }
        }

        /// <summary>
        /// Expects exactly four characters, which OnMouseDown reads by position. Any other length
        /// is logged and replaced with "0000".
        /// </summary>
        public void SetContentString(string content)
        {
            if (content.Length != 4)
            {
                Debug.LogError("Invalid content string: " + content);
                contentString = "0000";
                return;
            }

            contentString = content;
        }

        void OnMouseDown()
        {
            if (Singleton<ContentController>.instance.IsOpen() || Singleton<LegalHandler>.instance.isOpen)
            {
                return;
            }
            
            // Without a holder the click only asks LocationLoader for this pin and retries the
            // cache file. Content opens on a later click.
            if (holder == null)
            {
                Singleton<LocationLoader>.instance.GetObject(name);

                Debug.Log(
                    "Is there a file for " + name + "? Answer is : " + (
                        File.Exists(Application.persistentDataPath + "/Cached/" + name + ".json") ? "Yes" : "No"
                    )
                );

                this.ReadText (Application.persistentDataPath + "/Cached/" + this.name + ".json");
                return;
            }
            
            // The pin counts as incomplete only while both flags agree, so the click queues the
            // download again instead of opening content.
            if (!isDone && percDone < 1f)
            {
                Singleton<PackDownloader>.instance.AddToPriorityQueue(name);
                CheckStatus();
                return;
            }

            Vector2 screenPos = Camera.main.WorldToScreenPoint(transform.position);
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            // Normalised screen anchor. Example: a pin at pixel (540, 960) on a 1080x1920 screen
            // gives (0.5, 0.5).
            Vector2 anchorPos = new Vector2(screenPos.x / screenSize.x, screenPos.y / screenSize.y);
            
            var instance = Singleton<ContentController>.instance;
            instance.SetNewAnchor(anchorPos);
            instance.StartExpand();
            instance.SetButtons(contentString);

            // Fresh content is loaded only when a different pin was open last. Otherwise only the
            // texts are refreshed, with the second code character set to '1' passed as the flag.
            if (instance.currentID != name)
            {
                // ReSharper disable once Unity.PerformanceCriticalCodeInvocation
                Analytics.LogEvent("Objects", "Open", this.name, 0);
                instance.NewContent(holder, data, name);
            }
            else
            {
                char[] access = contentString.ToCharArray();
                instance.RefreshTexts(access[1] == '1');
            } 
        }
    }
}
