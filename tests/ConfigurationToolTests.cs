/*
 * Tests the beacon configuration tool and some panorama UI widgets. Tool builds the camera,
 * sphere, blip, beacon list and editing panel over a locations.json written from Saved, then runs
 * Loader to read that file. Beacons reported through BeaconRadio.See become list rows. Open clicks
 * a row into the Configurator, and SaveEdit writes the edits back to the row and to the file,
 * which a fresh Loader reads again. The last tests build RotationButton, SphereDrag, SpritedList,
 * ContentDropdownHandler and MenuSlider on their own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Overly.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Overly.Tests;

public class ConfigurationToolTests : SceneTest
{
    /// <summary>
    /// One configured beacon whose rotation is 90° about y (0.7071068 is sin 45°) and whose range
    /// is 3 m. Its contentType digits "1101" appear as the four toggles on, on, off, on. The
    /// uppercase id 0xAAA is listed as 0xaaa.
    /// </summary>
    const string Saved = @"[{""uuid"":""0xAAA"",""quaternion"":{""x"":0,""y"":0.7071068,""z"":0,""w"":0.7071068},""contentType"":""1101"",
        ""pictureName"":""yard"",""attachedURL"":""http://x/a.json"",""range"":3,""blipPosition"":{""x"":-1,""y"":0.2,""z"":0.3}}]";

    BeaconList list;
    Configurator conf;
    Renderer rend;
    Button bt;
    InputField url, range, typed;
    Toggle[] toggles;
    RectTransform blip;

    /// <summary>
    /// Creates the object and its component but does not activate it; Add also activates it.
    /// </summary>
    static T Of<T>(string name, Transform parent = null) where T : Component => Make(name, parent, typeof(T)).GetComponent<T>();

    static T Add<T>(string name, Transform parent = null) where T : Component
    {
        var c = Of<T>(name, parent);
        On(c);
        return c;
    }

    static void On(params Component[] all) => all.ToList().ForEach(c => c.gameObject.SetActive(true));

    /// <summary>
    /// Passes when the x, y and z differences add up to less than 0.001, which absorbs float error
    /// from rotations and projections.
    /// </summary>
    static void Near(Vector3 a, Vector3 b) => Assert.True(Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y) + Mathf.Abs(a.z - b.z) < 1e-3f);

    /// <summary>
    /// The path goes through the $PERSISTENT form, and the event channel is configChannel. Three
    /// frames run before the loader is returned, so that its load at startup has finished when
    /// GetObject is called.
    /// </summary>
    LocationLoader Loader()
    {
        var loader = Of<LocationLoader>("Loader");
        Set(Set(loader, "path", "$PERSISTENT/locations.json"), "extension", "file");
        Set(Set(loader, "eventer", new EventPicker { channel = eventChannels.configChannel }), "LoadAtStartUp", true);
        On(loader);
        EngineHost.Frames(3);
        return loader;
    }

    // The tool: beacon list, editing panel, sphere, blip, camera.
    void Tool()
    {
        // The file has to exist before Loader runs at the end of Tool, since the configured row
        // and the colour of its distance label come from it.
        File.WriteAllText(Path.Combine(dataPath, "locations.json"), Saved);
        Add<Camera>("Camera").tag = "MainCamera";
        rend = Add<Renderer>("Sphere");
        var realBlip = Make("RealBlip", rend.transform).transform;
        var canvas = Of<RectTransform>("Canvas");
        canvas.sizeDelta = new Vector2(960, 540);
        blip = Make("Blip", canvas, typeof(RectTransform), typeof(BlipDragger)).GetComponent<RectTransform>();
        Set(Set(blip.GetComponent<BlipDragger>(), "canvasRekt", canvas), "realBlip", realBlip);

        // Row prefab: a Button with a Labels child holding six Texts named after placeholders;
        // Labels later finds these by name in each row.
        var row = Make("Row", null, typeof(Button));
        EngineHost.MarkPrefab(row);
        var labels = Make("Labels", row.transform);
        foreach (var n in "$UUID $DIST $URL $CONT $IMG $ROT".Split())
            Add<Text>(n, labels.transform);
        list = Of<BeaconList>("List", canvas);
        Set(Set(Set(list, "prefab", row), "parent", list.transform), "bluetooth", bt = Add<Button>("Bluetooth"));

        conf = Of<Configurator>("Panel", canvas);
        // The texture names decide what a row shows: pictureName "yard" selects the second
        // texture, and a new beacon shows the first one, "hall".
        Set(conf, "textures", new List<Texture2D> { new Texture2D(4, 4) { name = "hall" }, new Texture2D(4, 4) { name = "yard" } });
        Set(Set(Set(conf, "sphereRend", rend), "sphereTrans", rend.transform), "blip", blip);
        Set(Set(Set(conf, "url", url = Add<InputField>("Url")), "range", range = Add<InputField>("Range")), "uuidHolder", typed = Add<InputField>("Id"));
        // Four toggles, one for each digit of contentType.
        Set(conf, "interractTypes", toggles = Enumerable.Range(0, 4).Select(i => Add<Toggle>("T" + i)).ToArray());
        // Everything is activated only after its fields are set, and the loader comes last so the
        // list and panel are live when it loads.
        On(labels.transform, row.transform, realBlip, canvas, blip, list, conf);
        Loader();
    }

    /// <summary>
    /// Returns one entry per list row: the text of the label with that placeholder name.
    /// </summary>
    string[] Labels(string name) => list.transform.Cast<Transform>().Select(r => r.GetComponentsInChildren<Text>().Single(t => t.name == name).text).ToArray();

    void Open(int row)
    {
        list.transform.GetChild(row).GetComponent<Button>().onClick.Invoke();
        EngineHost.Frames(3);
    }

    /// <summary>
    /// An Eddystone UID beacon at the given distance, last seen age seconds ago.
    /// </summary>
    static Beacon Eddy(string id, double metres, int age = 0) =>
        new Beacon { type = BeaconType.EddystoneUID, instance = id, accuracy = metres, lastSeen = System.DateTime.Now.AddSeconds(-age) };

    [Fact]
    public void BeaconListRowsScannedBeaconsAndFollowsBluetooth()
    {
        Tool();
        Assert.False(bt.interactable);
        BeaconRadio.SetState(BluetoothLowEnergyState.POWERED_OFF);
        // The Bluetooth button is enabled only while the radio is powered off, as a way to turn it
        // back on.
        Assert.True(bt.interactable);
        BeaconRadio.SetState(BluetoothLowEnergyState.POWERED_ON);
        Assert.False(bt.interactable);

        list.StartBeacon();
        Assert.Equal("lv", iBeaconReceiver.regions.Single().regionName);
        BeaconRadio.See(Eddy("0xAAA", 1.5), Eddy("0xCCC", 1.5), new Beacon { type = BeaconType.iBeacon, instance = "ib" });
        // The iBeacon is left out and ids are lowercased. 0xaaa is configured with a 3 m range, so
        // at 1.5 m it is green; 0xccc is not configured and shows white.
        Assert.Equal(new[] { "0xaaa", "0xccc" }, Labels("$UUID"));
        Assert.Equal(new[] { "<color=green>1.50m</color>", "<color=white>1.50m</color>" }, Labels("$DIST"));
    }

    [Fact]
    public void OutOfRangeIsWhiteAndStaleBeaconsLeave()
    {
        Tool();
        list.StartBeacon();
        BeaconRadio.See(Eddy("0xaaa", 4), Eddy("0xccc", 1));
        // At 4 m the configured 0xaaa is beyond its 3 m range, so it is white too.
        Assert.Equal(new[] { "<color=white>4.00m</color>", "<color=white>1.00m</color>" }, Labels("$DIST"));

        BeaconRadio.See(Eddy("0xaaa", 4, 11), Eddy("0xccc", 1, 11));
        EngineHost.Frame();
        // After 11 s unseen, the unconfigured row is gone, while the configured row stays and
        // shows Not In Range.
        Assert.Equal(new[] { "0xaaa" }, Labels("$UUID"));
        Assert.Equal(new[] { "Not In Range" }, Labels("$DIST"));
    }

    [Fact]
    public void EditingAConfiguredRowUpdatesTheRowAndTheFile()
    {
        Tool();
        Open(0);
        Assert.Equal(new[] { "http://x/a.json", "3", "yard" }, new[] { url.text, range.text, rend.material.mainTexture.name });
        Assert.Equal(new[] { true, true, false, true }, toggles.Select(t => t.isOn));
        Assert.True(Quaternion.Euler(0, 90, 0) == rend.transform.rotation);
        Near(new Vector3(-1, 0.2f, 0.3f), blip.GetComponent<BlipDragger>().BlipPosition());

        url.text = "http://x/b.json";
        range.text = "5";
        toggles[1].isOn = false;
        conf.SaveEdit();
        Assert.Equal(new[] { "http://x/b.json" }, Labels("$URL"));

        var back = Loader().GetObject("0xaaa");
        // Clearing toggle 1 turns "1101" into "1001", and the range text "5" comes back as the
        // float 5.
        Assert.Equal(new object[] { "http://x/b.json", "1001", "yard", 5f }, new object[] { back.attachedURL, back.contentType, back.pictureName, back.detectionRange });
        Near(new Vector3(-1, 0.2f, 0.3f), back.blipPosition);
    }

    [Fact]
    public void NewBeaconsStartClearedAndTypedIdsGetThePrefix()
    {
        Tool();
        conf.SaveEdit();
        // Saving before any row is opened leaves the file exactly as written.
        Assert.Equal(Saved, File.ReadAllText(Path.Combine(dataPath, "locations.json")));

        list.StartBeacon();
        BeaconRadio.See(Eddy("0xccc", 1));
        Open(0);
        // Row 1 is opened after the configured row 0, so the checks below show that a new beacon
        // clears what row 0 put in the panel.
        Open(1);
        Assert.Equal(new[] { "", "", "hall" }, new[] { url.text, range.text, rend.material.mainTexture.name });
        Assert.DoesNotContain(toggles, t => t.isOn);
        Assert.True(Quaternion.identity == rend.transform.rotation);
        Assert.Equal(new Vector2(100, 100), blip.anchoredPosition);

        typed.text = "DDD";
        // ConfigNew takes the typed "DDD" and adds it as 0xddd, which then appears as the third
        // row.
        conf.ConfigNew();
        range.text = "2";
        conf.SaveEdit();
        Assert.Equal(new[] { "0xaaa", "0xccc", "0xddd" }, Labels("$UUID"));
        Open(2);
        url.text = "http://x/d.json";
        conf.SaveEdit();
        Assert.Equal("http://x/d.json", Loader().GetObject("0xddd").attachedURL);
    }

    [Fact]
    public void BlipDraggerPutsMarkerAndBlipAtThePointer()
    {
        Tool();
        // The pointer at (1440, 810) on the 1920x1080 screen maps to (720, 405) on the 960x540
        // canvas. The blip's world point then projects back to that screen point at depth 1.
        EngineHost.Drag(blip.gameObject, Vector2.zero, new Vector2(1440, 810));
        EngineHost.Frames(2);
        Assert.Equal(new Vector2(720, 405), blip.anchoredPosition);
        Near(new Vector3(1440, 810, 1), Camera.main.WorldToScreenPoint(blip.GetComponent<BlipDragger>().BlipPosition()));
    }

    [Fact]
    public void RotationButtonAndSphereDragTurnTheSphere()
    {
        var sphere = Make("Sphere").transform;
        var button = Set(Set(Set(Of<RotationButton>("Turn"), "sphere", sphere), "rotAxis", Vector3.up), "speed", 2f).gameObject;
        var drag = Set(Set(Of<SphereDrag>("Drag"), "sphere", sphere), "rotationSpeed", 0.5f).gameObject;
        On(sphere, button.transform, drag.transform);

        EngineHost.PointerDown(button);
        EngineHost.Frames(10);
        EngineHost.PointerUp(button);
        EngineHost.Frames(5);
        // 20° is speed 2 times the 10 frames the button was held; the 5 frames after PointerUp add
        // nothing.
        Assert.Equal(20f, sphere.eulerAngles.y, 2);
        EngineHost.Drag(drag, new Vector2(40, 30));
        EngineHost.Frame();
        EngineHost.SetTouches(new Touch(), new Touch());
        EngineHost.Drag(drag, new Vector2(40, 0));
        EngineHost.Frame();
        // The first drag adds 40 × 0.5 = 20° about y, reaching 40°. The second drag, made with two
        // touches down, changes nothing.
        Assert.Equal(40f, sphere.eulerAngles.y, 2);
    }

    [Fact]
    public void SpritedListButtonsPutTheirPanoramaOnTheRenderer()
    {
        var sphere = Add<Renderer>("Sphere");
        var prefab = Make("Pano", null, typeof(Image), typeof(SpriteConnect));
        EngineHost.MarkPrefab(prefab);
        var panos = new[] { new Texture2D(8, 4), new Texture2D(8, 4) };
        var sprited = Set(Set(Set(Of<SpritedList>("List"), "panoramas", panos), "rend", sphere), "prefab", prefab);
        On(prefab.transform, sprited);
        EngineHost.Frames(2);

        var buttons = sprited.GetComponentsInChildren<SpriteConnect>();
        // One button per panorama, in order, each with a sprite cut from its texture.
        Assert.Equal(panos, buttons.Select(b => b.GetComponent<Image>().sprite.texture));
        buttons[1].OnClick();
        Assert.Same(panos[1], sphere.material.mainTexture);
    }

    [Fact]
    public void DropdownLabelsCheckedTogglesAndOpensAlongItsCurve()
    {
        var checks = "A B C".Split().Select(n => Add<Toggle>(n)).ToArray();
        foreach (var t in checks)
            Add<Text>("Label", t.transform).text = t.name;
        Text box;
        RectTransform drop;
        var handler = Set(Set(Of<ContentDropdownHandler>("Dropdown"), "textBox", box = Add<Text>("Box")), "dropDown", drop = Add<RectTransform>("List"));
        Set(Set(handler, "slideCurve", new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.5f, 300))), "toggles", checks);
        On(handler);
        EngineHost.Frame();
        Assert.Equal("None", box.text);
        checks[0].isOn = checks[2].isOn = true;
        EngineHost.Frame();
        // The label lists checked toggles by their Label text, shows None when none is checked and
        // Everything when all are.
        Assert.Equal("A, C", box.text);
        checks[1].isOn = true;
        EngineHost.Frame();
        Assert.Equal("Everything", box.text);

        handler.OnClick();
        // The curve reaches 300 at 0.5 s, so 14 frames of 0.05 s (0.7 s) end at full height, with
        // the list moved down by that height. Twelve frames (0.6 s) close it again.
        EngineHost.Frames(14, 0.05f);
        Assert.Equal(new[] { 300f, -300f }, new[] { drop.sizeDelta.y, drop.anchoredPosition.y });
        handler.OnClick();
        EngineHost.Frames(12, 0.05f);
        Assert.Equal(new[] { 0f, 0f }, new[] { drop.sizeDelta.y, drop.anchoredPosition.y });
    }

    [Fact]
    public void MenuSliderSlidesBetweenTargetAndZero()
    {
        var rect = Make("Menu", null, typeof(RectTransform), typeof(MenuSlider)).GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(-200, 0);
        // The start position (-200, 0) is the slide target; the first click moves the menu to
        // zero.
        var slider = Set(Set(rect.GetComponent<MenuSlider>(), "anchoredTarget", rect.anchoredPosition), "lerpValues", Linear());
        On(rect);
        EngineHost.Frame(0.05f);
        slider.OnClick();
        EngineHost.Frames(30, 0.05f);
        Near(Vector2.zero, rect.anchoredPosition);
        slider.OnClick();
        EngineHost.Frames(4, 0.05f);
        // After 0.2 s back, the menu is at -50, a quarter of the way to -200. The next click, with
        // no frame run, expects -40.
        Near(new Vector2(-50, 0), rect.anchoredPosition);
        slider.OnClick();
        Near(new Vector2(-40, 0), rect.anchoredPosition);
    }
}
