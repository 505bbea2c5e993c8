/*
 * Keeps an on-screen list of Bluetooth beacons, keyed by lowercased beacon id, in step with three
 * sources: objects from a loaded file, edits coming back from the editor, and live range scans.
 * Each key maps to a HolderHolder that bundles the instantiated row, whether the beacon is
 * configured, its descriptor and the row's "$"-named labels. Scan callbacks refresh mybeacons,
 * drop beacons unseen for ten seconds and then redraw distances. Clicking a row calls
 * ConfigureThis, which broadcasts startEditing with the stored values, and the editor's
 * finishedEditing broadcast returns through FinishedEditing to update the same entry.
 */
namespace Overly.Configuration
{
    using System;
    using EventHandler = Overly.EventHandler;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    
    public class BeaconList : MonoBehaviour
    {
        [SerializeField] private GameObject prefab = null;
        [SerializeField] private Transform parent = null;
        [SerializeField] private Button bluetooth;

        /// <summary>
        /// Latest snapshot of every beacon reported by scans; an entry is overwritten in place when
        /// Contains reports an equal beacon, otherwise appended.
        /// </summary>
        private List<Beacon> mybeacons = new List<Beacon>();
        /// <summary>
        /// Rows by lowercased id; every lookup lowercases first, so ids that differ only in case
        /// share one row.
        /// </summary>
        private Dictionary<string, HolderHolder> objects = new Dictionary<string, HolderHolder>();
        private bool isScanning = false;
        private BluetoothState.BluetoothStateChanged onBluetoothState;
        
        // Start is called before the first frame update
        private void Start()
        {
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.loadedFile, LoadedFile);
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.finishedEditing, FinishedEditing);

            Screen.orientation = ScreenOrientation.LandscapeLeft;
            // The button is interactable only while the state is POWERED_OFF; UNSUPPORTED logs an
            // error and leaves the button as it was.
            BluetoothState.BluetoothStateChangedEvent += onBluetoothState = (BluetoothLowEnergyState state) =>
            {
                if (state == BluetoothLowEnergyState.UNSUPPORTED)
                {
                    Debug.LogError("BLE unsupported");
                    return;
                }

                if (state == BluetoothLowEnergyState.POWERED_OFF)
                    bluetooth.interactable = true;
                else
                    bluetooth.interactable = false;
            };

            BluetoothState.Init();
        }

        private void OnDestroy()
        {
            BluetoothState.BluetoothStateChangedEvent -= onBluetoothState;
        }
        
        /// <summary>
        /// The argument indices follow the order in which Configurator.SaveEdit fills its list: id,
        /// URL, interaction string, texture name, rotation, range text, blip position.
        /// </summary>
        private void FinishedEditing(eventArgExtend e)
        {
            var arr = e.args;
            string uuid = (string) arr[0];
            string url = (string) arr[1];
            string type = (string) arr[2];
            string texName = (string) arr[3];
            Quaternion rotation = (Quaternion) arr[4];
            // Index 5 is the range field's text from SaveEdit and is passed on as a string.
            string range = (string) arr[5];
            Vector3 blipPosition = (Vector3) arr[6];
            
            // An edit for an id with no row yet creates one directly as configured; an existing
            // row is promoted to configured.
            if (!objects.ContainsKey(uuid.ToLower()))
                CreateListElem(uuid.ToLower(), HolderHolder.holderState.configured);
            else objects[uuid.ToLower()].state = HolderHolder.holderState.configured;

            objects[uuid.ToLower()].desc = new ObjectDescriptor(
                uuid.ToLower(),
                rotation,
                type,
                texName,
                url,
                range,
                blipPosition);

            var texts = objects[uuid.ToLower()].texts;
            texts["$UUID"].text = uuid.ToLower();
            // The distance shows "Not in range" until the next scan update overwrites it for a
            // beacon that is still reported.
            texts["$DIST"].text = "Not in range";
            texts["$URL"].text = url;
            texts["$CONT"].text = type;
            texts["$IMG"].text = texName;
            // Concatenating with an empty string uses Quaternion.ToString for the label.
            texts["$ROT"].text = rotation + string.Empty;
        }
        
        /// <summary>
        /// Event called when receiving event to update local info based on loaded file
        /// </summary>
        /// <param name="e">Event arguments</param>
        private void LoadedFile(eventArgExtend e)
        {
            var loader = Singleton<LocationLoader>.instance;
            // Every loaded object replaces any descriptor already held for that key, and the row
            // is marked configured. Keys are used exactly as the loader returns them, while the
            // UUID label is lowercased.
            foreach (var kvp in loader.GetObjects())
            {
                if (!objects.ContainsKey(kvp.Key))
                    CreateListElem(kvp.Key, HolderHolder.holderState.configured);
                else objects[kvp.Key].state = HolderHolder.holderState.configured;

                var val = kvp.Value;
                objects[kvp.Key].desc = val;
                var texts = objects[kvp.Key].texts;
                texts["$UUID"].text = val.uuid.ToLower();
                texts["$DIST"].text = "Not in range";
                texts["$URL"].text = val.attachedURL;
                texts["$CONT"].text = val.contentType;
                texts["$IMG"].text = val.pictureName;
                texts["$ROT"].text = val.lookRotation + string.Empty;
            }
        }

        /// <summary>
        /// Configurates an object, whether it has been configured before or not
        /// </summary>
        /// <param name="uuid">The uuid of the beacon</param>
        public void ConfigureThis(string uuid)
        {
            // Layout read by index in Configurator.StartEditing: [false, id] for an unconfigured
            // beacon, or [true, id, pictureName, attachedURL, contentType, lookRotation,
            // detectionRange, blipPosition].
            List<object> result = new List<object>();
            // The id must already have a row, or the indexer throws; rows call this method with
            // their own key.
            if (objects[uuid.ToLower()].state == HolderHolder.holderState.notConfigured)
            {
                result.Add(false);
                result.Add(uuid.ToLower());
            } else
            {
                result.Add(true);
                var desc = objects[uuid.ToLower()].desc;
                result.Add(uuid.ToLower());
                result.Add(desc.pictureName);
                result.Add(desc.attachedURL);
                result.Add(desc.contentType);
                result.Add(desc.lookRotation);
                // StartEditing casts this element to float.
                result.Add(desc.detectionRange);
                result.Add(desc.blipPosition);
            }

            eventArgExtend e = new eventArgExtend();
            e.args = result;
            EventHandler.Broadcast(eventChannels.configChannel, configChannelEvents.startEditing, e);
        }
        
        /// <summary>
        /// Starts the beacon scan
        /// </summary>
        public void StartBeacon()
        {
            // Scans a single region, "lv", built from a default Beacon.
            iBeaconReceiver.regions = new iBeaconRegion[]
            {
                new iBeaconRegion("lv", new Beacon()),
            };
                
            // The handler is added again on every call.
            iBeaconReceiver.BeaconRangeChangedEvent += OnBeaconRangeChanged;
            iBeaconReceiver.Scan();
        }

        
        private void OnBeaconRangeChanged(Beacon[] beacons)
        {
            foreach (var beacon in beacons)
            {
                if (mybeacons.Contains(beacon))
                    mybeacons[mybeacons.IndexOf(beacon)] = beacon;
                else
                    mybeacons.Add(beacon);
            }
            
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = mybeacons.Count - 1; i >= 0; i--)
            {
                // try to remove beacons older than 10 seconds
                if (mybeacons[i].lastSeen.AddSeconds(10) < DateTime.Now)
                {
                    // Only Eddystone UID beacons get rows, keyed by their instance id, so only
                    // those rows need to be touched here.
                    if (mybeacons[i].type == BeaconType.EddystoneUID)
                    {
                        if (objects.ContainsKey(mybeacons[i].instance.ToLower()) &&
                            objects[mybeacons[i].instance.ToLower()].state == HolderHolder.holderState.notConfigured)
                        {
                            // An unconfigured row exists only because the beacon was seen, so it
                            // is destroyed once the beacon is gone. A configured row stays and
                            // only its distance label changes.
                            Destroy(objects[mybeacons[i].instance.ToLower()].obj);
                            objects.Remove(mybeacons[i].instance.ToLower());
                        }
                        else if (objects.ContainsKey(mybeacons[i].instance.ToLower()) &&
                                 objects[mybeacons[i].instance.ToLower()].state ==
                                 HolderHolder.holderState.configured)
                        {
                            objects[mybeacons[i].instance.ToLower()].texts["$DIST"].text = "Not In Range";
                        }
                    }
                    // Stale beacons of every type leave mybeacons, whether or not they had a row.
                    mybeacons.RemoveAt(i);
                }
            }
            
            UpdateBeaconList();
        }
        
        /// <summary>
        /// Adds the known beacons to the list und updates their distance in the labels
        /// </summary>
        private void UpdateBeaconList()
        {
            List<GameObject> bsp = new List<GameObject>();
            foreach (var beacon in mybeacons)
            {
                // Beacons of other types stay in mybeacons but never get a row.
                if (beacon.type != BeaconType.EddystoneUID) continue;
                
                if (!objects.ContainsKey(beacon.instance.ToLower()))
                    CreateListElem(beacon.instance.ToLower(), HolderHolder.holderState.notConfigured);
                
                // Looking up the key right after the creation step always succeeds.
                bsp.Add(objects[beacon.instance.ToLower()].obj);

                // Names the row after its distance, e.g. an accuracy of 1.5 gives "1.50m".
                objects[beacon.instance.ToLower()].obj.name = $"{beacon.accuracy:0.00}m";
                var texts = objects[beacon.instance.ToLower()].texts;
                texts["$UUID"].text = beacon.instance.ToLower();
                // A beacon counts as in range only if it has a descriptor and its detectionRange
                // is strictly greater than the measured accuracy. With a range of 3 and an
                // accuracy of 1.5, the label becomes "<color=green>1.50m</color>". An unconfigured
                // beacon is always white.
                var inRange = (objects[beacon.instance.ToLower()].desc != null && objects[beacon.instance.ToLower()].desc.detectionRange > beacon.accuracy);
                texts["$DIST"].text = string.Format("<color={0}>{1:0.00}m</color>", inRange ? "green" : "white", beacon.accuracy);
            }
        }
        
        /// <summary>
        /// Creates an entry for the beacon list
        /// </summary>
        /// <param name="uuid">the beacon's uuid</param>
        private void CreateListElem(string uuid, HolderHolder.holderState state)
        {
            // The prefab is a button whose first child holds the labels; passing false keeps its
            // local layout under parent.
            GameObject child = Instantiate(prefab, parent, false);
            // The lambda captures this row's id, so each button opens its own beacon.
            child.GetComponent<Button>().onClick.AddListener(() => ConfigureThis(uuid.ToLower()));
            HolderHolder hh = new HolderHolder();
            hh.obj = child;
            hh.state = state;
            // Only direct children of the first child are indexed. The other methods expect labels
            // named $UUID, $DIST, $URL, $CONT, $IMG and $ROT and throw if one is missing. Two
            // children with the same name make Add throw.
            foreach (Transform chtrans in child.transform.GetChild(0))
            {
                if (chtrans.name.StartsWith("$"))
                {
                    hh.texts.Add(chtrans.name, chtrans.GetComponent<Text>());
                }
            }
            
            // Dictionary.Add throws on a duplicate key, so every caller checks ContainsKey before
            // creating a row.
            objects.Add(uuid.ToLower(), hh);
        }
    }

    /// <summary>
    /// Per-beacon record stored in BeaconList.objects; desc stays null until a file load or an edit
    /// sets it.
    /// </summary>
    class HolderHolder
    {
        public GameObject obj;         //The actual game object
        public holderState state;      //the state of the holder
        public ObjectDescriptor desc;  //All the info
        public Dictionary<string, Text> texts = new Dictionary<string, Text>(); //Array of texts to update

        public enum holderState
        {
            notConfigured, //Means that the object has been detected but not configured yet
            configured     //the object is configured
        }
    }
}
