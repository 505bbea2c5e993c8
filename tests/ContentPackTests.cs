/*
 * Integration tests that assemble a scene of spheres, pins, a downloader and a content panel from
 * components whose private fields are set by reflection. Content packs are served over HTTP from a
 * per-test "site" folder. The tests check that location lists load, that pins are placed, and that
 * packs and their files are downloaded, cached, updated, deleted and opened. Loc, Locs and Pack
 * write the JSON and files, then Spheres and App build the scene on top of them. Restart rebuilds
 * the scene over the files left in dataPath, which mimics a later app start. Local, Done and Paths
 * read the downloader's private per-pack record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Overly.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Overly.Tests
{
    public class ContentPackTests : SceneTest, IDisposable
    {
        /// <summary>
        /// Absolute path of the folder the server serves. Tests write, delete or rewrite files here
        /// to change what the server offers between starts.
        /// </summary>
        readonly string site;
        readonly ContentServer server;
        /// <summary>
        /// Every pack, image and video URL is this prefix plus a file name, so download records can
        /// be compared against Url + name.
        /// </summary>
        string Url => server.BaseUrl;

        public ContentPackTests()
        {
            site = Directory.CreateDirectory(Path.Combine(dataPath, "site")).FullName;
            server = new ContentServer(site);
        }

        /// <summary>
        /// Declared with new because the base already has a Dispose. Since this class lists
        /// IDisposable itself, the interface maps to this method, and the server is released before
        /// the base teardown runs.
        /// </summary>
        public new void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Builds one location entry. The doubled braces are escapes in the interpolated verbatim
        /// string. The blipPosition (1,1,5) is what the pin's localPosition is later expected to
        /// equal. contentType defaults to "0101", and the tests expect "1101" to enable the pin's
        /// collider while "0101" leaves it off.
        /// </summary>
        static string Loc(string id, string pic, string url, string content = "0101") =>
            $@"{{""uuid"":""{id}"",""quaternion"":{{""y"":0.7071,""w"":0.7071}},""contentType"":""{content}"",""pictureName"":""{pic}"",""attachedURL"":""{url}"",""range"":3,""blipPosition"":{{""x"":1,""y"":1,""z"":5}}}}";

        /// <summary>
        /// With no arguments this yields "[]".
        /// </summary>
        static string Locs(params string[] locs) => $"[{string.Join(",", locs)}]";

        /// <summary>
        /// Writes a pack into the site folder: one file per image, a video whose content is the id
        /// text, and the pack JSON. The first image becomes mainImage, every image goes into
        /// galleryList with an English caption, and the texts are a $title$ in two languages plus a
        /// $text$ holding a ${Name} placeholder. Returns the pack's URL. At least one image is
        /// required because images[0] is read.
        /// </summary>
        string Pack(string id, params string[] images)
        {
            // The last byte is the name's second character, so "a1.png" and "a2.png" differ in
            // content and a path mixed up between them fails the byte comparisons.
            foreach (var i in images)
                File.WriteAllBytes(Path.Combine(site, i), new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 200, 0, 0, 0, 100, (byte)i[1] });
            File.WriteAllText(Path.Combine(site, id + ".mp4"), id);
            var gallery = string.Join(",", images.Select(i => $@"{{""path"":""{Url}{i}"",""ENG"":""{i} eng""}}"));
            File.WriteAllText(Path.Combine(site, id + ".json"), $@"{{""mainImage"":""{Url}{images[0]}"",""galleryList"":[{gallery}],""videoPaths"":[""{Url}{id}.mp4""],
                ""attachedTexts"":[{{""tag"":""$title$"",""LV"":""Virsraksts"",""ENG"":""Title""}},{{""tag"":""$text$"",""ENG"":""Hello ${{Name}}""}}]}}");
            return Url + id + ".json";
        }

        /// <summary>
        /// Objects from Make are otherwise activated explicitly after their fields are set. This
        /// helper activates at once, for objects that need no setup first.
        /// </summary>
        static GameObject Child(string name, Transform parent, params Type[] components)
        {
            var go = Make(name, parent, components);
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// T is prepended so it is the first component added, and it is the one returned.
        /// </summary>
        static T Add<T>(string name, Transform parent, params Type[] more) where T : Component =>
            Child(name, parent, more.Prepend(typeof(T)).ToArray()).GetComponent<T>();

        /// <summary>
        /// Takes alternating field-name and value pairs. An odd count throws on fields[i + 1].
        /// Returns the target so calls can be chained.
        /// </summary>
        static T With<T>(T target, params object[] fields)
        {
            for (int i = 0; i < fields.Length; i += 2)
                Set(target, (string)fields[i], fields[i + 1]);
            return target;
        }

        /// <summary>
        /// Returns the loader still inactive so callers can activate it when they choose. Extension
        /// "file" reads a path, and the tests pass "http" for the server.
        /// </summary>
        static LocationLoader Loader(string path, string extension = "file") => With(Make("Loader", null, typeof(LocationLoader)).GetComponent<LocationLoader>(), "path", path,
            "extension", extension, "LoadAtStartUp", true, "eventer", new EventPicker { channel = eventChannels.configChannel, configEvent = configChannelEvents.loadedFile });

        /// <summary>
        /// Writes the location list and creates two spheres, "hall" and "yard", each textured with
        /// a texture named after its picture and holding a "Pins" child. The test expects pins to
        /// be parented to that Pins child. The pin prefab and the SphereHandler are configured
        /// before anything is activated, and the loader is activated last, after the holder and
        /// handler.
        /// </summary>
        Transform Spheres(string locations)
        {
            File.WriteAllText(Path.Combine(dataPath, "locations.json"), locations);
            var holder = Make("Spheres").transform;
            foreach (var pic in new[] { "hall", "yard" })
            {
                var sphere = Add<Renderer>(pic, holder);
                sphere.material.mainTexture = new Texture2D(1, 1) { name = pic };
                Child("Pins", sphere.transform);
            }
            var pin = Make("Pin", null, typeof(PinHandler), typeof(SpriteRenderer), typeof(BoxCollider2D)).GetComponent<PinHandler>();
            With(pin, "inactive", Child("Off", pin.transform, typeof(SpriteRenderer)), "debugCanvas", Child("Debug", pin.transform),
                "lightbulb", Child("Bulb", pin.transform).transform, "loadingSprites", new[] { new Sprite(), new Sprite(), new Sprite() });
            EngineHost.MarkPrefab(pin.gameObject);
            pin.gameObject.SetActive(true);
            var handler = With(Make("SphereHandler", null, typeof(SphereHandler)).GetComponent<SphereHandler>(), "pinPrefab", pin.gameObject,
                "initialPool", 1, "sphereHolder", holder, "inActiveHolder", Make("Pool").transform);
            holder.gameObject.SetActive(true);
            handler.gameObject.SetActive(true);
            // The file written at the top of this method is placed in dataPath, and the loader is
            // pointed at it through the $PERSISTENT prefix.
            Loader("$PERSISTENT/locations.json").gameObject.SetActive(true);
            return holder;
        }

        /// <summary>
        /// Builds the full app scene: spheres and locations, downloader, main camera, legal
        /// handler, user name "Anna", language selector and a 1920x1080 canvas with the content
        /// panel, gallery and video player. The locale is set to ENG only after the canvas is
        /// active.
        /// </summary>
        void App(params string[] locations)
        {
            Spheres(Locs(locations));
            Child("Downloader", null, typeof(PackDownloader));
            Child("Camera", null, typeof(Camera)).tag = "MainCamera";
            Child("Legal", null, typeof(LegalHandler));
            Set(Add<NameHolder>("Name", null), "userName", "Anna");
            Set(Make("Lang", null, typeof(LanguageSelector)).GetComponent<LanguageSelector>(), "inactiveAtStart", new Transform[0]).gameObject.SetActive(true);
            var canvas = Make("Canvas", null, typeof(RectTransform)).transform;
            ((RectTransform)canvas).sizeDelta = new Vector2(1920, 1080);
            var panel = Add<ContentController>("Content", canvas, typeof(RectTransform), typeof(Animator));
            foreach (var f in new[] { "_title", "_textTitle", "_textContent" })
                Set(panel, f, Add<Text>(f, panel.transform));
            var gallery = Add<GalleryControll>("Gallery", panel.transform);
            gallery.enabled = false;
            // HereImage is a non-public nested type, so an empty array of it has to be created
            // through reflection.
            Set(gallery, "contentSprites", Array.CreateInstance(typeof(GalleryControll).GetNestedType("HereImage", BindingFlags.NonPublic), 0));
            With(panel, "expandCurve", Linear(0.5f), "buttons", Enumerable.Range(0, 4).Select(i => Add<Button>("B" + i, panel.transform)).ToArray(),
                "_mainImage", Add<Image>("Main", panel.transform, typeof(AspectRatioFitter)), "galleryController", gallery);

            var player = Add<GalleryMediaPlayerController>("Player", panel.transform, typeof(MediaPlayerCtrl),
                typeof(RawImage), typeof(AspectRatioFitter), typeof(Animator), typeof(Slider), typeof(EventSystem), typeof(Image), typeof(Text));
            player.GetComponent<MediaPlayerCtrl>().m_TargetMaterial = new[] { player.gameObject };
            // Each private field is filled with the component of that field's declared type on the
            // player object. The type must be among the components added above, or GetComponent
            // returns null.
            foreach (var f in new[] { "leftAnim", "rightAnim", "timeSlider", "system", "battan", "debugText" })
                Set(player, f, player.gameObject.GetComponent(typeof(GalleryMediaPlayerController).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).FieldType));
            canvas.gameObject.SetActive(true);
            LanguageSelector.instance.UpdateLocales("ENG");
        }

        /// <summary>
        /// Resets the host and clears EventHandler's static listener dictionary, so listeners from
        /// the previous scene get no broadcasts. It then rebuilds the app with pack 0xa rewritten
        /// to hold only the given images. Cached and downloaded files in dataPath are kept.
        /// </summary>
        void Restart(params string[] images)
        {
            EngineHost.Reset();
            ((System.Collections.IDictionary)typeof(EventHandler).GetField("listeners", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            App(Loc("0xa", "hall", Pack("0xa", images)));
        }

        /// <summary>
        /// Folder holding pack 0xa's downloaded files. Remote + ".json" is the saved record that
        /// lists their paths.
        /// </summary>
        string Remote => Path.Combine(dataPath, "RemoteData", "0xa");

        static PinHandler Pin(string id) => SphereHandler.instance.GetFromPool<PinHandler>(id);

        /// <summary>
        /// Returns null until the downloader has created a record for the id.
        /// </summary>
        static PackDownloader.LocalData Local(string id) =>
            ((List<PackDownloader.LocalData>)Get(PackDownloader.instance, "localBeaconData")).Find(d => d.instanceID == id);

        /// <summary>
        /// A file counts as fetched once its path is non-empty, since a missing file keeps path "".
        /// A record with no files at all counts as done.
        /// </summary>
        static bool Done(string id) => Local(id) is { } d && d.listOfImageData.Concat(d.listOfVideoData).All(c => c.path != "");

        /// <summary>
        /// Maps each file URL to its local path. Images come before videos, and ToDictionary throws
        /// if a URL appears twice.
        /// </summary>
        static Dictionary<string, string> Paths(string id) => Local(id).listOfImageData.Concat(Local(id).listOfVideoData).ToDictionary(c => c.url, c => c.path);

        [Fact]
        public void LocationsLoadOverFileAndHttpSkipDuplicatesAndSaveBack()
        {
            // "0xAAA" and "0xaaa" are expected to collide as one key, "0xaaa". The later entry is
            // skipped with a warning and "hall" is kept. With two loaders that gives two warnings.
            var locations = Locs(Loc("0xAAA", "hall", "http://x/a.json", "1101"), Loc("0xbbb", "yard", "http://x/b.json"), Loc("0xaaa", "attic", "http://x/c.json"));
            File.WriteAllText(Path.Combine(dataPath, "streaming", "locations.json"), locations);
            File.WriteAllText(Path.Combine(site, "locations.json"), locations);
            var loaders = new[] { Loader("$STREAMING/locations.json"), Loader(Url.Substring(7) + "locations.json", "http") };
            foreach (var loader in loaders)
                loader.gameObject.SetActive(true);
            EngineHost.Frames(3);

            Assert.Equal(2, EngineHost.Logs.Count(l => l.StartsWith("[Warning] Object with uuid")));
            foreach (var loader in loaders)
            {
                Assert.Equal(new[] { "0xaaa", "0xbbb" }, loader.GetObjects().Keys);
                Assert.Equal("hall", loader.GetObject("0xaaa").pictureName);
            }

            // Round trip: the saved file is reloaded from the same path, and every descriptor
            // field must match.
            loaders[0].SaveDataToJSON();
            var again = Loader("$STREAMING/locations.json");
            again.gameObject.SetActive(true);
            EngineHost.Frames(3);
            Func<ObjectDescriptor, object> fields = d => (d.uuid, d.lookRotation, d.contentType, d.pictureName, d.attachedURL, d.detectionRange, d.blipPosition);
            Assert.Equal(loaders[0].GetObjects().Values.Select(fields), again.GetObjects().Values.Select(fields));
        }

        [Fact]
        public void PinsGoOnTheSphereOfTheirPictureOrNowhere()
        {
            // 0xc names "attic", which has no sphere, so it should log an error and get no active
            // pin.
            var spheres = Spheres(Locs(Loc("0xa", "hall", "u", "1101"), Loc("0xb", "yard", "u"), Loc("0xc", "attic", "u")));
            EngineHost.Frames(3);

            PinHandler a = Pin("0xa"), b = Pin("0xb");
            // GetChild(0).GetChild(0) is the "Pins" child of the hall sphere.
            Assert.Same(spheres.GetChild(0).GetChild(0), a.transform.parent);
            Assert.Same(spheres.GetChild(1).GetChild(0), b.transform.parent);
            Assert.Equal(new Vector3(1, 1, 5), a.transform.localPosition);
            Assert.Equal("1101", Get(a, "contentString"));
            Assert.True(a.GetComponent<BoxCollider2D>().enabled);
            Assert.False(b.GetComponent<BoxCollider2D>().enabled);
            Assert.Contains(Errors, l => l.Contains("Texture sphere not found for 0xc"));
            Assert.Equal(new[] { "0xa", "0xb" }, ((List<GameObject>)Get(SphereHandler.instance, "activePins")).Select(p => p.name));

            // After the pin goes back to the pool, a new loadedFile broadcast must place 0xa on
            // the same sphere again.
            SphereHandler.instance.PutBackInPool(a.gameObject);
            EventHandler.Broadcast(eventChannels.configChannel, configChannelEvents.loadedFile, new eventArgExtend());
            Assert.Same(spheres.GetChild(0).GetChild(0), Pin("0xa").transform.parent);
        }

        [Fact]
        public void FirstStartDownloadsContentAndFiles()
        {
            App(Loc("0xa", "hall", Pack("0xa", "a1.png", "a2.png")));
            Assert.True(EngineHost.RunUntil(() => Local("0xa") != null));
            var pin = Pin("0xa");
            var sprites = new List<Sprite>();
            // Listens only after the record exists. Each downloadedFile event records the pin's
            // current sprite, and the three files are expected to step through the three loading
            // sprites in order.
            EventHandler.AddListener(eventChannels.mainChannel, mainChannelEvents.downloadedFile, e => sprites.Add(Pin((string)e.args[0]).GetComponent<SpriteRenderer>().sprite));
            Assert.True(EngineHost.RunUntil(() => Done("0xa") && !((GameObject)Get(pin, "inactive")).activeSelf));

            Assert.Equal(File.ReadAllText(Path.Combine(site, "0xa.json")), File.ReadAllText(Path.Combine(dataPath, "Cached", "0xa.json")));
            var saved = File.ReadAllText(Remote + ".json");
            Assert.Equal(new[] { "a1.png", "a2.png", "0xa.mp4" }.Select(f => Url + f), Paths("0xa").Keys);
            foreach (var (url, path) in Paths("0xa"))
            {
                Assert.Equal(Remote, Path.GetDirectoryName(path));
                Assert.Equal(File.ReadAllBytes(Path.Combine(site, Path.GetFileName(url))), File.ReadAllBytes(path));
                Assert.Contains(path, saved);
            }
            Assert.Equal((Sprite[])Get(pin, "loadingSprites"), sprites);
            Assert.Empty(Errors);
        }

        [Fact]
        public void PackWhoseServerRefusesAtFirstIsRecordedWithItsFilesOnceItAnswers()
        {
            // Binding port 0 gets a free port, which is then released, so the pack URL points at a
            // port where nothing listens and connections are refused. A server is later opened on
            // that same port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Pack("0xa", "a1.png");
            App(Loc("0xa", "hall", $"http://127.0.0.1:{port}/0xa.json"));
            Assert.True(EngineHost.RunUntil(() => Errors.Any(l => l.Contains("refused"))));
            // A status check while the server still refuses must not succeed: the refusal error is
            // still present ten frames later.
            Pin("0xa").CheckStatus();
            EngineHost.Frames(10);
            Assert.Contains(Errors, l => l.Contains("refused"));

            using (new ContentServer(site, port))
                Assert.True(EngineHost.RunUntil(() => EngineHost.Logs.Contains("0xa is 100% done")));
            Assert.Equal(2, Paths("0xa").Count);
            foreach (var path in Paths("0xa").Values)
                Assert.Contains(path, File.ReadAllText(Remote + ".json"));
        }

        [Fact]
        public void MissingFileAndEmptyPackAreNotTakenAsDoneAndAnOfflineCheckKeepsTheFiles()
        {
            // With a1.png deleted, one of 0xa's two files is missing, giving "50% done". 0xe's
            // pack is an empty object with no files.
            Pack("0xa", "a1.png");
            File.Delete(Path.Combine(site, "a1.png"));
            File.WriteAllText(Path.Combine(site, "0xe.json"), "{}");
            App(Loc("0xa", "hall", Url + "0xa.json"), Loc("0xe", "hall", Url + "0xe.json"));
            Assert.True(EngineHost.RunUntil(() => EngineHost.Logs.Contains("0xe is 100% done") && EngineHost.Logs.Contains("0xa is 50% done")));
            var video = Paths("0xa")[Url + "0xa.mp4"];
            Assert.Equal("", Paths("0xa")[Url + "a1.png"]);

            // The server is stopped, so the restart runs offline. Restart rewrites 0xa.json with
            // identical content, so the cached copy must still equal it, and the already
            // downloaded video must keep its path and file.
            server.Dispose();
            Restart("a1.png");
            Assert.True(EngineHost.RunUntil(() => EngineHost.Logs.Contains("Thread finished")));
            EngineHost.Frames(5);
            Assert.Equal(video, Paths("0xa")[Url + "0xa.mp4"]);
            Assert.True(File.Exists(video));
            Assert.Equal(File.ReadAllText(Path.Combine(site, "0xa.json")), File.ReadAllText(Path.Combine(dataPath, "Cached", "0xa.json")));
        }

        [Fact]
        public void LaterStartsFetchWhatTheServerAddedAndDeleteWhatItRemoved()
        {
            App(Loc("0xa", "hall", Pack("0xa", "a1.png", "a2.png")));
            Assert.True(EngineHost.RunUntil(() => Done("0xa")));
            var before = Paths("0xa");
            string a1 = Url + "a1.png", a2 = Url + "a2.png", a3 = Url + "a3.png", video = Url + "0xa.mp4";

            // The pack now lists only a1.png, so a2's file must be deleted and dropped from the
            // saved record.
            Restart("a1.png");
            Assert.True(EngineHost.RunUntil(() => !File.Exists(before[a2])));
            Assert.DoesNotContain(a2, File.ReadAllText(Remote + ".json"));

            Restart("a1.png", "a3.png");
            Assert.True(EngineHost.RunUntil(() => Done("0xa") && Paths("0xa").ContainsKey(a3)));
            var after = Paths("0xa");
            // Order sorts the URLs, and Url + "0xa.mp4" comes before a1 and a3 because '0' sorts
            // before 'a'.
            Assert.Equal(new[] { video, a1, a3 }, after.Keys.Order());
            // Files that stay in the pack must keep their first paths rather than being downloaded
            // again.
            Assert.Equal(new[] { before[a1], before[video] }, new[] { after[a1], after[video] });
            // The folder must hold exactly the recorded files, with nothing left over from a2.
            Assert.Equal(after.Values.Order(), Directory.GetFiles(Remote).Order());
            Assert.Equal("a3.png eng", Pin("0xa").holder.galleryList[1].caption[1].heldText);
            Assert.Empty(Errors);
        }

        [Fact]
        public void TapOnUnfinishedPinDownloadsItBeforeTheQueue()
        {
            // 0xa has four images and is listed first. Tapping 0xc must finish it while 0xb is
            // still unfinished, and the tap must not open the panel.
            App(Loc("0xa", "hall", Pack("0xa", "a1.png", "a2.png", "a3.png", "a4.png")), Loc("0xb", "hall", Pack("0xb", "b1.png")), Loc("0xc", "hall", Pack("0xc", "c1.png")));
            Assert.True(EngineHost.RunUntil(() => Local("0xc") != null));

            EngineHost.Click(Pin("0xc").gameObject);
            Assert.True(EngineHost.RunUntil(() => Done("0xc")));

            Assert.False(ContentController.instance.IsOpen());
            Assert.False(Done("0xb"));
            Assert.True(EngineHost.RunUntil(() => Done("0xa") && Done("0xb")));
        }

        [Fact]
        public void TapOnLoadedPinOpensContentAndRetapRefreshesTexts()
        {
            App(Loc("0xa", "hall", Pack("0xa", "a1.png", "a2.png")));
            Assert.True(EngineHost.RunUntil(() => Done("0xa")));
            var paths = Paths("0xa").Values;
            var panel = ContentController.instance;

            EngineHost.Click(Pin("0xa").gameObject);
            EngineHost.Frames(20);

            var rekt = (RectTransform)panel.transform;
            Assert.True((rekt.pivot - new Vector2(0.5974f, 0.6732f)).magnitude < 1e-3f);
            Assert.Equal(new Vector2(1920, 1080), rekt.sizeDelta);
            // The default contentType "0101" maps character by character to the four buttons,
            // giving false, true, false, true.
            Assert.Equal(new[] { false, true, false, true }, ((Button[])Get(panel, "buttons")).Select(b => b.interactable));
            Assert.Equal("Title", ((Text)Get(panel, "_title")).text);
            Assert.Equal("Hello <b><size=18>Anna</size></b>", ((Text)Get(panel, "_textContent")).text);
            var main = (Image)Get(panel, "_mainImage");
            // The main image file was written by Pack, and the test expects its aspect ratio to be
            // 2.
            Assert.Equal(2f, main.GetComponent<AspectRatioFitter>().aspectRatio);
            // Paths lists images before the video, so the first two values are the gallery images
            // and the last is the video.
            Assert.Equal(paths.Take(2), ((ImageHolder[])Get(Get(panel, "galleryController"), "contentSprites")).Select(i => i.toUseImage));
            Assert.Equal(new[] { paths.Last() }, Get(panel.GetComponentInChildren<GalleryMediaPlayerController>(), "videoURLs"));

            // After closing and switching to LV, a second tap must show the Latvian title while
            // keeping the same main sprite object. Only one Open event is expected in the log
            // across both taps.
            EngineHost.Press(KeyCode.Escape);
            EngineHost.Frame();
            LanguageSelector.instance.UpdateLocales("LV");
            var sprite = main.sprite;
            EngineHost.Click(Pin("0xa").gameObject);
            EngineHost.Frame();
            Assert.Equal("Virsraksts", ((Text)Get(panel, "_title")).text);
            Assert.Same(sprite, main.sprite);
            Assert.Single(EngineHost.Logs, l => l.Contains("LogEvent(Objects, Open, 0xa"));
            Assert.Empty(Errors);
        }
    }
}
