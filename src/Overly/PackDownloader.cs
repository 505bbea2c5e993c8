/*
 * Keeps a local copy of each object's remote content: a JSON record per object plus its image and
 * video files, all under RemoteData in the persistent data path. Once the config loaded-file event
 * supplies the object table, a background thread reads the saved records, queues media whose files
 * are absent, and sorts objects into those to fetch fresh (toGet) and those to recheck against the
 * server (checkUpdate). Coroutines then fetch records, drain the shared downloadFiles queue one
 * file at a time, diff local lists against remote ones, and mark each pin done once none of its
 * files remain queued. A priority request pauses that background queue while one object's missing
 * files are fetched directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

namespace Overly
{
    public class PackDownloader : Singleton<PackDownloader>
    {
        /// <summary>
        /// Captured in Start so the background reading thread can build paths without calling the
        /// Unity API.
        /// </summary>
        private string persistentDataPath;
        /// <summary>
        /// Maps each object uuid to its descriptor; stays null until LoadedFileEvent fills it.
        /// </summary>
        private Dictionary<string, ObjectDescriptor> dict;

        /// <summary>
        /// While true, the endless DownloadData loop stops dequeuing, so only PriorityDownload
        /// fetches files.
        /// </summary>
        private bool priorityMode;
        private bool isLoaded;

        /// <summary>
        /// Objects with no usable saved record; ReadFiles fills it, and DownloadData(use) puts an
        /// object back after a network error.
        /// </summary>
        private Queue<ObjectDescriptor> toGet = new Queue<ObjectDescriptor>();
        /// <summary>
        /// Objects whose saved record was read; CheckForUpdate compares each against the server
        /// once.
        /// </summary>
        private Queue<ObjectDescriptor> checkUpdate = new Queue<ObjectDescriptor>();
        /// <summary>
        /// Pending media files, written by ReadFiles on the background thread and by
        /// CheckForUpdate, drained by DownloadData, and replaced wholesale whenever entries are
        /// filtered out.
        /// </summary>
        private Queue<DownloadQueue> downloadFiles = new Queue<DownloadQueue>();

        /// <summary>
        /// One record per object; ReadFiles and GetDataByUUID lock it because the first runs off
        /// the main thread.
        /// </summary>
        private List<LocalData> localBeaconData = new List<LocalData>();

        /// <summary>
        /// Every object key ReadFiles handled; CheckForDone removes a key once no queued file
        /// belongs to it.
        /// </summary>
        private List<string> pinsToCheck = new List<string>();
        private List<string> pinsChecked = new List<string>();

        private Queue<string> priorityQueue = new Queue<string>();

        private static System.Random random = new System.Random();

        /// <summary>
        /// Milliseconds spent loading, reported under LoadingFinished by CheckForDone or under
        /// LoadingNotFinished on quit.
        /// </summary>
        private long timeOfUse;

        private void Start()
        {
            persistentDataPath = Application.persistentDataPath;

            EventHandler.AddListener
            (
                eventChannels.configChannel,
                configChannelEvents.loadedFile,
                LoadedFileEvent
            );

            StartCoroutine(ReadLocalFiles());
        }

        private void Update()
        {
            // Counts only after load and while pins remain, e.g. a smoothDeltaTime of 0.016 adds
            // 16 ms.
            if (isLoaded && pinsToCheck.Count > 0)
                timeOfUse += Mathf.RoundToInt(Time.smoothDeltaTime * 1000f);
        }

        /// <summary>
        /// Duplicates are checked only against uuids still waiting; one already dequeued and being
        /// served can be queued again.
        /// </summary>
        public void AddToPriorityQueue(string uuid)
        {
            if (priorityQueue.Contains(uuid))
            {
                Debug.LogWarning($"Beacon {uuid} is already in priority queue!");
                return;
            }

            priorityQueue.Enqueue(uuid);
        }

        /// <summary>
        /// Returns null for an unknown uuid. A trailing video entry with an empty url is removed
        /// from the shared record itself, one entry per call.
        /// </summary>
        public LocalData GetDataByUUID(string uuid)
        {
            LocalData data;
            lock (localBeaconData) data = localBeaconData.Find(x => x.instanceID == uuid);

            if (data != null && data.listOfVideoData.Count > 0 && String.IsNullOrEmpty(data.listOfVideoData[data.listOfVideoData.Count - 1].url))
            {
                data.listOfVideoData.Remove(data.listOfVideoData[data.listOfVideoData.Count - 1]);
            }

            return data;
        }
        
        /// <summary>
        /// Setting isLoaded releases ReadLocalFiles, which needs dict to be filled first.
        /// </summary>
        private void LoadedFileEvent(eventArgExtend e)
        {
            dict = LocationLoader.instance.GetObjects();
            isLoaded = true;
        }

        /// <summary>
        /// Runs the loading order: wait for the object table, read saved records on a thread, start
        /// the file, priority and update coroutines, then fetch each missing record in turn. Since
        /// a record that fails with a network error goes back into toGet, the loop keeps retrying
        /// until every fetch gets past the network stage; only then does CheckForDone start.
        /// </summary>
        IEnumerator ReadLocalFiles()
        {
            yield return new WaitUntil(() => isLoaded);
            Debug.Log("Starting Thread");

            Thread readingThread = new Thread(ReadFiles);

            readingThread.Start();

            // Polling IsAlive once per frame keeps the main thread running instead of blocking on
            // the thread.
            while (readingThread.IsAlive)
            {
                yield return null;
            }

            Debug.Log("Thread finished");

            StartCoroutine(DownloadData());
            StartCoroutine(PriorityQueue());

            StartCoroutine(CheckForUpdate());

            while (toGet.Count > 0)
            {
                ObjectDescriptor use = toGet.Dequeue();

                yield return StartCoroutine(DownloadData(use));
            }

            StartCoroutine(CheckForDone());
        }
        
        IEnumerator DownloadData(ObjectDescriptor use)
        {
            string uri = use.attachedURL;

            uri = (uri.StartsWith("https://") || uri.StartsWith("http://")) ? uri : "https://" + uri;

            Debug.Log(uri);

            using (UnityWebRequest req = UnityWebRequest.Get(uri))
            {
                yield return req.Send();

                // Only network errors put the object back; an HTTP error response falls through
                // and its body is parsed like data.
                if (req.isNetworkError)
                {
                    Debug.LogError(req.error);
                    toGet.Enqueue(use);
                    yield break;
                }
                
                string json = req.downloadHandler.text;

                SetDataHolder(use.uuid, json);
                LocalData data = ParseText(json, use.uuid);
                // Added before any file is queued so DownloadFile can find this record by uuid
                // when a file arrives.
                localBeaconData.Add(data);
                
                foreach (LocalData.ContentData image in data.listOfImageData)
                {
                    if (String.IsNullOrEmpty(image.url))
                    {
                        continue;
                    }

                    downloadFiles.Enqueue
                    (
                        MarkForDownload(image, data, ".jpg", data.listOfImageData)
                    );
                }

                foreach (LocalData.ContentData video in data.listOfVideoData)
                {
                    if (String.IsNullOrEmpty(video.url))
                    {
                        continue;
                    }

                    downloadFiles.Enqueue
                    (
                        MarkForDownload(video, data, ".mp4", data.listOfVideoData)
                    );
                }
                
                // Saved now with empty paths; DownloadFile saves again as each file lands.
                SerializeData(data, persistentDataPath + $"/RemoteData/{use.uuid}.json");
            }
        }

        /// <summary>
        /// Ensures the object's folder exists and picks a target name of ten random letters or
        /// digits plus the extension, e.g. RemoteData/&lt;id&gt;/aB3k9Zq0Lm.jpg, redrawing while a
        /// file by that name already exists. The list passed in is where DownloadFile later looks
        /// up the entry by url to record the path.
        /// </summary>
        private DownloadQueue MarkForDownload(LocalData.ContentData d, LocalData data, string extension, List<LocalData.ContentData> list)
        {
            if (!Directory.Exists(persistentDataPath + $"/RemoteData/{data.instanceID}"))
            {
                Directory.CreateDirectory(persistentDataPath + $"/RemoteData/{data.instanceID}");
            }

            DownloadQueue queue = new DownloadQueue();

            do
            {
                queue.pathToWrite = persistentDataPath + $"/RemoteData/{data.instanceID}/{RandomString(10)}{extension}";
            } while (File.Exists(queue.pathToWrite));

            queue.uuid = data.instanceID;
            queue.url = d.url;
            queue.listToLookup = list;

            return queue;
        }

        /// <summary>
        /// Endless loop serving one queued file at a time; it idles while the queue is empty or a
        /// priority download holds priorityMode.
        /// </summary>
        private IEnumerator DownloadData()
        {
            while (true)
            {
                while (downloadFiles.Count == 0 || priorityMode)
                    yield return null;

                DownloadQueue use = downloadFiles.Dequeue();

                yield return DownloadFile(use, use.listToLookup);
            }
        }

        /// <summary>
        /// Each frame takes a snapshot of the queue and treats a pin as done when no queued item
        /// carries its uuid. A file already dequeued and in flight no longer counts, so a pin can
        /// be marked while its last file is still downloading. Once every pin is cleared, the total
        /// loading time is logged.
        /// </summary>
        private IEnumerator CheckForDone()
        {
            while (pinsToCheck.Count > 0)
            {
                yield return null;

                List<DownloadQueue> dlList = downloadFiles.ToList();
                List<string> toRemove = new List<string>();

                for (int i = 0; i < pinsToCheck.Count; i++)
                {
                    int ind = dlList.FindIndex(x => x.uuid == pinsToCheck[i]);

                    if (ind < 0)
                    {
                        toRemove.Add(pinsToCheck[i]);
                    }
                }

                foreach (string s in toRemove)
                {
                    MarkAsDone(s);
                    pinsToCheck.Remove(s);
                }
            }
            
            Analytics.LogTiming("Loading", timeOfUse, "ObjectDataLoading", "LoadingFinished");
        }

        /// <summary>
        /// Logs the accumulated time under LoadingNotFinished whenever loading had started, whether
        /// or not CheckForDone already reported.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (isLoaded)
                Analytics.LogTiming("Loading", timeOfUse, "ObjectDataLoading", "LoadingNotFinished");
        }

        /// <summary>
        /// Serves requested uuids in order, waiting for each PriorityDownload to finish before
        /// taking the next.
        /// </summary>
        private IEnumerator PriorityQueue()
        {
            while (true)
            {
                while (priorityQueue.Count == 0)
                {
                    yield return null;
                }

                string s = priorityQueue.Dequeue();

                yield return StartCoroutine(PriorityDownload(s));
            }
        }

        /// <summary>
        /// On success writes the bytes to the target path, finds the entry in the list whose url
        /// matches, stores the path, resaves the owning record and broadcasts downloadedFile with
        /// the uuid. Failures are only logged and the file is not queued again.
        /// </summary>
        private IEnumerator DownloadFile(DownloadQueue toDownload, List<LocalData.ContentData> list)
        {
            Debug.Log(toDownload.url);

            using (UnityWebRequest req = UnityWebRequest.Get(toDownload.url))
            {
                // Lets the using block release the download handler together with the request.
                req.disposeDownloadHandlerOnDispose = true;

                yield return req.Send();

                while (!req.isDone)
                {
                    yield return null;
                }

                if (req.isNetworkError || req.isHttpError)
                {
                    Debug.LogError(req.error);
                }
                else
                {
                    File.WriteAllBytes(toDownload.pathToWrite, req.downloadHandler.data);

                    LocalData localData = localBeaconData.Find(x => x.instanceID == toDownload.uuid);
                    
                    // Matched by url, so with duplicate urls only the first entry receives the
                    // path.
                    int ind = list.FindIndex(x => x.url == toDownload.url);

                    // The file is already on disk here, but the record is neither updated nor
                    // saved.
                    if (ind < 0)
                    {
                        Debug.LogError($"Tried to find {toDownload.url} but it seems to be missing from {list}");
                        yield break;
                    }

                    list[ind].path = toDownload.pathToWrite;

                    SerializeData(localData, persistentDataPath + $"/RemoteData/{localData.instanceID}.json");

                    eventArgExtend e = new eventArgExtend();
                    e.args.Add(toDownload.uuid);

                    EventHandler.Broadcast(eventChannels.mainChannel, mainChannelEvents.downloadedFile, e);
                }
            }
        }

        /// <summary>
        /// Serves one object ahead of the background queue: holds priorityMode, makes sure its
        /// record exists (fetching it if needed), then downloads every file with a url but no
        /// existing local file directly. If the record still cannot be found, for example after a
        /// network error, it gives up and clears the flag.
        /// </summary>
        private IEnumerator PriorityDownload(string uuid)
        {
            priorityMode = true;

            yield return null;

            int index = localBeaconData.FindIndex(x => x.instanceID == uuid);

            if (index == -1)
            {
                yield return StartCoroutine(DownloadData(dict[uuid]));
                index = localBeaconData.FindIndex(x => x.instanceID == uuid);
            }

            if (index == -1)
            {
                priorityMode = false;
                yield break;
            }

            LocalData data = localBeaconData[index];

            foreach (LocalData.ContentData d in data.listOfImageData)
            {
                if (String.IsNullOrEmpty(d.url))
                {
                    continue;
                }

                if (String.IsNullOrEmpty(d.path) || !File.Exists(d.path))
                {
                    DownloadQueue toD = MarkForDownload(d, data, ".jpg", data.listOfImageData);

                    yield return StartCoroutine(DownloadFile(toD, data.listOfImageData));
                }
            }

            foreach (LocalData.ContentData d in data.listOfVideoData)
            {
                if (String.IsNullOrEmpty(d.url))
                {
                    continue;
                }

                if (String.IsNullOrEmpty(d.path) || !File.Exists(d.path))
                {
                    DownloadQueue toD = MarkForDownload(d, data, ".mp4", data.listOfVideoData);

                    yield return StartCoroutine(DownloadFile(toD, data.listOfVideoData));
                }
            }

            // Drops every queued item for this uuid, since its missing files were just fetched
            // here.
            downloadFiles = new Queue<DownloadQueue>(downloadFiles.Where(x => x.uuid != uuid));

            priorityMode = false;
        }

        /// <summary>
        /// For each saved record, fetches the remote JSON and diffs it by url alone
        /// (ContentComparer). Example: local images {a, b}, remote {b, c}: c is added and queued, a
        /// is removed and either dropped from the queue if never downloaded or its file deleted.
        /// The record is then saved. It runs through the queue once and ends.
        /// </summary>
        private IEnumerator CheckForUpdate()
        {
            while (checkUpdate.Count > 0)
            {
                ObjectDescriptor use = checkUpdate.Dequeue();

                using (UnityWebRequest req = UnityWebRequest.Get(use.attachedURL))
                {
                    req.disposeDownloadHandlerOnDispose = true;

                    yield return req.Send();

                    if (req.isNetworkError || req.isHttpError)
                    {
                        Debug.LogError(req.error);
                        // Leaving through continue still disposes the request; the object is not
                        // checked again.
                        continue;
                    }

                    string json = req.downloadHandler.text;

                    SetDataHolder(use.uuid, json);
                    LocalData remoteData = ParseText(json, use.uuid);
                    // Looked up by the uuid given to ParseText, so this is the same object as
                    // localBeaconData[ind].
                    LocalData localData = localBeaconData.Find(x => x.instanceID == remoteData.instanceID);
                    int ind = localBeaconData.FindIndex(x => x.instanceID == remoteData.instanceID);

                    List<LocalData.ContentData> notInLocalImg = remoteData.listOfImageData
                        .Except(localData.listOfImageData, new LocalData.ContentComparer()).ToList();

                    List<LocalData.ContentData> notInRemoteImg = localData.listOfImageData
                        .Except(remoteData.listOfImageData, new LocalData.ContentComparer()).ToList();

                    List<LocalData.ContentData> notInLocalVideo = remoteData.listOfVideoData
                        .Except(localData.listOfVideoData, new LocalData.ContentComparer()).ToList();

                    List<LocalData.ContentData> notInRemoteVideo = localData.listOfVideoData
                        .Except(remoteData.listOfVideoData, new LocalData.ContentComparer()).ToList();

                    Debug.Log($"Not in local count: {notInLocalImg.Count + notInLocalVideo.Count}");
                    foreach (LocalData.ContentData d in notInLocalImg)
                    {
                        Debug.Log(d.url);

                        localBeaconData[ind].listOfImageData.Add(d);

                        // The entry d comes from the remote list and is also added locally, so the
                        // path DownloadFile stores through the remote list shows up in the local
                        // record.
                        downloadFiles.Enqueue
                        (
                            MarkForDownload(d, localData, ".jpg", remoteData.listOfImageData)
                        );
                    }
                    
                    foreach (LocalData.ContentData d in notInLocalVideo)
                    {
                        if (String.IsNullOrEmpty(d.url))
                        {
                            continue;
                        }

                        Debug.Log(d.url);

                        localBeaconData[ind].listOfVideoData.Add(d);

                        downloadFiles.Enqueue
                        (
                            MarkForDownload(d, localData, ".mp4", remoteData.listOfVideoData)
                        );
                    }

                    Debug.Log($"Not in remote count: {notInRemoteImg.Count}");
                    foreach (LocalData.ContentData img in notInRemoteImg)
                    {
                        Debug.Log(img.url);

                        localBeaconData[ind].listOfImageData.Remove(img);

                        if (String.IsNullOrEmpty(img.path))
                        {
                            // Never downloaded, so only its pending queue item is removed.
                            downloadFiles = new Queue<DownloadQueue>(downloadFiles.Where(x => x.url != img.url));
                        }
                        else
                        {
                            File.Delete(img.path);
                        }
                    }

                    foreach (LocalData.ContentData mov in notInRemoteVideo)
                    {
                        Debug.Log(mov.url);

                        localBeaconData[ind].listOfVideoData.Remove(mov);

                        if (String.IsNullOrEmpty(mov.path))
                        {
                            downloadFiles = new Queue<DownloadQueue>(downloadFiles.Where(x => x.url != mov.url));
                        }
                        else
                        {
                            File.Delete(mov.path);
                        }
                    }

                    SerializeData(localData, persistentDataPath + $"/RemoteData/{localData.instanceID}.json");
                }
            }

            yield return null;
        }

        /// <summary>
        /// Runs on the background thread. For every object: a readable saved record is loaded, its
        /// media with a missing path or file is queued, and the object goes to checkUpdate; with no
        /// record it goes to toGet. Any exception, such as unreadable JSON, also sends it to toGet.
        /// Each key ends up in pinsToCheck.
        /// </summary>
        private void ReadFiles()
        {
            foreach (KeyValuePair<string, ObjectDescriptor> keyValuePair in dict)
            {
                try
                {
                    
                    if (File.Exists(persistentDataPath + $"/RemoteData/{keyValuePair.Key}.json"))
                    {
                        LocalData localData =
                            ReadFromFile(persistentDataPath + $"/RemoteData/{keyValuePair.Key}.json");

                        foreach (LocalData.ContentData image in localData.listOfImageData)
                        {
                            // Images are queued without the empty-url check that videos get below.
                            if (String.IsNullOrEmpty(image.path) || !File.Exists(image.path))
                            {
                                downloadFiles.Enqueue
                                (
                                    MarkForDownload(image, localData, ".jpg", localData.listOfImageData)
                                );
                            }
                        }

                        foreach (LocalData.ContentData video in localData.listOfVideoData)
                        {
                            if (String.IsNullOrEmpty(video.url))
                            {
                                continue;
                            }
                            
                            if (String.IsNullOrEmpty(video.path) || !File.Exists(video.path))
                            {
                                downloadFiles.Enqueue
                                (
                                    MarkForDownload(video, localData, ".mp4", localData.listOfVideoData)
                                );
                            }
                        }

                        lock (localBeaconData) localBeaconData.Add(localData);
                        checkUpdate.Enqueue(keyValuePair.Value);
                    }
                    else
                    {
                        if (!Directory.Exists(persistentDataPath + "/RemoteData"))
                        {
                            Directory.CreateDirectory(persistentDataPath + "/RemoteData");
                        }

                        Debug.Log(keyValuePair.Key);
                        toGet.Enqueue(keyValuePair.Value);
                    }
                }
                catch (Exception e)
                {
                    Debug.Log(e);
                    toGet.Enqueue(keyValuePair.Value);
                }

                pinsToCheck.Add(keyValuePair.Key);
            }
        }

        /// <summary>
        /// Finds the pin for this ID in the sphere pool and runs its transition.
        /// </summary>
        private void MarkAsDone(string ID)
        {
            PinHandler ph = SphereHandler.instance.GetFromPool<PinHandler>(ID);

            ph.Transition();
        }

        private void MarkAsUndone(string id)
        {
            PinHandler ph = SphereHandler.instance.GetFromPool<PinHandler>(id);

            ph.TransitionBack();
        }

        /// <summary>
        /// Passes the raw downloaded JSON to the object's pin.
        /// </summary>
        private void SetDataHolder(string id, string content)
        {
            PinHandler ph = SphereHandler.instance.GetFromPool<PinHandler>(id);

            ph.SetDownloadedHolder(content);
        }

        /// <summary>
        /// Reads a record in the format SerializeData writes; the id comes from the file's own
        /// instanceID.
        /// </summary>
        private LocalData ReadFromFile(string path)
        {
            string json = File.ReadAllText(path);

            return ParseText(json);
        }

        /// <summary>
        /// Parses the saved format: instanceID plus listOfImages and listOfVideos of url and path
        /// pairs. Each array is read index by index until the element compares equal to null, which
        /// ends the loop.
        /// </summary>
        private LocalData ParseText(string text)
        {
            JSONNode container = JSON.Parse(text);

            string id = container["instanceID"].Value;

            LocalData data = new LocalData(id);

            int index = 0;
            while (container["listOfImages"][index] != null)
            {
                JSONNode img = container["listOfImages"][index++];

                data.listOfImageData.Add(new LocalData.ContentData(img["url"].Value, img["path"].Value));
            }

            index = 0;
            while (container["listOfVideos"][index] != null)
            {
                JSONNode img = container["listOfVideos"][index++];

                data.listOfVideoData.Add(new LocalData.ContentData(img["url"].Value, img["path"].Value));
            }

            return data;
        }

        /// <summary>
        /// Parses the server format. Image urls come from path in each galleryList object; video
        /// urls come first from the plain strings in videoPaths, then from path in each arVideos
        /// object. E.g. one gallery item, one videoPaths string and one arVideos item give one
        /// image and two videos, all with empty local paths. Unparseable text yields an empty
        /// record for the uuid.
        /// </summary>
        private LocalData ParseText(string text, string uuid)
        {
            Debug.Log(text);
            JSONNode container = JSON.Parse(text);

            LocalData data = new LocalData(uuid);
            
            if (container == null)
            {
                return data;
            }

            int index = 0;
            while (container["galleryList"][index] != null)
            {
                JSONNode img = container["galleryList"][index++];

                data.listOfImageData.Add(new LocalData.ContentData(img["path"].Value, String.Empty));
            }

            index = 0;
            while (container["videoPaths"][index] != null)
            {
                data.listOfVideoData.Add(new LocalData.ContentData(container["videoPaths"][index++].Value, String.Empty));
            }

            index = 0;
            while (container["arVideos"][index] != null)
            {
                data.listOfVideoData.Add(new LocalData.ContentData(container["arVideos"][index++]["path"].Value, String.Empty));
            }

            return data;
        }
        
        /// <summary>
        /// Writes the record as one tab-indented JSON object of instanceID, listOfImages and
        /// listOfVideos; entries with an empty url are not written.
        /// </summary>
        private void SerializeData(LocalData data, string path)
        {
            JSONArray container = new JSONArray();

            container[0]["instanceID"] = data.instanceID;
            JSONArray imgContainer = new JSONArray();
            JSONArray vidContainer = new JSONArray();

            for (int i = 0; i < data.listOfImageData.Count; i++)
            {
                if (String.IsNullOrEmpty(data.listOfImageData[i].url))
                {
                    continue;
                }
                
                imgContainer[i]["url"] = data.listOfImageData[i].url;
                imgContainer[i]["path"] = data.listOfImageData[i].path;
            }

            container[0]["listOfImages"] = imgContainer;

            for (int i = 0; i < data.listOfVideoData.Count; i++)
            {
                if (String.IsNullOrEmpty(data.listOfVideoData[i].url))
                {
                    continue;
                }
                
                vidContainer[i]["url"] = data.listOfVideoData[i].url;
                vidContainer[i]["path"] = data.listOfVideoData[i].path;
            }

            container[0]["listOfVideos"] = vidContainer;

            Debug.Log(container[0].ToString("\t"));
            File.WriteAllText(path, container[0].ToString("\t"));
        }
        
        /// <summary>
        /// Each character is drawn from the 62 letters and digits with the shared Random, so ten
        /// characters allow 62^10 names.
        /// </summary>
        public static string RandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// One object's content: its id plus ordered image and video entries.
        /// </summary>
        [Serializable]
        public class LocalData
        {
            public string instanceID;
            public List<ContentData> listOfImageData;
            public List<ContentData> listOfVideoData;

            public LocalData(string id)
            {
                this.instanceID = id;
                listOfImageData = new List<ContentData>();
                listOfVideoData = new List<ContentData>();
            }

            /// <summary>
            /// One media item: url is its remote source, path its local file, empty until
            /// downloaded.
            /// </summary>
            [Serializable]
            public class ContentData
            {
                public string url;
                public string path;
                public string idString;
                public int idInt;

                public ContentData(string url, string path)
                {
                    this.url = url;
                    this.path = path;
                    idString = String.Empty;
                    idInt = 0;
                }
            }

            /// <summary>
            /// Treats entries as equal when their urls match, ignoring path, so Except finds items
            /// added or removed on the server. The hash is the url's, or 0 for a null url.
            /// </summary>
            public class ContentComparer : IEqualityComparer<ContentData>
            {
                public bool Equals(ContentData x, ContentData y)
                {
                    if (ReferenceEquals(x, y))
                        return true;
                    return x != null &&
                           y != null &&
                           x.url.Equals(y.url) &&
                           y.url.Equals(x.url);
                }

                public int GetHashCode(ContentData obj)
                {
                    int hashUrl = obj.url == null ? 0 : obj.url.GetHashCode();

                    return hashUrl;
                }
            }
        }

        /// <summary>
        /// One pending file: owning uuid, source url, target path and the list whose entry receives
        /// that path.
        /// </summary>
        [Serializable]
        class DownloadQueue
        {
            public string uuid;
            public string url;
            public string pathToWrite;
            public List<LocalData.ContentData> listToLookup;
        }
    }
}
