// The host's part: builds the app's objects in code, as the engine's scenes would, and runs them.
// Default: the visitor app against a small content set served on 127.0.0.1. "config": the beacon
// configuration tool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Overly;
using Overly.Configuration;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// A fresh folder for each run under the system temp path. The GUID in "N" form is 32 hex
    /// digits without hyphens, so runs do not share the folder. Main deletes it, with everything
    /// under it, when the scenario ends.
    /// </summary>
    private static readonly string folder = Path.Combine(Path.GetTempPath(), "overly-example-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every object that Make creates without a parent. They stay inactive until a scenario has
    /// wired its whole scene, and then they are all switched on at once.
    /// </summary>
    private static readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>
    /// The first argument picks the scenario: exactly "config" runs the configuration tool, and
    /// anything else, including no argument, runs the visitor app. The scenario gets the original
    /// console writer, so only the lines it writes itself reach the console.
    /// </summary>
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(Path.Combine(folder, "served"));
        // Both engine folders lie inside the temporary folder, so the recursive delete at the end
        // removes them as well.
        EngineHost.SetPaths(Path.Combine(folder, "persistent"), Path.Combine(folder, "streaming"));
        Directory.CreateDirectory(Application.persistentDataPath);
        var logStart = Console.Out;
        // Anything written to Console while the scenario runs is discarded.
        Console.SetOut(TextWriter.Null);
        try
        {
            if (args.Length > 0 && args[0] == "config")
                ConfigurationTool(logStart);
            else
                VisitorApp(logStart);
        }
        finally
        {
            // The writer is restored even when a scenario throws, and the folder is deleted
            // whatever the outcome.
            Console.SetOut(logStart);
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Serves two locations and their content from a local server and wires the visitor scene. It
    /// then drives the scene step by step: language and name, pin placement, a beacon sighting, the
    /// downloads, and opening a pin's content. Each step writes result lines to output.
    /// </summary>
    private static void VisitorApp(TextWriter output)
    {
        var served = Path.Combine(folder, "served");
        // The server is disposed when the method returns, so it stays up through every wait below.
        using var server = new ContentServer(served);
        string url = server.BaseUrl;
        // A JSON array of two objects built by Location. Each object names a sphere picture and
        // the URL of its content JSON on the same server.
        File.WriteAllText(Path.Combine(served, "locations.json"),
            "[" + Location("0xA1", "yard", url + "a.json", "0110") + "," + Location("0xB2", "hall", url + "b.json", "0110") + "]");
        // Content a belongs to beacon 0xA1 and the yard picture, and content b to 0xB2 and the
        // hall picture. Each has titles in three languages.
        WriteContent(served, "a", url, "Turbine hall", "Turbīnu zāle", "Машинный зал");
        WriteContent(served, "b", url, "Control room", "Vadības telpa", "Пульт управления");

        var camera = Make("Main Camera", null, typeof(Camera));
        camera.tag = "MainCamera";
        var canvas = Make("Canvas", null, typeof(RectTransform));
        canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(1920, 1080);

        var loader = Make("Locations", null, typeof(LocationLoader)).GetComponent<LocationLoader>();
        Set(loader, "path", url.Substring("http://".Length) + "locations.json");
        Set(loader, "extension", "http");
        Set(loader, "LoadAtStartUp", true);
        // Since channel is configChannel, EventPicker.Selected yields configEvent, so the picker
        // names configChannel/loadedFile. mainEvent and beaconEvent keep their defaults and are
        // ignored.
        Set(loader, "eventer", new EventPicker { channel = eventChannels.configChannel, configEvent = configChannelEvents.loadedFile });
        Make("Packs", null, typeof(PackDownloader));
        var beacons = Make("Beacons", null, typeof(BeaconHandler)).GetComponent<BeaconHandler>();

        var spheres = Make("Spheres", null);
        // Hall is made first, so under Spheres child 0 is the hall holder and child 1 the yard
        // holder. Each holder has one sphere whose texture carries the picture name that the
        // locations use.
        foreach (var name in new[] { "hall", "yard" })
        {
            var panorama = Make(name + " sphere", Make(name, spheres.transform).transform, typeof(Renderer));
            panorama.GetComponent<Renderer>().material.mainTexture = new Texture2D(4096, 2048) { name = name };
        }
        var sphereHandler = Make("Sphere handler", null, typeof(SphereHandler)).GetComponent<SphereHandler>();
        Set(sphereHandler, "pinPrefab", PinPrefab());
        Set(sphereHandler, "initialPool", 2);
        Set(sphereHandler, "sphereHolder", spheres.transform);
        // Made with new GameObject rather than Make, so it is not in roots and stays inactive for
        // the whole run. Anything placed under it is inactive too.
        var unused = new GameObject("Unused pins");
        unused.SetActive(false);
        Set(sphereHandler, "inActiveHolder", unused.transform);
        Set(sphereHandler, "transitionRotation", Linear());
        // handicappedImage is a public field and is set directly. The fields set through Set are
        // addressed by name.
        sphereHandler.handicappedImage = Make("Accessibility", canvas.transform, typeof(Image)).GetComponent<Image>();

        var rotation = Make("Rotation", null, typeof(RotationHandler), typeof(Animator)).GetComponent<RotationHandler>();
        Set(rotation, "rotating", spheres.transform);
        Set(rotation, "looker", Make("Compass", canvas.transform).transform);
        Set(rotation, "rotationClamp", Linear());
        Set(rotation, "anim", rotation.GetComponent<Animator>());
        Set(rotation, "sphereHandler", sphereHandler);

        var language = Make("Language", null, typeof(LanguageSelector), typeof(Animator)).GetComponent<LanguageSelector>();
        Set(language, "languageAnim", language.GetComponent<Animator>());
        // languageAnim and pictureAnim share one Animator, and toUseAnim and erorrAnim of
        // NameHolder below do the same.
        Set(language, "pictureAnim", language.GetComponent<Animator>());
        var names = Make("Name", null, typeof(NameHolder), typeof(Animator)).GetComponent<NameHolder>();
        Set(names, "toUseAnim", names.GetComponent<Animator>());
        Set(names, "erorrAnim", names.GetComponent<Animator>());
        Make("Legal", null, typeof(LegalHandler));
        Onboarding(canvas.transform);
        var content = ContentPanel(canvas.transform);

        // All roots are switched on together, and one frame runs before the scenario starts
        // calling into the components.
        roots.ForEach(go => go.SetActive(true));
        EngineHost.Frame();

        language.UpdateLocales("ENG");
        // Made after activation under the active canvas, so the field is not a root and is active
        // from the start.
        var input = Make("Name field", canvas.transform, typeof(InputField)).GetComponent<InputField>();
        input.text = "Anna";
        names.SetName(input);
        output.WriteLine("Language: " + language.currLocale + ", name: " + names.userName);

        var pins = spheres.GetComponentsInChildren<PinHandler>();
        // Waits until exactly two PinHandler components exist under Spheres. The lambda reassigns
        // pins on every check, so afterwards pins holds those two.
        EngineHost.RunUntil(() => (pins = spheres.GetComponentsInChildren<PinHandler>()).Length == 2);
        foreach (var pin in pins)
            output.WriteLine("Pin placed: " + pin.name + " on sphere " + pin.transform.parent.parent.name);

        beacons.ActivateScanning();
        // The pin for location 0xA1 is looked up by the lowercase name "0xa1", just as
        // BeaconHandler lowercases instance ids. First throws if no pin has that name.
        var first = pins.First(p => p.name == "0xa1");
        // An Eddystone-UID sighting at accuracy 1.2, below the "range" of 3 that Location writes
        // into each location. The stub receiver forwards it because ActivateScanning has just
        // called Scan.
        BeaconRadio.See(new Beacon { type = BeaconType.EddystoneUID, instance = "0xA1", accuracy = 1.2 });
        // Waits for three things at once: a RemoteData/0xb2 folder, exactly four files anywhere
        // under RemoteData, and no sphere transition running.
        EngineHost.RunUntil(() => Directory.Exists(Path.Combine(Application.persistentDataPath, "RemoteData", "0xb2")) &&
            Directory.GetFiles(Path.Combine(Application.persistentDataPath, "RemoteData"), "*", SearchOption.AllDirectories).Length == 4 &&
            !sphereHandler.transitionRunning);
        EngineHost.Frames(30);
        // Sorted so the listing has the same order whatever order the file system enumerates in.
        foreach (var file in Directory.GetFiles(Path.Combine(Application.persistentDataPath, "RemoteData"), "*", SearchOption.AllDirectories).OrderBy(f => f))
            output.WriteLine("Downloaded: " + Path.GetRelativePath(Application.persistentDataPath, file));
        // currentIndex is a child index under Spheres, so 0 prints hall and 1 prints yard.
        output.WriteLine("Beacon 0xA1 at 1.2 m chose sphere " + sphereHandler.currentIndex + " (" + spheres.transform.GetChild(sphereHandler.currentIndex).name + ")");

        // Clicks the 0xA1 pin and gives the content panel 45 frames before its private text fields
        // are read.
        EngineHost.Click(first.gameObject);
        EngineHost.Frames(45);
        output.WriteLine("Opened " + content.currentID + ": " + ((Text)EngineHost.GetField(content, "_title")).text);
        output.WriteLine("Text: " + ((Text)EngineHost.GetField(content, "_textContent")).text);
    }

    /// <summary>
    /// Builds one location object as JSON text, with a fixed rotation, range and blip position. The
    /// arguments are pasted in unescaped, so they must not contain quotes or backslashes. The
    /// quaternion (0, 0.7071, 0, 0.7071) is a 90 degree turn about the y axis, since 0.7071 is
    /// about sin 45 and cos 45 degrees.
    /// </summary>
    private static string Location(string uuid, string picture, string content, string contentType) =>
        "{\"uuid\":\"" + uuid + "\",\"quaternion\":{\"x\":0,\"y\":0.7071,\"z\":0,\"w\":0.7071},\"contentType\":\"" + contentType +
        "\",\"pictureName\":\"" + picture + "\",\"attachedURL\":\"" + content + "\",\"range\":3,\"blipPosition\":{\"x\":-1,\"y\":0.1,\"z\":0}}";

    /// <summary>
    /// Writes id.png and id.json. The JSON uses the png both as main image and as its one gallery
    /// item, and gives a "$title$" text in three languages and a "$text$" text with a ${Name}
    /// placeholder. interractType 0 is the first member of InterractiveVariants, none. For eng
    /// "Turbine hall" the English text is "Welcome to the turbine hall, ${Name}!".
    /// </summary>
    private static void WriteContent(string served, string id, string url, string eng, string lv, string rus)
    {
        // The smallest PNG that states its size: the signature and the IHDR header of a 4x3 image.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 4, 0, 0, 0, 3, 8, 2, 0, 0, 0 };
        File.WriteAllBytes(Path.Combine(served, id + ".png"), png);
        File.WriteAllText(Path.Combine(served, id + ".json"),
            "{\"mainImage\":\"" + url + id + ".png\",\"galleryList\":[{\"path\":\"" + url + id + ".png\",\"LV\":\"" + lv + "\",\"ENG\":\"" + eng + "\",\"RUS\":\"" + rus + "\"}]," +
            "\"attachedTexts\":[{\"tag\":\"$title$\",\"LV\":\"" + lv + "\",\"ENG\":\"" + eng + "\",\"RUS\":\"" + rus + "\"}," +
            "{\"tag\":\"$text$\",\"LV\":\"Sveiki, ${Name}!\",\"ENG\":\"Welcome to the " + eng.ToLower() + ", ${Name}!\",\"RUS\":\"Привет, ${Name}!\"}]," +
            "\"videoPaths\":[],\"arVideos\":[],\"interractType\":0}");
    }

    /// <summary>
    /// Builds the pin template and hands the handler three child objects and three loading sprites.
    /// The template is made with new GameObject and its children with a parent, so none of them
    /// joins roots.
    /// </summary>
    private static GameObject PinPrefab()
    {
        var pin = new GameObject("Pin");
        EngineHost.MarkPrefab(pin);
        var handler = pin.AddComponent<PinHandler>();
        pin.AddComponent<SpriteRenderer>();
        pin.AddComponent<BoxCollider2D>();
        Set(handler, "inactive", Make("Inactive", pin.transform, typeof(SpriteRenderer)));
        Set(handler, "debugCanvas", Make("Debug", pin.transform, typeof(Text)));
        Set(handler, "lightbulb", Make("Lightbulb", pin.transform).transform);
        Set(handler, "loadingSprites", new[] { new Sprite(), new Sprite(), new Sprite() });
        return pin;
    }

    /// <summary>
    /// Builds the onboarding background and the screen list. ScreenState is a non-public nested
    /// type of ScreenHandler, so each state is created by reflection and appended to the list held
    /// in its screenSates field, which must already exist. The two states chain Welcome to Map,
    /// with no screen before Welcome and none after Map.
    /// </summary>
    private static void Onboarding(Transform canvas)
    {
        var background = Make("Background", null, typeof(BackgroundPictureController), typeof(Image)).GetComponent<BackgroundPictureController>();
        Set(background, "background", background.GetComponent<Image>());
        Set(background, "pictures", new[] { new Sprite(), new Sprite() });
        var screens = Make("Screens", null, typeof(ScreenHandler)).GetComponent<ScreenHandler>();
        Set(screens, "motionCurve", Linear());
        var stateType = typeof(ScreenHandler).GetNestedType("ScreenState", System.Reflection.BindingFlags.NonPublic);
        var list = (System.Collections.IList)EngineHost.GetField(screens, "screenSates");
        RectTransform welcome = Make("Welcome", canvas, typeof(RectTransform)).GetComponent<RectTransform>(), map = Make("Map", canvas, typeof(RectTransform)).GetComponent<RectTransform>();
        foreach (var (previous, current, next) in new[] { (null, welcome, map), (welcome, map, (RectTransform)null) })
        {
            // The true argument allows a non-public constructor.
            var state = Activator.CreateInstance(stateType, true);
            EngineHost.SetField(state, "previousScreen", previous);
            EngineHost.SetField(state, "thisScreen", current);
            EngineHost.SetField(state, "nextScreen", next);
            list.Add(state);
        }
    }

    /// <summary>
    /// Builds the content panel on its own 1920 by 1080 root, not under the main canvas. It gets
    /// four buttons, three Text fields filled by name, a main image and a gallery, and the method
    /// returns its ContentController.
    /// </summary>
    private static ContentController ContentPanel(Transform canvas)
    {
        var holder = Make("Content canvas", null, typeof(RectTransform));
        holder.GetComponent<RectTransform>().sizeDelta = new Vector2(1920, 1080);
        var content = Make("Content", holder.transform, typeof(RectTransform), typeof(ContentController), typeof(Animator)).GetComponent<ContentController>();
        Set(content, "expandCurve", Linear());
        Set(content, "buttons", Enumerable.Range(0, 4).Select(i => Make("Button " + i, content.transform, typeof(Button)).GetComponent<Button>()).ToArray());
        foreach (var text in new[] { "_title", "_textTitle", "_textContent" })
            Set(content, text, Make(text, content.transform, typeof(Text)).GetComponent<Text>());
        Set(content, "_mainImage", Make("Main image", content.transform, typeof(Image), typeof(AspectRatioFitter)).GetComponent<Image>());

        // The gallery's picture sits under Center, while its caption, swipe and scroll parts are
        // children of the gallery itself.
        var gallery = Make("Gallery", content.transform, typeof(RectTransform), typeof(GalleryControll)).GetComponent<GalleryControll>();
        var center = Make("Center", gallery.transform, typeof(RectTransform));
        Make("Picture", center.transform, typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter), typeof(RawImagePositioner));
        Set(gallery, "centerTransform", center.GetComponent<RectTransform>());
        Set(gallery, "centerImage", Make("Background image", gallery.transform, typeof(Image), typeof(AspectRatioFitter)).GetComponent<Image>());
        Set(gallery, "caption", Make("Caption", gallery.transform, typeof(Text)).GetComponent<Text>());
        Set(gallery, "hiddenCaption", Make("Hidden caption", gallery.transform, typeof(Text)).GetComponent<Text>());
        Set(gallery, "catcher", Make("Swipe", gallery.transform, typeof(CatchSwipe)).GetComponent<CatchSwipe>());
        Set(gallery, "scrollRekt", Make("Scroll", gallery.transform, typeof(ScrollRect)).GetComponent<ScrollRect>());
        return content;
    }

    /// <summary>
    /// Writes a one-location file into the persistent folder, wires the beacon list and the
    /// configurator, and powers Bluetooth on. It then reports two beacons and prints the rows,
    /// edits 0xa1 through its row, and prints the rows and the saved file again.
    /// </summary>
    private static void ConfigurationTool(TextWriter output)
    {
        var file = Path.Combine(Application.persistentDataPath, "locations.json");
        File.WriteAllText(file, "[" + Location("0xA1", "hall", "http://content.example/a.json", "0110") + "]");
        var camera = Make("Main Camera", null, typeof(Camera));
        camera.tag = "MainCamera";
        var canvas = Make("Canvas", null, typeof(RectTransform));
        canvas.GetComponent<RectTransform>().sizeDelta = new Vector2(1920, 1080);

        var loader = Make("Locations", null, typeof(LocationLoader)).GetComponent<LocationLoader>();
        // Loads the file written above through the $PERSISTENT prefix and the "file" extension,
        // instead of the server URL the visitor app uses.
        Set(loader, "path", "$PERSISTENT/locations.json");
        Set(loader, "extension", "file");
        Set(loader, "LoadAtStartUp", true);
        Set(loader, "eventer", new EventPicker { channel = eventChannels.configChannel, configEvent = configChannelEvents.loadedFile });

        // The row template is a Button with a Labels child holding six Text objects named after
        // the placeholders. PrintRows prints each label's name with its text, and the edited row
        // is found by its first label, $UUID.
        var row = new GameObject("Row", typeof(Button));
        var labels = new GameObject("Labels");
        labels.transform.SetParent(row.transform);
        foreach (var label in new[] { "$UUID", "$DIST", "$URL", "$CONT", "$IMG", "$ROT" })
            new GameObject(label, typeof(Text)).transform.SetParent(labels.transform);
        EngineHost.MarkPrefab(row);
        var list = Make("Beacon list", canvas.transform, typeof(BeaconList)).GetComponent<BeaconList>();
        Set(list, "prefab", row);
        Set(list, "parent", list.transform);
        Set(list, "bluetooth", Make("Bluetooth", canvas.transform, typeof(Button)).GetComponent<Button>());

        var sphere = Make("Sphere", null, typeof(Renderer));
        var blip = Make("Blip", canvas.transform, typeof(RectTransform), typeof(BlipDragger));
        Set(blip.GetComponent<BlipDragger>(), "canvasRekt", canvas.GetComponent<RectTransform>());
        Set(blip.GetComponent<BlipDragger>(), "realBlip", Make("Real blip", sphere.transform).transform);
        var configurator = Make("Configurator", canvas.transform, typeof(Configurator)).GetComponent<Configurator>();
        Set(configurator, "textures", new[] { new Texture2D(4096, 2048) { name = "hall" }, new Texture2D(4096, 2048) { name = "yard" } }.ToList());
        Set(configurator, "sphereRend", sphere.GetComponent<Renderer>());
        Set(configurator, "sphereTrans", sphere.transform);
        Set(configurator, "url", Make("URL", canvas.transform, typeof(InputField)).GetComponent<InputField>());
        Set(configurator, "range", Make("Range", canvas.transform, typeof(InputField)).GetComponent<InputField>());
        Set(configurator, "uuidHolder", Make("Id", canvas.transform, typeof(InputField)).GetComponent<InputField>());
        Set(configurator, "interractTypes", Enumerable.Range(0, 4).Select(i => Make("Toggle " + i, canvas.transform, typeof(Toggle)).GetComponent<Toggle>()).ToArray());
        Set(configurator, "blip", blip.GetComponent<RectTransform>());

        // BluetoothState.Set stores the state and raises the change event only if Init has already
        // run. So a later Init reports POWERED_ON.
        BeaconRadio.SetState(BluetoothLowEnergyState.POWERED_ON);
        roots.ForEach(go => go.SetActive(true));
        EngineHost.Frames(2);

        // The stub receiver drops sightings until its Scan has been called, so the beacons are
        // reported only after StartBeacon. Of the two, only 0xA1 is in the locations file.
        list.StartBeacon();
        BeaconRadio.See(new Beacon { type = BeaconType.EddystoneUID, instance = "0xA1", accuracy = 1.5 },
                        new Beacon { type = BeaconType.EddystoneUID, instance = "0xC3", accuracy = 4.25 });
        EngineHost.Frame();
        PrintRows(output, list);

        // Goes from the row to its Labels child and then to the first label, $UUID. The row whose
        // id reads "0xa1" is the one edited.
        var rowToEdit = list.transform.Cast<Transform>().First(r => r.GetChild(0).GetChild(0).GetComponent<Text>().text == "0xa1");
        // Invoking onClick plays the part of a tap on the row.
        rowToEdit.GetComponent<Button>().onClick.Invoke();
        EngineHost.Frames(2);
        ((InputField)EngineHost.GetField(configurator, "url")).text = "http://content.example/a-new.json";
        ((InputField)EngineHost.GetField(configurator, "range")).text = "5";
        // The url and range fields were filled just before this, so the save takes those two
        // values.
        configurator.SaveEdit();
        EngineHost.Frame();
        output.WriteLine("After editing 0xa1:");
        PrintRows(output, list);
        output.WriteLine("Saved locations file:");
        output.WriteLine(File.ReadAllText(file));
    }

    /// <summary>
    /// Writes one line per row: each label's object name followed by its text, joined by " | ", as
    /// in "  $UUID 0xa1 | $DIST …".
    /// </summary>
    private static void PrintRows(TextWriter output, BeaconList list)
    {
        foreach (Transform row in list.transform)
            output.WriteLine("  " + string.Join(" | ", row.GetChild(0).Cast<Transform>().Select(t => t.name + " " + t.GetComponent<Text>().text)));
    }

    /// <summary>
    /// Children are attached with worldPositionStays false, so they keep their local position,
    /// rotation and scale. Components are added in the order given.
    /// </summary>
    private static GameObject Make(string name, Transform parent, params Type[] components)
    {
        // Roots start inactive and are activated together once the scene is built, as a loaded scene is.
        var go = new GameObject(name);
        if (parent != null)
            go.transform.SetParent(parent, false);
        else
        {
            go.SetActive(false);
            roots.Add(go);
        }
        foreach (var type in components)
            go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// Writes a field by name through EngineHost.SetField and returns the target so calls can be
    /// chained.
    /// </summary>
    private static T Set<T>(T target, string field, object value)
    {
        EngineHost.SetField(target, field, value);
        return target;
    }

    /// <summary>
    /// Two keys, (0,0) and (1,1), each with tangent 1, make the curve the straight line value =
    /// time on 0 to 1. For example, time 0.25 gives 0.25.
    /// </summary>
    private static AnimationCurve Linear() => new AnimationCurve(new Keyframe(0, 0, 1, 1), new Keyframe(1, 1, 1, 1));
}
