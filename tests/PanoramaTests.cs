/*
 * Exercises the panorama. It covers beacons choosing and fading to a sphere, the pack downloader
 * fetching images, dragging and gyroscope rotation, keyboard sphere switching and the handicapped
 * route. Build writes locations, content and pack files into dataPath and makes thirteen textured
 * spheres, a pin prefab and the sphere, rotation and turning handlers. It then loads the
 * locations, waits for the packs, starts scanning and records every gotClose event in got. Tests
 * feed sightings through BeaconRadio.See, run frames and check sphere index, alpha, rotations and
 * the downloader's private queue.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Overly.Tests;

public class PanoramaTests : SceneTest
{
    SphereHandler sh;
    RotationHandler rh;
    PackDownloader pd;
    Transform holder, pan, look, cam, turner;
    /// <summary>
    /// Every gotClose event received, in order; its args hold the beacon id and the location's
    /// rotation.
    /// </summary>
    readonly List<eventArgExtend> got = new();

    static Transform Child(string name, Transform parent, params System.Type[] types)
    {
        var t = new GameObject(name, types).transform;
        t.SetParent(parent, false);
        return t;
    }

    /// <summary>
    /// A sighting of id with accuracy m, as an Eddystone UID unless another type is given.
    /// </summary>
    static Beacon B(string id, double m, BeaconType type = BeaconType.EddystoneUID) => new() { type = type, instance = id, accuracy = m };

    /// <summary>
    /// Alpha of the material on a sphere's renderer: 1 when shown, 0 when faded out.
    /// </summary>
    float Alpha(int sphere) => holder.GetChild(sphere).GetComponentInChildren<Renderer>().material.color.a;

    // 13 spheres ("hall" is 3, "yard" is 5); the packs are on disk without their two images, fetched one a
    // frame: the second is still missing when Build returns, before the pins get content. With a server's
    // url, a first start: nothing is on disk and Build returns once the locations are loaded.
    private void Build(bool complex = false, string url = null)
    {
        string d = dataPath, at = url ?? $"file://{d}/", i = at + "i.jpg", j = at + "j.jpg";
        File.WriteAllText(d + "/i.jpg", "");
        File.WriteAllText(d + "/j.jpg", "");
        File.WriteAllText(d + "/loc.json", FoundationTests.Locations.Replace("http://x/", at));
        Directory.CreateDirectory(d + "/RemoteData");
        foreach (var id in new[] { "a", "b" })
        {
            File.WriteAllText($"{d}/{id}.json", $$"""{"galleryList":[{"path":"{{i}}"},{"path":"{{j}}"}]}""");
            // Pack files with empty image paths exist only without a server. So Build then waits
            // for two local packs, and with a server it waits for the downloader's isLoaded.
            if (url == null)
                File.WriteAllText($"{d}/RemoteData/0x{id}{id}{id}.json",
                $$"""{"instanceID":"0x{{id}}{{id}}{{id}}","listOfImages":[{"url":"{{i}}","path":""},{"url":"{{j}}","path":""}]}""");
        }

        var app = Make("App", null, typeof(LocationLoader), typeof(PackDownloader), typeof(BeaconHandler));
        var loader = Set(Set(app.GetComponent<LocationLoader>(), "path", "$PERSISTENT/loc.json"), "extension", "file");
        Set(loader, "eventer", new EventPicker { channel = eventChannels.configChannel, configEvent = configChannelEvents.loadedFile });
        pd = app.GetComponent<PackDownloader>();
        var camera = Make("Camera", null, typeof(Camera));
        camera.tag = "MainCamera";
        cam = camera.transform;

        holder = Make("Holder").transform;
        // Sphere 3's texture is named hall and sphere 5's yard, the pictureName values of 0xaaa
        // and 0xbbb; the others are s plus their index.
        for (int n = 0; n < 13; n++)
            Child("In", Child("S" + n, holder), typeof(Renderer)).GetComponent<Renderer>().material.mainTexture =
                new Texture2D(1, 1) { name = n == 3 ? "hall" : n == 5 ? "yard" : "s" + n };
        var pin = Make("Pin", null, typeof(PinHandler), typeof(SpriteRenderer), typeof(BoxCollider2D));
        var ph = Set(pin.GetComponent<PinHandler>(), "debugCanvas", Child("Debug", pin.transform).gameObject);
        Set(Set(ph, "inactive", Child("Off", pin.transform, typeof(SpriteRenderer)).gameObject), "lightbulb", Child("Bulb", pin.transform));
        Set(ph, "loadingSprites", new Sprite[2]);
        EngineHost.MarkPrefab(pin);
        pin.SetActive(true);

        var spheres = Make("Spheres", null, typeof(SphereHandler), typeof(Image));
        sh = Set(Set(spheres.GetComponent<SphereHandler>(), "sphereHolder", holder), "pinPrefab", pin);
        Set(sh, "useComplexAnimation", complex);
        foreach (var curve in new[] { "transitionMovement", "transitionRotation", "transitionFoV" })
            Set(sh, curve, Linear());
        sh.handicappedImage = spheres.GetComponent<Image>();
        sh.handicappedSprite = new Sprite();
        sh.closeSprite = new Sprite();

        var rot = Make("Rotation", null, typeof(RotationHandler), typeof(Animator));
        rh = Set(Set(rot.GetComponent<RotationHandler>(), "rotating", pan = Child("Pan", null)), "looker", look = Child("Looker", null));
        Set(Set(rh, "anim", rot.GetComponent<Animator>()), "sphereHandler", sh);
        // The tilt clamp maps -90 to -45 and 90 to 45, with slope .5 at both ends.
        Set(rh, "rotationClamp", new AnimationCurve(new Keyframe(-90, -45, .5f, .5f), new Keyframe(90, 45, .5f, .5f)));
        var sr = Make("SphereRotate", null, typeof(SphereRotate));
        turner = Set(sr.GetComponent<SphereRotate>(), "speedCurve", Linear()).transform;

        foreach (var go in new[] { app, camera, holder.gameObject, spheres, rot, sr })
            go.SetActive(true);
        EngineHost.Frame();
        loader.LoadFomFile();
        // If the wait never succeeds, the test fails here.
        Assert.True(EngineHost.RunUntil(() => url != null ? (bool)Get(pd, "isLoaded") : ((IList)Get(pd, "localBeaconData")).Count == 2));
        app.GetComponent<BeaconHandler>().ActivateScanning();
        EventHandler.AddListener(eventChannels.beaconChannel, beaconChannelEvents.gotClose, got.Add);
    }

    [Fact]
    public void NearBeaconFadesToItsSphereTurnsAndAsksItsPinsFiles()
    {
        Build();
        // Seeing 0xAAA must put its lower-cased id into the priority queue.
        BeaconRadio.See(B("0xAAA", 1));
        Assert.Equal(new[] { "0xaaa" }, (Queue<string>)Get(pd, "priorityQueue"));

        // A drag while the change to sphere 3 runs is locked out: there is no tilt after 25
        // frames, and the lock is gone by 40.
        EngineHost.Drag(rh.gameObject, new Vector2(0, 1080));
        EngineHost.Frames(25);
        Assert.True(rh.lockRotation && cam.rotation == Quaternion.identity);
        EngineHost.Frames(15);
        Assert.False(rh.lockRotation);
        // The location's quaternion (0, 0.7071, 0, 0.7071) is a 90 degree turn about y, which both
        // the pan and the sphere turner must reach.
        var to = Quaternion.AngleAxis(90, Vector3.up);
        Assert.True(pan.rotation == to && turner.rotation == to);
        Assert.Equal((3, 1f, 0f), (sh.currentIndex, Alpha(3), Alpha(0)));
        // The pin made from the prefab sits under sphere 3's inner child and must be opaque and
        // clickable.
        var pin = holder.GetChild(3).GetChild(0).GetChild(0);
        Assert.Equal(1f, pin.GetComponent<SpriteRenderer>().color.a);
        Assert.True(pin.GetComponent<BoxCollider2D>().enabled);
        Assert.Empty(Errors);
    }

    [Fact]
    public void BeaconBeforeThePackArrivesAsksForTheWholePackFirst()
    {
        using var server = new ContentServer(dataPath);
        // On a first start nothing is on disk. A beacon sighting puts its pack first, and both of
        // its images must land in RemoteData/0xaaa.
        Build(url: server.BaseUrl);
        EngineHost.Frame();
        BeaconRadio.See(B("0xAAA", 1));
        Assert.Equal(new[] { "0xaaa" }, (Queue<string>)Get(pd, "priorityQueue"));
        Assert.True(EngineHost.RunUntil(() => Directory.Exists(dataPath + "/RemoteData/0xaaa") && Directory.GetFiles(dataPath + "/RemoteData/0xaaa").Length == 2));
        Assert.Empty(Errors);
    }

    [Fact]
    public void OnlyTheNearestKnownEddystoneBeaconInRangeIsAnnouncedOnce()
    {
        Build();
        // None of these is announced: 0xaaa at 3.5 is beyond its range of 3, 0xccc is unknown, and
        // 0xbbb is an iBeacon.
        BeaconRadio.See(B("0xaaa", 3.5), B("0xccc", 0.1), B("0xbbb", 0.2, BeaconType.iBeacon));
        Assert.Empty(got);

        // 0xaaa at 1 is announced once. Seeing it again nearer, with 0xbbb farther off, adds
        // nothing.
        BeaconRadio.See(B("0xaaa", 1));
        BeaconRadio.See(B("0xaaa", 0.5), B("0xbbb", 1.5));
        Assert.Equal(new object[] { "0xaaa", new Quaternion(0, 0.7071f, 0, 0.7071f) }, Assert.Single(got).args);

        // After the change ends, 0xbbb at 0.5 is nearer than 0xaaa and within its range of 2, so
        // it becomes the second event.
        EngineHost.Frames(40);
        BeaconRadio.See(B("0xaaa", 1), B("0xbbb", 0.5));
        Assert.Equal("0xbbb", got[1].args[0]);
    }

    [Fact]
    public void BeaconNearestDuringASphereChangeIsAnnouncedOnceItIsOver()
    {
        Build();
        BeaconRadio.See(B("0xaaa", 1));
        EngineHost.Frames(15);
        // 0xbbb is seen every two frames while the change to sphere 3 runs. It must be announced
        // just once, after the change. It ends at sphere 5 with no turn, since its quaternion is
        // the identity.
        for (int scan = 0; scan < 30; scan++, EngineHost.Frames(2))
            BeaconRadio.See(B("0xbbb", 1));
        Assert.Equal(new[] { "0xaaa", "0xbbb" }, got.ConvertAll(e => (string)e.args[0]));
        EngineHost.Frames(40);
        Assert.Equal((5, 1f), (sh.currentIndex, Alpha(5)));
        Assert.True(pan.rotation == Quaternion.identity && turner.rotation == Quaternion.identity);
        Assert.Empty(Errors);
    }

    [Fact]
    public void HiddenAccessPinTakesNoTap()
    {
        Build();
        var hp = Make("HP", holder.GetChild(0).GetChild(0), typeof(HandicappedPin), typeof(SpriteRenderer), typeof(BoxCollider2D));
        var pin = hp.GetComponent<HandicappedPin>();
        (pin.sceneNr, pin.transitionNr) = (0, 11);
        hp.SetActive(true);
        EngineHost.Frame();
        EngineHost.Click(hp);
        EngineHost.Frames(40);
        Assert.Equal(0, sh.currentIndex);
    }

    [Fact]
    public void DragAndGyroscopeTurnThePanoramaAndTiltTheCameraWithinTheClamp()
    {
        Build();
        EngineHost.Drag(rh.gameObject, new Vector2(192, 108));
        EngineHost.Frame();
        // a tenth of the horizontal field of view (91.48 degrees); 6 of 60 degrees up
        Assert.True(pan.rotation == Quaternion.AngleAxis(9.148f, Vector3.up));
        Assert.True(look.rotation == Quaternion.AngleAxis(9.148f, Vector3.forward));
        Assert.True(cam.rotation == Quaternion.AngleAxis(3, Vector3.left));

        // A very long vertical drag must stop at 30 degrees of tilt, held by the clamp.
        EngineHost.Drag(rh.gameObject, new Vector2(0, 108000));
        EngineHost.Frame();
        Assert.True(cam.rotation == Quaternion.AngleAxis(30, Vector3.left));

        // The expected values match three 1/30 s steps: a y rate of 1 adds 0.1 rad to the pan, and
        // an x rate of -1 takes 0.05 rad off the tilt.
        EngineHost.SetGyro(true, new Vector3(-1, 1, 0));
        EngineHost.Frames(3);
        Assert.True(pan.rotation == Quaternion.AngleAxis(9.148f + 3 / 30f * Mathf.Rad2Deg, Vector3.up));
        Assert.True(cam.rotation == Quaternion.AngleAxis(30 - 1.5f / 30f * Mathf.Rad2Deg, Vector3.left));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void KeysSwitchSpheresByFadeOrByTurningTheHolder(bool complex)
    {
        Build(complex);
        void At(int i)
        {
            // In complex mode the holder turns 360/13 degrees per sphere, so sphere 2 is about
            // 55.4 degrees; otherwise the target sphere is faded to full.
            if (complex)
                Assert.True(holder.rotation == Quaternion.AngleAxis(360f * i / 13, Vector3.up));
            else
                Assert.Equal((i, 1f), (sh.currentIndex, Alpha(i)));
        }

        // Alpha3 picks sphere 3, Q then lands on 2 and E on 12. Only fade mode leaves sphere 2
        // transparent afterwards.
        EngineHost.Press(KeyCode.Alpha3);
        EngineHost.Frames(5);
        EngineHost.Press(KeyCode.Q);
        EngineHost.Frames(40);
        At(2);
        EngineHost.Press(KeyCode.E);
        EngineHost.Frames(40);
        At(12);
        Assert.Equal(complex ? 1f : 0f, Alpha(2));
    }

    [Fact]
    public void HandicappedGoesToSphere11WhereItsPinMovesOnAndBackToTheLastBeacon()
    {
        Build();
        var hp = Make("HP", holder.GetChild(11).GetChild(0), typeof(HandicappedPin), typeof(SpriteRenderer), typeof(BoxCollider2D));
        var pin = hp.GetComponent<HandicappedPin>();
        (pin.sceneNr, pin.transitionNr) = (11, 12);
        hp.SetActive(true);
        EngineHost.SetGyro(true, Vector3.up);

        // After the two toggles and 40 frames, handicapped mode must be on at sphere 11. Its pin
        // is shown and the close sprite is on the button.
        sh.ToggleHandicapped();
        sh.ToggleHandicapped();
        EngineHost.Frames(40);
        Assert.Equal((true, 11, true), (sh.handicapped, sh.currentIndex, hp.GetComponent<SpriteRenderer>().enabled));
        Assert.Same(sh.closeSprite, sh.handicappedImage.sprite);

        // A beacon starts no change in this mode. The pin click then moves to sphere 12, hides the
        // pin and keeps the pan still even though the gyro is turning.
        BeaconRadio.See(B("0xaaa", 1));
        Assert.False(sh.transitionRunning);
        EngineHost.Click(hp);
        EngineHost.Frames(40);
        Assert.Equal((12, false), (sh.currentIndex, hp.GetComponent<SpriteRenderer>().enabled));
        Assert.Equal(Quaternion.identity, pan.rotation);

        // Leaving the mode returns to sphere 3, the sphere of the last beacon seen (0xaaa), and
        // restores the handicapped sprite.
        sh.ToggleHandicapped();
        EngineHost.Frames(40);
        Assert.Equal(3, sh.currentIndex);
        Assert.Same(sh.handicappedSprite, sh.handicappedImage.sprite);
    }
}
