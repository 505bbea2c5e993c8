/*
 * Turns this object toward the Quaternion passed as args[1] of each beacon gotClose event. The
 * easing follows speedCurve over elapsed time. A new event stops any rotation in progress and
 * starts again from the current rotation. Each rotation runs until the curve value reaches 1, so
 * the curve must reach 1.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Overly
{

    public class SphereRotate : MonoBehaviour
    {
        [SerializeField] AnimationCurve speedCurve;

        private void Awake()
        {
            EventHandler.AddListener(eventChannels.beaconChannel, beaconChannelEvents.gotClose, RotateTowards);
        }


        public void RotateTowards(eventArgExtend e)
        {
            var targetRot = (Quaternion)e.args[1];
            StopAllCoroutines();
            StartCoroutine(Rotate(targetRot));
        }

        IEnumerator Rotate(Quaternion target)
        {
            var time = 0f;
            var curr = transform.rotation;
            float lerpish;
            do
            {
                time += Time.smoothDeltaTime;
                lerpish = speedCurve.Evaluate(time);
                transform.rotation = Quaternion.Slerp(curr, target, lerpish);
                yield return null;
            } while (lerpish < 1);
        }

    }
}
