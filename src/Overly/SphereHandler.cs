/*
 * Switches which child sphere of sphereHolder is shown and places location pins on the spheres.
 * Spheres are looked up by the name of their renderer's main texture. Each loaded location gets a
 * pooled pin placed under the sphere whose texture matches its pictureName. A beacon gotClose
 * event, a number/letter key, or the handicapped toggle starts a transition. The transition is
 * either a rotate/move animation or an alpha crossfade, depending on useComplexAnimation.
 * transitionRunning blocks new key, event and toggle transitions until the current one ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Overly.Data;


namespace Overly
{

    public class SphereHandler : Singleton<SphereHandler>
    {

        [SerializeField] GameObject pinPrefab;

        [SerializeField] int initialPool;

        [SerializeField] Transform sphereHolder;
        [SerializeField] AnimationCurve transitionMovement, transitionRotation, transitionFoV;

        [SerializeField] Transform inActiveHolder;

        /// <summary>
        /// Pool bookkeeping: pinPool holds every pin ever created, availPins the idle ones,
        /// activePins those placed on spheres.
        /// </summary>
        Queue<GameObject> availPins = new Queue<GameObject>();
        List<GameObject> pinPool = new List<GameObject>();
        List<GameObject> activePins = new List<GameObject>();

        /// <summary>
        /// Texture name to the sphere's first child, the transform that pins are parented under;
        /// its parent's sibling index is the sphere's index.
        /// </summary>
        Dictionary<string, Transform> texturesToSpheres = new Dictionary<string, Transform>();
        /// <summary>
        /// Index of the sphere currently shown in fade mode; it starts at 0, matching Start leaving
        /// only child 0 visible.
        /// </summary>
        public int currentIndex;
        public bool transitionRunning { get; protected set; }

        [SerializeField] bool useComplexAnimation;
        [SerializeField] bool doFileDebug;
        [SerializeField] DataHolder mockHolder;

        int poolSize;
        bool doAnimation;

        void Start()
        {
            doAnimation = useComplexAnimation;
            var childCount = sphereHolder.childCount;
            var ind = 0;
            foreach (Transform child in sphereHolder)
            {
                if (doAnimation)
                    child.rotation = Quaternion.AngleAxis(ind++ / (float)childCount * 2 * Mathf.PI * Mathf.Rad2Deg, Vector3.up);
                else if (ind++ > 0)
                    child.GetComponentInChildren<Renderer>().material.color = Color.clear;
                var picName = child.GetComponentInChildren<Renderer>().material.mainTexture.name;
                // Dictionary.Add throws on a duplicate key, so each sphere's texture name must be
                // unique.
                texturesToSpheres.Add(picName, child.GetChild(0));
            }

            SetUpPoll();
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.loadedFile, OnLocationsLoaded);
            EventHandler.AddListener(eventChannels.beaconChannel, beaconChannelEvents.gotClose, OnGotClose);
        }

        #region HANDICAPPED WORKAROUND
        [Header("Handicapped hardcode")]
        public Image handicappedImage;
        public Sprite handicappedSprite;
        public Sprite closeSprite;
        public bool handicapped = false;

        int indexToReturn;

        /// <summary>
        /// Ignored during a transition. Turning it on jumps to sphere 11; turning it off returns to
        /// the sphere last requested by OnGotClose.
        /// </summary>
        public void ToggleHandicapped()
        {
            if (transitionRunning == false)
            {
                handicapped = !handicapped;
                handicappedImage.sprite = handicapped ? closeSprite : handicappedSprite;
                if (handicapped == true)
                {
                    if (currentIndex != 11)
                        TranzitionTo(11);
                }
                else
                    TranzitionTo(indexToReturn);
            }
            
        }

        /// <summary>
        /// Starts a transition without checking transitionRunning, unlike the key, event and toggle
        /// paths.
        /// </summary>
        public void TranzitionTo(int nr)
        {
            if (doAnimation)
                StartCoroutine(SphereMoving(nr));
            else
                StartCoroutine(SphereFade(nr));
        }
        #endregion

        /// <summary>
        /// args[0] is a location uuid. Its picture name selects the sphere, whose index is always
        /// recorded for ToggleHandicapped, but the transition is skipped while handicapped.
        /// </summary>
        void OnGotClose(eventArgExtend e)
        {
            if (transitionRunning)
                return;

            var uuid = (string)e.args[0];
            var desc = LocationLoader.instance.GetObject(uuid);

            if (!texturesToSpheres.ContainsKey(desc.pictureName))
            {
                Debug.LogError("Texture sphere not found for " + desc.uuid + " (" + desc.pictureName + ")");
                return;
            }
            var sphere = texturesToSpheres[desc.pictureName];
            var sphereIndex = sphere.parent.GetSiblingIndex();
            indexToReturn = sphereIndex;
            if (!handicapped)
            {
                if (doAnimation)
                    StartCoroutine(SphereMoving(sphereIndex));
                else
                    StartCoroutine(SphereFade(sphereIndex));
            }
        }

        /// <summary>
        /// The pin name is the location key, so a repeated load skips locations that already have a
        /// pin.
        /// </summary>
        void OnLocationsLoaded(eventArgExtend e)
        {
            var objects = LocationLoader.instance.GetObjects();
            foreach (var obj in objects)
            {
                if (!texturesToSpheres.ContainsKey(obj.Value.pictureName))
                {
                    Debug.LogError("Texture sphere not found for " + obj.Key + " (" + obj.Value.pictureName + ")");
                    continue;
                }

                if (activePins.FindIndex(x => x.name == obj.Key) >= 0)
                {
                    Debug.Log("Pin for <color=yellow>" + obj.Key + "</color> already exists");
                    continue;
                }

                var pin = GrabFromPool();
                activePins.Add(pin);
                pin.name = obj.Key;
                var pinHandler = pin.GetComponent<PinHandler>();
                var sphere = texturesToSpheres[obj.Value.pictureName];

                // Parenting under the sphere's renderer transform makes blipPosition a position in
                // that sphere's local space and makes the pin move with it.
                pin.transform.SetParent(sphere);
                pin.transform.localPosition = obj.Value.blipPosition;
                pinHandler.SetContentString(obj.Value.contentType);
                if (doAnimation)
                {
                }
                else
                {
                    var currInd = sphere.parent.GetSiblingIndex();
                    // In fade mode a pin is visible and clickable only when its sphere is the one
                    // currently shown.
                    var shouldShow = (currInd == currentIndex);

                    // for fadeout only
                    var rends = pin.GetComponentsInChildren<SpriteRenderer>();
                    foreach (var rend in rends)
                    {
                        rend.color = new Color(1, 1, 1, shouldShow ? 1 : 0);
                    }
                    pin.GetComponent<BoxCollider2D>().enabled = shouldShow;
                }
            }
        }
        #region Spheremoving
        void Update()
        {
            // Keys 1–9 and 0 select spheres 0–9, and Q, W, E select 10–12. The else-if chain
            // handles at most one key per frame.
            if (transitionRunning == false)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(0));
                    else
                        StartCoroutine(SphereFade(0));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha2))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(1));
                    else
                        StartCoroutine(SphereFade(1));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha3))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(2));
                    else
                        StartCoroutine(SphereFade(2));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha4))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(3));
                    else
                        StartCoroutine(SphereFade(3));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha5))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(4));
                    else
                        StartCoroutine(SphereFade(4));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha6))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(5));
                    else
                        StartCoroutine(SphereFade(5));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha7))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(6));
                    else
                        StartCoroutine(SphereFade(6));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha8))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(7));
                    else
                        StartCoroutine(SphereFade(7));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha9))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(8));
                    else
                        StartCoroutine(SphereFade(8));
                }
                else if (Input.GetKeyDown(KeyCode.Alpha0))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(9));
                    else
                        StartCoroutine(SphereFade(9));
                }
                else if (Input.GetKeyDown(KeyCode.Q))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(10));
                    else
                        StartCoroutine(SphereFade(10));
                }
                else if (Input.GetKeyDown(KeyCode.W))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(11));
                    else
                        StartCoroutine(SphereFade(11));
                }
                else if (Input.GetKeyDown(KeyCode.E))
                {
                    if (doAnimation)
                        StartCoroutine(SphereMoving(12));
                    else
                        StartCoroutine(SphereFade(12));
                }
            }
        }

        /// <summary>
        /// The curves are evaluated on elapsed time from 0 until time reaches at least 1, so they
        /// should span 0 to 1.
        /// </summary>
        IEnumerator SphereMoving(int target)
        {
            transitionRunning = true;

            var currRot = sphereHolder.rotation.eulerAngles.y;
            var time = 0f;
            var mainCam = Camera.main;
            // Same share-of-circle angle as in Start.
            var targetRot = target / (float)sphereHolder.childCount * 2 * Mathf.PI * Mathf.Rad2Deg;
            do
            {
                time += Time.smoothDeltaTime;
                sphereHolder.position = Vector3.forward * transitionMovement.Evaluate(time);
                // LerpAngle takes the shorter way round, so going from 350 to 10 degrees passes
                // through 0.
                var lerpRot = Mathf.LerpAngle(currRot, targetRot, transitionRotation.Evaluate(time));
                sphereHolder.rotation = Quaternion.AngleAxis(lerpRot, Vector3.up);
                mainCam.fieldOfView = transitionFoV.Evaluate(time);
                yield return null;
            } while (time < 1);
            transitionRunning = false;
        }

        /// <summary>
        /// Crossfade for fade mode. Choosing the sphere already shown returns at once, without
        /// marking a transition.
        /// </summary>
        IEnumerator SphereFade(int target)
        {
            if (target == currentIndex)
                yield break;

            transitionRunning = true;
            var time = 0f;

            // The current sphere's pin colliders are turned off first, so its pins cannot be
            // clicked while fading out.
            var colliders = sphereHolder.GetChild(currentIndex).GetComponentsInChildren<BoxCollider2D>();
            foreach(var coll in colliders)
            coll.enabled = false;

            var current = sphereHolder.GetChild(currentIndex).GetComponentInChildren<Renderer>();
            var currSprites = sphereHolder.GetChild(currentIndex).GetComponentsInChildren<SpriteRenderer>();
            var tarRend = sphereHolder.GetChild(target).GetComponentInChildren<Renderer>();
            var tarSprites = sphereHolder.GetChild(target).GetComponentsInChildren<SpriteRenderer>();

            do
            {
                time += Time.smoothDeltaTime;
                // The transitionRotation curve supplies the alpha. With a linear 0-to-1 curve at
                // time 0.25, the target gets 0.25 and the current sphere 0.75.
                var alphaVal = transitionRotation.Evaluate(time);
                tarRend.material.color = new Color(1, 1, 1, alphaVal);
                foreach (var rend in tarSprites)
                {
                    rend.color = new Color(1, 1, 1, alphaVal);
                }
                alphaVal = transitionRotation.Evaluate(1 - time);
                current.material.color = new Color(1, 1, 1, transitionRotation.Evaluate(1 - time));
                foreach (var rend in currSprites)
                {
                    rend.color = new Color(1, 1, 1, alphaVal);
                }
                yield return null;
            } while (time < 1);
            transitionRunning = false;

            // Once the fade ends, the target's pins become clickable and the target becomes the
            // current sphere.
            colliders = sphereHolder.GetChild(target).GetComponentsInChildren<BoxCollider2D>();
            foreach (var coll in colliders)
                coll.enabled = true;
            currentIndex = target;
        }

        #endregion

        #region PoolManagement
        /// <summary>
        /// Fills the pool with initialPool idle pins under inActiveHolder.
        /// </summary>
        void SetUpPoll()
        {
            for (int i = 0; i < initialPool; i++)
            {
                AddToPool();
            }
        }

        void AddToPool()
        {
            var pinObj = Instantiate(pinPrefab, inActiveHolder);
            pinObj.GetComponent<PinHandler>().SetDebug(doFileDebug);
            pinPool.Add(pinObj);
            availPins.Enqueue(pinObj);
        }

        /// <summary>
        /// Never runs dry: when no pin is idle, one new pin is created first.
        /// </summary>
        public GameObject GrabFromPool()
        {
            if (availPins.Count < 1)
                AddToPool();
            return availPins.Dequeue();
        }

        /// <summary>
        /// Objects that the pool did not create are ignored.
        /// </summary>
        public void PutBackInPool(GameObject reject)
        {
            if (pinPool.Contains(reject))
            {
                reject.transform.SetParent(inActiveHolder);
                activePins.Remove(reject);
                availPins.Enqueue(reject);
            }
        }

        /// <summary>
        /// Finds an active pin by its name, which is the location uuid; a pin with that name must
        /// be active.
        /// </summary>
        public T GetFromPool<T>(string uuid)
        {
            var pinObj = activePins.Find(x => x.name == uuid);
            return pinObj.GetComponent<T>();

        }
        #endregion

    }

}
