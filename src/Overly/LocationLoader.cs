/*
 * Loads location descriptors from a JSON array into a dictionary keyed by lowercase uuid, then
 * broadcasts the configured event. Edits that arrive as config events replace or add entries, and
 * the whole dictionary is written back as JSON. The path read by LoadFile is also the default
 * target for SaveDataToJSON.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using UnityEngine.Networking;
using System.IO;

namespace Overly
{
    public class LocationLoader : Singleton<LocationLoader>
    {
        /// <summary>
        /// Source path; the $STREAMING or $PERSISTENT placeholder is replaced with the Unity data
        /// folder.
        /// </summary>
        [SerializeField] private string path;
        [SerializeField] private EventPicker eventer;
        /// <summary>
        /// Scheme put in front of the path when it is loaded.
        /// </summary>
        [SerializeField] private extensions extension;
        [SerializeField] private bool LoadAtStartUp;

        /// <summary>
        /// Resolved path from the last LoadFile. SaveDataToJSON writes here when it is called
        /// without a path, so LoadFile must have run first.
        /// </summary>
        private string realPath;

        /// <summary>
        /// Keys are always lowercase uuids, so lookups must use lowercase as well.
        /// </summary>
        private Dictionary<string, ObjectDescriptor> objects = new Dictionary<string, ObjectDescriptor>();

        enum extensions
        {
            http,
            https,
            file
        }



        private void Start()
        {
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.finishedEditing, FinishedEdit);
            if (LoadAtStartUp)
            {
                StartCoroutine(LoadFile());
            }
        }

        public void LoadFomFile()
        {
            StartCoroutine(LoadFile());
        }

        private IEnumerator LoadFile()
        {
            realPath = path;
            // Only the first matching placeholder is replaced, so "$STREAMING/loc.json" becomes
            // Application.streamingAssetsPath + "/loc.json".
            if (path.Contains("$"))
            {
                if (path.Contains("$STREAMING"))
                {
                    realPath = path.Replace("$STREAMING", Application.streamingAssetsPath);
                }
                else if (path.Contains("$PERSISTENT"))
                {
                    realPath = path.Replace("$PERSISTENT", Application.persistentDataPath);
                }
            }

            WWW loadData = new WWW(extension.ToString() + "://" + realPath);
            yield return loadData;

            if (!string.IsNullOrEmpty(loadData.error))
            {
                Debug.LogError(loadData.error);
                yield break;
            }
            string data = loadData.text;
            JSONNode node = JSON.Parse(data);

            int i = 0;
            // Walks the top-level array by index until node[i] compares equal to null, which is
            // past the last element.
            while (node[i] != null)
            {
                // Duplicate uuids, compared in lowercase, keep the first entry and are warned
                // about and skipped.
                if (objects.ContainsKey(node[i]["uuid"].Value.ToLower()))
                {
                    Debug.LogWarning("Object with uuid <color=yellow>" + node[i]["uuid"] + "</color> already exists in dictionary");
                    i++;
                    continue;
                }
                else
                {
#pragma warning disable RECS0026 // Possible unassigned object created by 'new'
                    objects.Add(node[i]["uuid"].Value.ToLower(), new ObjectDescriptor(node[i]));
#pragma warning restore RECS0026 // Possible unassigned object created by 'new'
                }
                i++;
            }

            Debug.Log("Objects in Json: " + objects.Count);
            eventArgExtend eventArgs = new eventArgExtend();
            // Broadcasts with empty arguments on the channel and event chosen in eventer once the
            // dictionary is filled.
            EventHandler.Broadcast(eventer.channel, eventer.Selected, eventArgs);
        }

        /// <summary>
        /// Expects args in this order: uuid, URL, content type, picture name, Quaternion, range
        /// string, Vector3. Every edit rewrites the whole file.
        /// </summary>
        private void FinishedEdit(eventArgExtend e)
        {
            List<object> args = e.args;

            string uuid = (string)args[0];
            string pictureName = (string)args[3];
            string URL = (string)args[1];
            string cType = (string)args[2];
            Quaternion qua = (Quaternion)args[4];
            string range = (string)args[5];
            Vector3 blip = (Vector3)args[6];

            ObjectDescriptor node = new ObjectDescriptor(uuid.ToLower(), qua, cType, pictureName, URL, range, blip);
            AddOrUpdateObject(node);
            SaveDataToJSON();
        }

        public Dictionary<string, ObjectDescriptor> GetObjects()
        {
            return objects;
        }

        public ObjectDescriptor GetObject(string uuid)
        {
            // Throws KeyNotFoundException if the uuid is absent; the key must be lowercase.
            return objects[uuid];
        }

        public void AddOrUpdateObject(ObjectDescriptor node)
        {
            if (objects.ContainsKey(node.uuid))
            {
                objects[node.uuid] = node;
            }
            else
            {
                objects.Add(node.uuid, node);
            }
        }

        public void SaveDataToJSON(string path = "")
        {
            // SimpleJSON creates arr[i] and its nested objects when they are first assigned.
            // Entries follow the dictionary's enumeration order.
            JSONArray arr = new JSONArray();
            int i = 0;
            foreach (KeyValuePair<string, ObjectDescriptor> r in objects)
            {
                ObjectDescriptor node = r.Value;
                Debug.Log("Writing " + r.Key);

                arr[i]["uuid"] = node.uuid;

                arr[i]["quaternion"]["x"].AsFloat = node.lookRotation.x;
                arr[i]["quaternion"]["y"].AsFloat = node.lookRotation.y;
                arr[i]["quaternion"]["z"].AsFloat = node.lookRotation.z;
                arr[i]["quaternion"]["w"].AsFloat = node.lookRotation.w;

                arr[i]["contentType"] = node.contentType;
                arr[i]["pictureName"] = node.pictureName;
                arr[i]["attachedURL"] = node.attachedURL;

                // Written under "range", the key the JSON constructor reads back.
                arr[i]["range"].AsFloat = node.detectionRange;

                arr[i]["blipPosition"]["x"].AsFloat = node.blipPosition.x;
                arr[i]["blipPosition"]["y"].AsFloat = node.blipPosition.y;
                arr[i]["blipPosition"]["z"].AsFloat = node.blipPosition.z;

                i++;
            }

            if (string.IsNullOrEmpty(path))
            {
                File.WriteAllText(realPath, arr.ToString("\t"));
            }
            else
            {
                File.WriteAllText(path, arr.ToString("\t"));
            }
        }

    } 

    /// <summary>
    /// One located object: its uuid, look rotation, content details and blip position, with a
    /// detection range rounded to a whole number.
    /// </summary>
    public class ObjectDescriptor
    {
        public string uuid { get; private set; }
        public Quaternion lookRotation { get; private set; }
        public string contentType { get; private set; }
        public string pictureName { get; private set; }
        public string attachedURL { get; private set; }
        public Vector3 blipPosition { get; private set; }
        public float detectionRange { get; private set; }

        public ObjectDescriptor(JSONNode node)
        {
            uuid = node["uuid"].Value.ToLower();
            lookRotation = new Quaternion(node["quaternion"]["x"].AsFloat,
                                          node["quaternion"]["y"].AsFloat,
                                          node["quaternion"]["z"].AsFloat,
                                          node["quaternion"]["w"].AsFloat);

            contentType = node["contentType"].Value;
            pictureName = node["pictureName"].Value;
            attachedURL = node["attachedURL"].Value;

            // Parses the range, formats it with no decimals and parses it again, so "12.6" becomes
            // 13.
            detectionRange = float.Parse(float.Parse(node["range"].Value).ToString("F0"));

            blipPosition = new Vector3(node["blipPosition"]["x"].AsFloat,
                                       node["blipPosition"]["y"].AsFloat,
                                       node["blipPosition"]["z"].AsFloat);
        }

        public ObjectDescriptor(string uuid, Quaternion lookRotation, string contentType, string pictureName,
                                string attachedURL, string range, Vector3 blipPos)
        {
            this.uuid = uuid;
            this.lookRotation = lookRotation;
            this.contentType = contentType;
            this.pictureName = pictureName;
            this.attachedURL = attachedURL;
            this.blipPosition = blipPos;

            // Rounds in the same way as the JSON constructor; range must be a parseable number
            // string.
            detectionRange = float.Parse(float.Parse(range).ToString("F0"));
        }
    }
}
