/*
 * Drives a gallery video player on top of MediaPlayerCtrl. SetNewURLS sets the URL list, and
 * PlayVideo or the arrow buttons then start the Prettifier coroutine, which dims the image, loads
 * the current URL, waits until it is ready, sets the target aspect ratio and plays. Every frame,
 * Update eases the aspect ratio, refreshes the arrow and play-button visuals, syncs the time
 * slider, applies deferred seeks and closes the content when playback ends. A click on the video
 * toggles a control bar that the Controller coroutine opens, holds while a timeout runs down
 * during playback, and closes. isActive, set by PlayVideo and cleared by ClosePlayer, keeps the
 * player stopped once it is closed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Overly
{
    public class GalleryMediaPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Player component on the same GameObject; Start looks it up and every other method
        /// depends on it.
        /// </summary>
        private MediaPlayerCtrl mpctrl;
        /// <summary>
        /// RawImage found on the player's first target material object; it is dimmed and brightened
        /// around each load.
        /// </summary>
        private RawImage holder;
        private AspectRatioFitter arFitter;

        [SerializeField] private Animator leftAnim;
        [SerializeField] private Animator rightAnim;

        /// <summary>
        /// Index into videoURLs of the video being shown. PlayVideo(int) does not check the range,
        /// so callers must keep it valid.
        /// </summary>
        private int currentIndex = 0;
        /// <summary>
        /// Starts as an empty array rather than null so that the Length checks in Update and
        /// RightButton work before SetNewURLS is called.
        /// </summary>
        private string[] videoURLs = new string[0];

        /// <summary>
        /// Width over height of the loaded video; Update eases arFitter toward it.
        /// </summary>
        private float targetAspect = 1f;
        /// <summary>
        /// Velocity state that Mathf.SmoothDamp carries between frames.
        /// </summary>
        private float dampSpeed;
        /// <summary>
        /// Pending seek position from the slider. -1 means there is none, and any value of 0 or
        /// more is applied once the pointer is released.
        /// </summary>
        private float targetSeek = -1f;

        [Header("Variables for video controller")]

        [SerializeField] private Slider timeSlider;
        [SerializeField] private EventSystem system;
        [SerializeField] private Image battan;
        [SerializeField] private Sprite pause;

        [SerializeField] private GameObject controls;
        [SerializeField] private AnimationCurve controlCurve;
        [SerializeField] private float maxControlTimeOut;
        [SerializeField] private Text debugText;

        /// <summary>
        /// Seconds left before the control bar closes. It is above zero only while the bar is open
        /// or opening, and other methods test for that.
        /// </summary>
        private float currentControlTimeOut;
        /// <summary>
        /// True between PlayVideo and ClosePlayer; when false, Update stops any playback it sees.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Handle to the running Prettifier, so a new PlayVideo can stop a load that is still in
        /// progress.
        /// </summary>
        private Coroutine prettifier;


        private void Start()
        {
            mpctrl = GetComponent<MediaPlayerCtrl>();
            holder = mpctrl.m_TargetMaterial[0].GetComponent<RawImage>();
            arFitter = holder.GetComponent<AspectRatioFitter>();

            mpctrl.OnVideoError += OnVideoError;
        }

        private void Update()
        {
            if (videoURLs.Length > 0)
            {
                debugText.text = mpctrl.GetCurrentState().ToString() + "\n" + videoURLs[currentIndex];
            }
            // Eases the displayed ratio toward targetAspect over about half a second, so a switch
            // from 1 to 1.78 animates instead of jumping.
            arFitter.aspectRatio = Mathf.SmoothDamp(arFitter.aspectRatio, targetAspect, ref dampSpeed, 0.5f);

            leftAnim.SetBool("Interractable", currentIndex > 0);
            if (videoURLs != null)
            {
                rightAnim.SetBool("Interractable", currentIndex < videoURLs.Length - 1);
            }

            // The slider is synced from the player only when the user is not dragging it (it is
            // not selected, or no mouse button or touch is down). This stops the playhead from
            // fighting the drag.
            if (system.currentSelectedGameObject != timeSlider.gameObject || (!Input.GetMouseButton(0) && Input.touchCount <= 0))
            {
                // Applies the seek once, when the drag ends. For example, after a drag to 0.4,
                // targetSeek is 0.4, SetSeekBarValue(0.4) runs, and the sentinel is restored.
                if (targetSeek >= 0f)
                {
                    mpctrl.SetSeekBarValue(targetSeek);
                    targetSeek = -1f;
                }
                timeSlider.value = mpctrl.GetSeekBarValue();
            }

            // Shows the pause sprite while playing; null falls back to the Image's own sprite.
            battan.overrideSprite = mpctrl.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING ? pause : null;

            if (mpctrl.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.END)
            {
                // When a video reaches its end, the whole content view is closed, so the player
                // does not advance to the next URL.
                Singleton<ContentController>.instance.CloseContentButton();
            }

            // Once ClosePlayer has run, any playback that is still reported is stopped every
            // frame.
            if (!isActive && mpctrl.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
            {
                mpctrl.Stop();
            }
        }

        private void OnVideoError(MediaPlayerCtrl.MEDIAPLAYER_ERROR errorCode, MediaPlayerCtrl.MEDIAPLAYER_ERROR errorCodeExtra)
        {
            Debug.LogError(errorCode.ToString());
            Debug.LogError(errorCodeExtra.ToString());
        }


        public void SetTestURL()
        {
            SetNewURLS(new string[] { "https://youtu.be/br517ctCUCE" });
            PlayVideo();
        }

        /// <summary>
        /// Replaces the list and goes back to the first entry, and dims the image quickly. It does
        /// not start playback; PlayVideo must follow.
        /// </summary>
        public void SetNewURLS(string[] urls)
        {
            videoURLs = urls;
            currentIndex = 0;
            holder.CrossFadeColor(new Color(.3f, .3f, .3f, 1f), 0.1f, true, false);
        }

        /// <summary>
        /// Steps back one video; on the first entry it does nothing.
        /// </summary>
        public void LeftButton()
        {
            if (currentIndex > 0)
            {
                currentIndex--;
                PlayVideo();
            }
        }

        /// <summary>
        /// Steps forward one video; on the last entry, or with an empty list, it does nothing.
        /// </summary>
        public void RightButton()
        {
            if (currentIndex < videoURLs.Length - 1)
            {
                currentIndex++;
                PlayVideo();
            }
        }

        public void PlayVideo()
        {
            // Only one Prettifier may run, so a previous load is stopped before a new one starts.
            isActive = true;
            if (prettifier != null)
            {
                StopCoroutine(prettifier);
            }
            prettifier = StartCoroutine(Prettifier());
        }

        public void ClosePlayer()
        {
            isActive = false;
            // Stops Prettifier and Controller together, then unloads the media.
            StopAllCoroutines();
            mpctrl.UnLoad();
        }

        public void PlayVideo(int index)
        {
            currentIndex = index;
            PlayVideo();
        }

        /// <summary>
        /// Toggles playback according to the player's current state; READY, PAUSED, STOPPED and END
        /// all resume with Play.
        /// </summary>
        public void PauseOrPlay()
        {
            // While the control bar is showing, the button press restarts its timeout so that the
            // bar stays open.
            if (currentControlTimeOut > 0)
            {
                currentControlTimeOut = maxControlTimeOut;
            }

            MediaPlayerCtrl.MEDIAPLAYER_STATE state = mpctrl.GetCurrentState();
            switch(state)
            {
                case MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING:
                    mpctrl.Pause();
                    break;
                case MediaPlayerCtrl.MEDIAPLAYER_STATE.READY:
                case MediaPlayerCtrl.MEDIAPLAYER_STATE.PAUSED:
                case MediaPlayerCtrl.MEDIAPLAYER_STATE.STOPPED:
                    mpctrl.Play();
                    break;
                case MediaPlayerCtrl.MEDIAPLAYER_STATE.END:
                    mpctrl.Play();
                    break;
                default:
                    Debug.Log("Undefined state " + state);
                    break;
            }
        }

        /// <summary>
        /// Records a seek only while the slider is selected and a pointer is down, so Update's own
        /// writes to timeSlider.value are not taken as seeks.
        /// </summary>
        public void OnSliderChange(float newValue)
        {
            if (system.currentSelectedGameObject == timeSlider.gameObject)
            {
                if (Input.GetMouseButton(0) || Input.touchCount > 0)
                {
                    if (currentControlTimeOut > 0)
                    {
                        currentControlTimeOut = maxControlTimeOut;
                    }
                    targetSeek = newValue;
                }
            }
        }
        
        private IEnumerator Prettifier()
        {
            // Stops the current video and fades the image to grey over one second; the one-second
            // wait below lets the fade finish before loading.
            mpctrl.Stop();
            holder.CrossFadeColor(new Color(.3f, .3f, .3f, 1f), 1f, true, false);

            yield return new WaitForSeconds(1f);
            mpctrl.Load(videoURLs[currentIndex].Contains("://") ? videoURLs[currentIndex] : "file://" + videoURLs[currentIndex]);

            while (mpctrl.GetCurrentState() != MediaPlayerCtrl.MEDIAPLAYER_STATE.READY)
            {
                // On ERROR the coroutine ends and leaves the image dimmed; OnVideoError logs the
                // codes.
                if (mpctrl.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.ERROR)
                {
                    yield break;
                }
                yield return null;
            }

            float width = mpctrl.GetVideoWidth();
            float height = mpctrl.GetVideoHeight();
            // For example, 1920 by 1080 gives about 1.78, which Update then eases toward.
            float aspect = width / height;
            targetAspect = aspect;

            mpctrl.Play();
            holder.CrossFadeColor(Color.white, .25f, true, false);
        }

        /// <summary>
        /// Toggles the control bar. If it is open, zeroing the timeout ends Controller's hold loop
        /// so the bar closes; otherwise the timeout is armed and a new Controller starts.
        /// </summary>
        public void ClickOnVideo()
        {
            if (currentControlTimeOut > 0)
            {
                currentControlTimeOut = 0;
                return;
            }

            currentControlTimeOut = maxControlTimeOut;
            StartCoroutine(Controller());
        }

        /// <summary>
        /// Opens the bar by advancing along controlCurve until the curve reaches 1, with the height
        /// set to the curve value times 50. It then holds the bar open and finally runs the curve
        /// backward until it reaches 0.
        /// </summary>
        private IEnumerator Controller()
        {
            RectTransform rekt = controls.GetComponent<RectTransform>();
            CanvasGroup canvGroup = controls.GetComponent<CanvasGroup>();
            // The bar accepts input only while it is shown; the last lines turn this off again.
            canvGroup.interactable = true;
            canvGroup.blocksRaycasts = true;
            float time = 0f;
            do
            {
                time += Time.smoothDeltaTime;
                rekt.sizeDelta = new Vector2(0f, controlCurve.Evaluate(time) * 50f);
                yield return null;
            } while (controlCurve.Evaluate(time) < 1f);

            // The timeout counts down only while the video is playing, so a paused video keeps the
            // controls open.
            while (currentControlTimeOut > 0f)
            {
                if (mpctrl.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING)
                {
                    currentControlTimeOut -= Time.smoothDeltaTime;
                }
                yield return null;
            }

            do
            {
                // Runs time backward from where the opening stopped, so the bar closes along the
                // same curve.
                time -= Time.smoothDeltaTime;
                rekt.sizeDelta = new Vector2(0f, controlCurve.Evaluate(time) * 50f);
                yield return null;
            } while (controlCurve.Evaluate(time) > 0f);
            canvGroup.interactable = false;
            canvGroup.blocksRaycasts = false;
        }
    } 
}
