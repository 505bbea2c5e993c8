/*
 * Turns the view around a sphere from gyro rates and screen drags. Yaw is applied to the rotating
 * transform about its up axis. Pitch is summed in totalX, clamped to ±60 degrees, mapped through
 * rotationClamp and set on the main camera. When a beacon comes close, a one-second slerp turns
 * the view toward that location's lookRotation, and lockRotation blocks manual and gyro turning
 * while it runs.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Overly
{
    public class RotationHandler : Singleton<RotationHandler>, IDragHandler
    {
        [SerializeField] private Transform rotating;
        [SerializeField] private Transform looker;
        [SerializeField] private AnimationCurve rotationClamp;
        [SerializeField] private Animator anim;
        [SerializeField] private SphereHandler sphereHandler;
        public bool lockRotation { get; protected set; }

        private Transform _main;
        private float totalX;
        /// <summary>
        /// Set true in Start, so the HasGyro animator flag is kept false.
        /// </summary>
        private bool useDrag;
        private Vector2 screenSize;

        // Start is called before the first frame update
        void Start()
        {
            if (SystemInfo.supportsGyroscope)
            {
                Input.gyro.enabled = true;
            }

            useDrag = true;
            lockRotation = false;
            anim.SetBool("HasGyro", !useDrag);

            _main = Camera.main.transform;
            
            EventHandler.AddListener(eventChannels.beaconChannel, beaconChannelEvents.gotClose, SetRootRotation);
        }

        private string lastBeacon;

        // Update is called once per frame
        void Update()
        {
            {
                // Mirrors the yaw of the rotating transform onto looker as a rotation about Z.
                float zRot = rotating.localEulerAngles.y;
                looker.rotation = Quaternion.AngleAxis(zRot, Vector3.forward);
            }

            if (SystemInfo.supportsGyroscope && !sphereHandler.handicapped)
            {
                UpdateRotationFromGyro();
            }

            if (anim.gameObject.activeSelf && anim.GetBool("HasGyro") == useDrag) 
            {
                anim.SetBool("HasGyro", !useDrag);
            }
        }

        /// <summary>
        /// Gyro rates are in radians per second, so multiplying by deltaTime and Rad2Deg gives
        /// degrees for this frame. Pitch keeps accumulating even while rotation is locked, but it
        /// is applied only when unlocked.
        /// </summary>
        void UpdateRotationFromGyro()
        {
            Vector3 fromGyro = Input.gyro.rotationRateUnbiased;
            float rotY = fromGyro.y * Time.deltaTime * Mathf.Rad2Deg;
            totalX += fromGyro.x * Time.deltaTime * Mathf.Rad2Deg;
            totalX = Mathf.Clamp (totalX, -60f, 60f);
            if (lockRotation)
            {
                return;
            }
            _main.rotation = Quaternion.AngleAxis(rotationClamp.Evaluate(totalX), Vector3.left);
            rotating.Rotate(Vector3.up, rotY);
        }

        /// <summary>
        /// Ignored in handicapped mode or while a turn is already running; the first close beacon
        /// wins.
        /// </summary>
        private void SetRootRotation(eventArgExtend e)
        {
            if (sphereHandler.handicapped)
            {
                return;
            }
            
            if (!lockRotation)
            {
                lockRotation = true;
                string beacon = (string) e.args[0];
                var home = Singleton<LocationLoader>.instance.GetObject(beacon);
                
                StartCoroutine(RotateTowards(home.lookRotation));
            }
        }

        /// <summary>
        /// time grows by real frame time, so the slerp lasts about one second. The lock is released
        /// when it ends.
        /// </summary>
        private IEnumerator RotateTowards(Quaternion target)
        {
            Quaternion current = rotating.rotation;
            float time = 0f;
            do
            {
                time += Time.smoothDeltaTime;
                rotating.rotation = Quaternion.Slerp(current, target, time);
                yield return null;
            } while (time < 1f);

            lockRotation = false;
        }

        /// <summary>
        /// A horizontal drag is scaled by the horizontal field of view, derived as 2 *
        /// atan(tan(vFOV / 2) * aspect). Example: a 60 degree vertical FOV at 16:9 gives about 91.5
        /// degrees, so dragging across half the screen yaws about 45.7 degrees. Vertical drag adds
        /// pitch in proportion to screen height times the vertical FOV.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (!useDrag || lockRotation) return;
            Vector2 drag = eventData.delta;
            float horAngle = drag.x / Screen.width;

            float vertFOV = (Camera.main.fieldOfView * Mathf.Deg2Rad);
            float horFOV = 2f * (float) Math.Atan(Mathf.Tan(vertFOV / 2f) * Camera.main.aspect);

            float finalHorFOV = Mathf.Rad2Deg * horFOV;

            float finalDrag = horAngle * (finalHorFOV);
            totalX += drag.y / Screen.height * Camera.main.fieldOfView;
            totalX = Mathf.Clamp (totalX, -60f, 60f);
            _main.rotation = Quaternion.AngleAxis(rotationClamp.Evaluate(totalX), Vector3.left);
            rotating.Rotate(Vector3.up, finalDrag);
        }

        public void FromInstruction()
        {
        }
    }
}
