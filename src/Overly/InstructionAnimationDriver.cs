/*
 * Plays the instruction screen. Animator triggers open it or drift it, the background players are
 * paused while the pictures are open, and four Images step through sprite sequences at
 * framesPerSecond. Each Start method launches a separate SpriteAnimation coroutine for its own
 * pair of sprite array and Image.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Overly
{
    public class InstructionAnimationDriver : MonoBehaviour
    {

        [SerializeField] private Animator pictures;

        [SerializeField] private Sprite[] spuldze1;
        [SerializeField] private Image spuldzeImg1;
        [SerializeField] private Sprite[] spuldze2;
        [SerializeField] private Image spuldzeImg2;
        [SerializeField] private Sprite[] cilveks;
        [SerializeField] private Image cilveksImg;
        [SerializeField] private Sprite[] content;
        [SerializeField] private Image contentImg;

        [SerializeField] private int framesPerSecond;

        [SerializeField] private Sprite blank;

        private Animator anim;
        /// <summary>
        /// Becomes true after the first OpenThing, so later opens use the "Drift" trigger instead
        /// of "Open".
        /// </summary>
        private bool firstOpen;


        // Use this for initialization
        void Start()
        {
            anim = GetComponent<Animator>();
        }

        public void OpenThing()
        {
            // Clears any pending "Close" trigger so it cannot fire after the open.
            anim.ResetTrigger("Close");
            if (firstOpen)
            {
                anim.SetTrigger("Drift");
            }
            else
            {
                anim.SetTrigger("Open");
                firstOpen = true;
            }
        }

        public void GoBack()
        {
            Singleton<ScreenHandler>.instance.PreviousState();
        }

        /// <summary>
        /// Blanks all four images before opening, so the last frames of a previous run are not
        /// shown while the new sequences start. It also stops the background players.
        /// </summary>
        public void SetImageOpen()
        {
            cilveksImg.sprite = blank;
            spuldzeImg1.sprite = blank;
            spuldzeImg2.sprite = blank;
            contentImg.sprite = blank;
            Singleton<BackgroundPictureController>.instance.StopAllPlayers();
            SetImages(true);
        }
        /// <summary>
        /// Resumes the background players and closes the pictures; the images keep their last
        /// sprites until the next SetImageOpen.
        /// </summary>
        public void SetImageClose()
        {
            Singleton<BackgroundPictureController>.instance.StartAllPlayers();
            SetImages(false);
        }

        public void StartSpuldze1()
        {
            StartCoroutine(SpriteAnimation(spuldze1, spuldzeImg1));
        }

        public void StartSpuldze2()
        {
            StartCoroutine(SpriteAnimation(spuldze2, spuldzeImg2));
        }

        public void StartCilveks()
        {
            StartCoroutine(SpriteAnimation(cilveks, cilveksImg));
        }

        public void StartContent()
        {
            StartCoroutine(SpriteAnimation(content, contentImg));
        }

        /// <summary>
        /// Shows the next sprite each time the accumulated frame time goes past 1/framesPerSecond,
        /// so a value of 12 gives about 0.083 s per sprite. The timer is reset to 0 after each
        /// step. framesPerSecond must be positive. The loop ends after the last sprite is shown,
        /// and that sprite remains.
        /// </summary>
        private IEnumerator SpriteAnimation(Sprite[] toUse, Image toReplace)
        {
            // Waits one frame before the first step.
            yield return null;
            float time = 0f;
            int index = 0;
            do
            {
                time += Time.smoothDeltaTime;

                if (time > 1f / framesPerSecond)
                {
                    time = 0f;
                    toReplace.sprite = toUse[index++];
                }
                yield return null;
            } while (index < toUse.Length);
        }

        private void SetImages(bool state)
        {
            pictures.SetBool("Open", state);
        }

    }
}
