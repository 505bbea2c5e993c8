/*
 * Steps through a list of intro screens and handles switching between the portrait start screen
 * and the landscape pin screen. Each step slides the outgoing and incoming RectTransforms along
 * motionCurve. After 0.3 seconds it parks the screens two steps away off to the sides, and it
 * updates the background picture index. Back and next are ignored once the screen state is closed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Overly
{
    public class ScreenHandler : Singleton<ScreenHandler>
    {
        public enum ScreenStateEnum
        {
            open,
            closed
        }

        [SerializeField]
        private AnimationCurve motionCurve;

        [Serializable]
        private class ScreenState
        {
            public string name;
            public RectTransform previousScreen;
            public RectTransform thisScreen;
            public RectTransform nextScreen;
        }

        [SerializeField]
        private List<ScreenState> screenSates = new List<ScreenState>();

        private int currentState;

        public ScreenStateEnum fromEnumState;

        // Start is called before the first frame update
        void Start()
        {
            OpenScreen();
        }

        public void SetState(int state)
        {
            if (fromEnumState == ScreenStateEnum.closed)
            {
                return;
            }
        }

        /// <summary>
        /// currentState++ reads the old state before advancing. The old screen slides out to the
        /// left on a reversed curve while its next screen comes in, and the new state's next screen
        /// is then parked at x = 800.
        /// </summary>
        public void NextState()
        {
            if (fromEnumState == ScreenStateEnum.closed || currentState == screenSates.Count - 1)
            {
                return;
            }

            var currentScreen = screenSates[currentState++];
            
            Singleton<BackgroundPictureController>.instance.SetIndex(currentState);
            
            StartCoroutine(MoveRectWithCurve(currentScreen.thisScreen, -1, true));
            StartCoroutine(MoveRectWithCurve(currentScreen.nextScreen, 1, false));

            if (currentScreen.previousScreen != null)
            {
                StartCoroutine(MoveRectAfterDelay(currentScreen.previousScreen, -900f));
            }

            currentScreen = screenSates[currentState];
            if (currentScreen.nextScreen != null)
            {
                StartCoroutine(MoveRectAfterDelay(currentScreen.nextScreen, 800f));
            }
        }

        /// <summary>
        /// Mirror of NextState: the old screen slides right, its previous screen returns, and the
        /// new state's previous screen is parked at x = -800.
        /// </summary>
        public void PreviousState()
        {
            if (fromEnumState == ScreenStateEnum.closed || currentState == 0)
            {
                return;
            }

            var currentScreen = screenSates[currentState--];

            Singleton<BackgroundPictureController>.instance.SetIndex(currentState);

            
            StartCoroutine(MoveRectWithCurve(currentScreen.thisScreen, 1, true));
            StartCoroutine(MoveRectWithCurve(currentScreen.previousScreen, -1, false));

            if (currentScreen.nextScreen != null)
            {
                StartCoroutine(MoveRectAfterDelay(currentScreen.nextScreen, 900f));
            }

            currentScreen = screenSates[currentState];
            if (currentScreen.previousScreen != null)
            {
                StartCoroutine(MoveRectAfterDelay(currentScreen.previousScreen, -800f));
            }
        }

        IEnumerator MoveRectAfterDelay(RectTransform toMove, float direction)
        {
            yield return new WaitForSeconds(.3f);
            toMove.anchoredPosition = new Vector2(direction, 0f);
        }

        /// <summary>
        /// With reverseCurve, time runs from 1 down to 0; otherwise from 0 up to 1. The loop stops
        /// as soon as time leaves the open range (0, 1). directionMove flips the sign of the
        /// curve's X value.
        /// </summary>
        IEnumerator MoveRectWithCurve(RectTransform toMove, int directionMove, bool reverseCurve)
        {
            float time = reverseCurve ? 1f : 0f;
            do
            {
                time += Time.smoothDeltaTime * (reverseCurve ? -1f : 1f);
                float xPos = motionCurve.Evaluate(time) * directionMove;
                toMove.anchoredPosition = new Vector2(xPos, 0f);
                yield return null;
            } while (time < 1f && time > 0f);
        }

        public void CloseScreen()
        {
            //// ReSharper disable once Unity.PerformanceCriticalCodeInvocation
            Analytics.LogEvent("PinScreen");

            fromEnumState = ScreenStateEnum.closed;

            // Autorotation is limited to the two landscape orientations before forcing
            // LandscapeLeft. A short delay then switches back to AutoRotation, which stays within
            // landscape.
            Screen.autorotateToLandscapeLeft = true;
            Screen.autorotateToLandscapeRight = true;
            Screen.autorotateToPortrait = false;
            Screen.autorotateToPortraitUpsideDown = false;

            Screen.orientation = ScreenOrientation.LandscapeLeft;

            StartCoroutine(DelayedAutoRotation());
        }

        private IEnumerator DelayedAutoRotation()
        {
            yield return new WaitForSeconds(0.1f);
            Screen.orientation = ScreenOrientation.AutoRotation;
        }

        public void OpenScreen()
        {
            //// ReSharper disable once Unity.PerformanceCriticalCodeInvocation
            Analytics.LogEvent("StartScreen");

            fromEnumState = ScreenStateEnum.open;
            Screen.orientation = ScreenOrientation.Portrait;
        }

        // Update is called once per frame
        void Update()
        {
            // Back on the last intro screen closes the instruction animation; on earlier screens
            // it steps back.
            if (Input.GetKeyDown(KeyCode.Escape) && fromEnumState == ScreenStateEnum.open)
            {
                if (currentState == screenSates.Count - 1)
                {
                    GetComponentInChildren<InstructionAnimationDriver>().GetComponent<Animator>().SetTrigger("Close");
                }
                else
                {
                    PreviousState();
                }
            }

            if (Input.GetKeyDown(KeyCode.Keypad8))
            {
                EventHandler.Broadcast(eventChannels.mainChannel, mainChannelEvents.finishedLoad, new eventArgExtend());
            }
        }
    }
}
