/*
 * Plays an incoming phone call: StartCall loops a ringtone and vibrates the device until Answer or
 * Deny. Answer switches to the voice clip with a fade-in and triggers the answer animation; Deny
 * fades out or cuts the sound and closes the interaction. Time spent while the phone is open is
 * counted in milliseconds and sent with each analytics event.
 */
using System.Collections;
using UnityEngine;

namespace Overly
{
    public class PhoneHandler : MonoBehaviour
    {
        /// <summary>
        /// True from StartCall until answered or denied; it ends the vibration loop and picks which
        /// Deny branch runs.
        /// </summary>
        private bool isCalling;
        /// <summary>
        /// Set by SetOpen and cleared by Deny; gates the Escape close and the timer.
        /// </summary>
        private bool isOpen;
        
        [SerializeField] private AudioSource sauce;
        [SerializeField] private AudioSource sauceClicks;
        
        [SerializeField] private AudioClip ringing;
        [SerializeField] private AudioClip pickUp;
        [SerializeField] private AudioClip hangUp;
        [SerializeField] private AudioClip uzruna;

        private long timeOfUse;

        /// <summary>
        /// Starts looping the ringtone at full volume, falling back to this object's AudioSource if
        /// none is assigned.
        /// </summary>
        public void StartCall()
        {
            isCalling = true;
            StartCoroutine(Calling());

            if (sauce == null)
            {
                sauce = GetComponent<AudioSource>();
            }
            
            sauce.clip = ringing;
            sauce.Play();
            sauce.volume = 1f;
            sauce.loop = true;
        }

        private void Update()
        {
            if (isOpen)
            {
                // Escape closes the phone only while the content controller is in the interract
                // state.
                if (Input.GetKeyDown(KeyCode.Escape) && ContentController.instance.GetState() == ContentController.ContentState.interract)
                {
                    GetComponent<Animator>().SetTrigger("Close");
                }

                timeOfUse += Mathf.RoundToInt(Time.smoothDeltaTime * 1000f);
            }
        }

        /// <summary>
        /// Waits about a third of a second, then vibrates every 0.83 s; the do-while always
        /// vibrates at least once, even if the call ends during the first wait.
        /// </summary>
        IEnumerator Calling()
        {
            yield return new WaitForSeconds(0.3333333333f);
            
            do
            {
                Handheld.Vibrate();
                yield return new WaitForSeconds(0.8333333333f);
            } while (isCalling == true);
        }

        public void SetOpen()
        {
            isOpen = true;
        }
        
        public void Answer()
        {
            if (sauce == null)
            {
                sauce = GetComponent<AudioSource>();
            }

            // Acts only while ringing, so a second tap or an answer after Deny does nothing.
            if (isCalling == true)
            {
                Analytics.LogEvent("Phone", "PhoneAnswer", string.Empty, timeOfUse);
                
                sauce.clip = uzruna;
                StartCoroutine(SoundFadeIn());
                isCalling = false;
                GetComponent<Animator>().SetTrigger("Answer");
            }
        }

        /// <summary>
        /// Plays the pick-up click, waits a frame, then raises the voice volume by twice the frame
        /// time each frame, reaching 1 after about half a second, e.g. around 30 frames at 60 fps.
        /// </summary>
        private IEnumerator SoundFadeIn()
        {
            sauceClicks.PlayOneShot(pickUp);
            yield return null;
            float time = 0;
            sauce.volume = 0;
            sauce.Play();
            
            do
            {
                time += Time.smoothDeltaTime * 2;
                sauce.volume = time;
                yield return null;
            } while (time < 1.0f);
        }
        
        /// <summary>
        /// Plays the hang-up click and lowers the volume from 1 to 0 over about half a second
        /// before stopping the source.
        /// </summary>
        private IEnumerator SoundFadeOut()
        {
            sauceClicks.PlayOneShot(hangUp);
            float time = 0;
            sauce.volume = 1;
            if (!sauce.isPlaying)
            {
                sauce.Play();
            }
            
            do
            {
                time += Time.smoothDeltaTime * 2;
                sauce.volume = 1 - time;
                yield return null;
            } while (time < 1.0f);
            
            sauce.Stop();
        }

        /// <summary>
        /// After a pick-up the voice fades out; while still ringing the sound stops at once. Both
        /// cases are logged with their label before the interaction closes.
        /// </summary>
        public void Deny()
        {
            if (isCalling == false)
            {
                Analytics.LogEvent("Phone", "Deny", "WithPickUp", timeOfUse);
                
                StartCoroutine(SoundFadeOut());
            }
            else
            {
                Analytics.LogEvent("Phone", "Deny", "WithoutPickUp", timeOfUse);
                
                sauce.Stop();
            }

            isCalling = false;
            isOpen = false;
            
            ContentController.instance.CloseInterract();
        }
    }
}
