/*
 * Walks through the onboarding flow in stages. These are the loading screen and language
 * selection, then localization and screens that slide and tell the background which picture to
 * show. Then come the name step, the Bluetooth and network check, the instruction animation
 * driver, and a legal overlay that blocks pin taps. Onboarding builds a shared scene of three
 * linked screens, a background with three pictures and a media player, and an instruction driver
 * whose image fields are set by name. The tests call public methods and check screen positions,
 * sprites, animator bools and logs. Private serialized lists are filled by reflection through
 * Entry.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.EngineHost;

namespace Overly.Tests;

public class OnboardingTests : SceneTest
{
    /// <summary>
    /// The color the connection icons must take once a link is up; before that they are expected to
    /// be white.
    /// </summary>
    static readonly Color on = new Color(0, 0, 1, 1);
    static readonly string[] Imgs = { "spuldzeImg1", "spuldzeImg2", "cilveksImg", "contentImg" };
    readonly Sprite[] pics = { new Sprite(), new Sprite(), new Sprite() };
    readonly Sprite blank = new Sprite();
    ScreenHandler screens;
    RectTransform[] rects;
    Image bg;
    InstructionAnimationDriver driver;

    /// <summary>
    /// Current x positions of the three screens, in screen order.
    /// </summary>
    float[] X => rects.Select(r => r.anchoredPosition.x).ToArray();

    static bool Trig(Component c, string name) => c.GetComponent<Animator>().GetBool(name);

    static T Script<T>(string name, Transform parent = null) => Make(name, parent, typeof(T)).GetComponent<T>();

    static T Add<T>(string name, Transform parent = null) where T : Component
    {
        var c = Script<T>(name, parent);
        c.gameObject.SetActive(true);
        return c;
    }

    // Adds an entry of a private serialized class to a script's list.
    static object Entry(object owner, string list, params object[] fields)
    {
        // Reads the list field by name and takes the element type from the list's generic
        // argument. Its first constructor is called with a null, which becomes the default value,
        // for each parameter. fields holds name and value pairs set in turn, so it must have an
        // even length.
        var items = (IList)Get(owner, list);
        var ctor = items.GetType().GetGenericArguments()[0].GetConstructors()[0];
        var o = ctor.Invoke(new object[ctor.GetParameters().Length]);
        items.Add(o);
        for (int i = 0; i < fields.Length; i += 2)
            Set(o, (string)fields[i], fields[i + 1]);
        return o;
    }

    void Onboarding()
    {
        var root = Make("Onboarding", null, typeof(ScreenHandler));
        screens = root.GetComponent<ScreenHandler>();
        rects = pics.Select(p => Add<RectTransform>("Screen", root.transform)).ToArray();
        // Screens are linked so the first has no previous and the last has no next. The motion
        // curve runs from 800 at time 0 to 0 at time 1.
        for (int i = 0; i < 3; i++)
            Entry(screens, "screenSates", "previousScreen", i > 0 ? rects[i - 1] : null, "thisScreen", rects[i], "nextScreen", i < 2 ? rects[i + 1] : null);
        Set(screens, "motionCurve", new AnimationCurve(new Keyframe(0, 800, -800, -800), new Keyframe(1, 0, -800, -800)));

        var b = Make("Background", null, typeof(Image), typeof(BackgroundPictureController), typeof(MediaPlayerCtrl));
        bg = b.GetComponent<Image>();
        // The background gets the same three pictures, one per screen, and the media player the
        // instruction driver later stops and restarts.
        Set(Set(Set(b.GetComponent<BackgroundPictureController>(), "background", bg), "pictures", pics), "players", new[] { b.GetComponent<MediaPlayerCtrl>() });

        var d = Make("Instructions", root.transform, typeof(Animator), typeof(InstructionAnimationDriver));
        driver = d.GetComponent<InstructionAnimationDriver>();
        foreach (var f in Imgs)
            Set(driver, f, Add<Image>(f));
        // The driver reuses the screen pictures as its spuldze1 frames, shown at 4 a second.
        Set(Set(Set(Set(driver, "pictures", Add<Animator>("Pictures")), "blank", blank), "spuldze1", pics), "framesPerSecond", 4);
        d.SetActive(true);
        b.SetActive(true);
        root.SetActive(true);
        Frame();
    }

    [Fact]
    public void SceneLoadKeepsItsScreenThroughTheLoad()
    {
        var loading = Make("Loading");
        var line = Add<Animator>("Line", loading.transform);
        var load = Script<SceneLoad>("Screen", loading.transform);
        Set(load, "lineAnim", line).gameObject.SetActive(true);
        loading.SetActive(true);
        Frame();
        // Start-up must set a 30 frames-a-second target. FromAnimation must mark SceneLoaded on
        // the line animator while the loading object still exists.
        Assert.Equal(30, Application.targetFrameRate);
        load.FromAnimation();
        Frame();
        Assert.True(line.GetBool("SceneLoaded") && loading != null);

        var selector = Script<LanguageSelector>("Language");
        Animator a = Add<Animator>("A"), p = Add<Animator>("P");
        Set(Set(Set(selector, "languageAnim", a), "pictureAnim", p), "inactiveAtStart", new Transform[0]).gameObject.SetActive(true);
        Frame();
        // Load completion must tell both language animators. The loading object must outlast 25
        // frames and be gone by 35, as shown by Unity's == null, which is true for a destroyed
        // object.
        load.TriggerOnLoadComplete();
        Assert.True(a.GetBool("FinishedLoading") && p.GetBool("FinishedLoading"));
        Frames(25);
        Assert.True(loading != null);
        Frames(10);
        Assert.True(loading == null);
    }

    [Fact]
    public void UpdateLocalesGoesPastAMissingEntryOrLocale()
    {
        var panel = Make("Panel");
        var texts = new[] { Add<Text>("Title"), Add<Text>("Hint"), Add<Text>("Note"), Add<Text>("Body", Make("Group", panel.transform).transform) };
        // Every text is tagged Localize. Title and Body have LV and ENG strings, Note has LV and
        // RUS only, and Hint has no entry at all.
        foreach (var t in texts)
            t.tag = "Localize";
        var selector = Script<LanguageSelector>("Language");
        foreach (var n in new[] { "Title", "Note", "Body" })
        {
            var entry = Entry(selector, "localizedStrings", "name", n);
            Entry(entry, "locales", "locale", "LV", "localeString", n + " lv");
            Entry(entry, "locales", "locale", n == "Note" ? "RUS" : "ENG", "localeString", n + " eng");
        }
        // Body lies under the panel given in inactiveAtStart, a place the selector must also
        // reach.
        Set(selector, "inactiveAtStart", new[] { panel.transform }).gameObject.SetActive(true);
        Frame();

        // With ENG, both Hint (no entry) and Note (no ENG string) end up empty, and Hint also logs
        // an error naming it. The other texts are still set, and currLocale becomes ENG.
        selector.UpdateLocales("ENG");
        Assert.Equal(new[] { "Title eng", "", "", "Body eng" }, texts.Select(t => t.text));
        Assert.Contains(Errors, e => e.Contains("Hint"));
        Assert.Equal("ENG", selector.currLocale);
    }

    [Fact]
    public void ScreensSlideAndTellTheBackground()
    {
        Onboarding();
        // Fourteen frames in, the first screen is about halfway out and the background already
        // shows the second picture. By 34 frames the screens rest at -800, 0 and 800.
        screens.NextState();
        Frames(14);
        Assert.InRange(X[0], -450f, -350f);
        Assert.Same(pics[1], bg.sprite);
        Frames(20);
        Assert.Equal(new[] { -800f, 0f, 800f }, X);
        // Two more NextState calls from the middle screen, then Escape, must close the
        // instructions. The first screen ends at -900 rather than -800.
        screens.NextState();
        screens.NextState();
        Press(KeyCode.Escape);
        Frames(35);
        Assert.Equal(new[] { -900f, -800f, 0f }, X);
        Assert.True(Trig(driver, "Close"));

        // Going back twice, with an Escape between, must give the mirror layout 0, 800, 900 and
        // the first picture.
        screens.PreviousState();
        Frames(35);
        Press(KeyCode.Escape);
        Frames(35);
        screens.PreviousState();
        Assert.Equal(new[] { 0f, 800f, 900f }, X);
        Assert.Same(pics[0], bg.sprite);

        // While closed, NextState must not change the picture and the screen is left free to
        // rotate; opening again locks portrait.
        screens.CloseScreen();
        screens.NextState();
        Frames(5);
        Assert.Equal(ScreenOrientation.AutoRotation, Screen.orientation);
        Assert.Same(pics[0], bg.sprite);
        screens.OpenScreen();
        Assert.Equal(ScreenOrientation.Portrait, Screen.orientation);
    }

    [Fact]
    public void SetNameNeedsTwoCharacters()
    {
        Onboarding();
        var holder = Script<NameHolder>("Name");
        Animator next = Add<Animator>("Next"), error = Add<Animator>("Error");
        Set(Set(holder, "toUseAnim", next), "erorrAnim", error).gameObject.SetActive(true);
        var field = Add<InputField>("Field");
        // One character is rejected: the error animation runs and no name is stored. Four
        // characters pass, the next animation runs and the background moves on to the second
        // picture.
        field.text = "A";
        holder.SetName(field);
        Assert.True(error.GetBool("AnimError") && !next.GetBool("AnimationTrigger") && holder.userName == null);

        field.text = "Anna";
        holder.SetName(field);
        Assert.True(next.GetBool("AnimationTrigger") && holder.userName == "Anna");
        Assert.Same(pics[1], bg.sprite);
    }

    [Fact]
    public void ConnectionCheckRetriesAndGoesOnWithBoth()
    {
        File.WriteAllText(dataPath + "/l.json", FoundationTests.Locations);
        // The live server serves the locations file to a loader on the config channel. The
        // disposed one gives an address that cannot be reached.
        using var server = new ContentServer(dataPath);
        var loader = Script<LocationLoader>("Loader");
        Set(Set(loader, "path", server.BaseUrl[7..] + "l.json"), "eventer", new EventPicker { channel = eventChannels.configChannel }).gameObject.SetActive(true);
        var closed = new ContentServer(dataPath);
        closed.Dispose();
        Onboarding();
        var check = Make("Check", null, typeof(Animator), typeof(ConnectionCheck)).GetComponent<ConnectionCheck>();
        Image bt = Add<Image>("B"), wifi = Add<Image>("W");
        Set(Set(Set(Set(check, "bluetoothActive", on), "wifiActive", on), "bluetoothImages", new[] { bt }), "wifiImages", new[] { wifi });
        Set(Set(Set(check, "handler", Add<BeaconHandler>("Beacons")), "animDriver", driver), "addressToReach", closed.BaseUrl).gameObject.SetActive(true);
        Frame();
        // With Bluetooth off and the address unreachable, both icons must stay white and no beacon
        // region is registered. Yet advancing must still set both trigger animations.
        check.CheckBluetooth();
        check.AdvanceIfActive();
        Assert.Equal(Color.white, wifi.color);
        Assert.Empty(iBeaconReceiver.regions);
        Assert.True(Trig(check, "BluetoothTrigger") && Trig(check, "WiFiTrigger"));

        // Once the address works, the Wi-Fi icon must still be white after 8 one-second frames and
        // on after 14, so the retry comes within that window.
        Set(check, "addressToReach", server.BaseUrl);
        Frames(8, 1f);
        Assert.Equal(Color.white, wifi.color);
        Frames(6, 1f);
        Assert.Equal(on, wifi.color);

        // With Bluetooth powered on, its icon turns on and one region is registered. Advancing
        // with both links up must show the second picture, open the instructions and let the
        // loader fetch both locations.
        BeaconRadio.SetState(BluetoothLowEnergyState.POWERED_ON);
        check.CheckBluetooth();
        Assert.Equal(on, bt.color);
        Assert.Single(iBeaconReceiver.regions);
        check.AdvanceIfActive();
        Frame();
        Assert.Same(pics[1], bg.sprite);
        Assert.True(Trig(driver, "Open"));
        Assert.Equal(2, loader.GetObjects().Count);
    }

    [Fact]
    public void InstructionDriverOpensSwapsAndAnimates()
    {
        Onboarding();
        // The first OpenThing sets Open without Drift; a second one sets Drift. GoBack after a
        // NextState must restore the first picture.
        driver.OpenThing();
        Assert.True(Trig(driver, "Open") && !Trig(driver, "Drift"));
        driver.OpenThing();
        Assert.True(Trig(driver, "Drift"));
        screens.NextState();
        driver.GoBack();
        Assert.Same(pics[0], bg.sprite);

        // A small video file for the background's player to load and start.
        File.WriteAllText(dataPath + "/v.mp4", "\0\0\0$moov\0\0\0\u001cmvhd" + new string('\0', 15) + "\u0001\0\0\0\n");
        var player = bg.GetComponent<MediaPlayerCtrl>();
        player.Load("file://" + dataPath + "/v.mp4");
        player.Play();
        var images = Imgs.Select(f => (Image)Get(driver, f)).ToArray();
        var pictures = (Animator)Get(driver, "pictures");
        // Opening the image view must blank all four images, set Open on the pictures animator and
        // stop the video. Closing it must clear Open and resume playback.
        driver.SetImageOpen();
        Assert.All(images, i => Assert.Same(blank, i.sprite));
        Assert.True(pictures.GetBool("Open") && player.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.STOPPED);
        driver.SetImageClose();
        Assert.True(!pictures.GetBool("Open") && player.GetCurrentState() == MediaPlayerCtrl.MEDIAPLAYER_STATE.PLAYING);

        // At 4 frames a second, the spuldze1 sequence must show the first picture after 0.5 s and
        // the second after 0.6 s.
        driver.StartSpuldze1();
        Frames(5, 0.1f);
        Assert.Same(pics[0], images[0].sprite);
        Frame(0.1f);
        Assert.Same(pics[1], images[0].sprite);
    }

    [Fact]
    public void PinsIgnoreTapsWhileLegalIsOpen()
    {
        var legal = Make("Legal", null, typeof(Animator), typeof(LegalHandler)).GetComponent<LegalHandler>();
        Set(legal, "anim", legal.GetComponent<Animator>()).gameObject.SetActive(true);
        Make("Content", Add<RectTransform>("Canvas").transform, typeof(RectTransform), typeof(ContentController)).SetActive(true);
        // The pin object is named after this descriptor's id, 0xaaa, the same id the log line
        // later names.
        Add<LocationLoader>("Loader").AddOrUpdateObject(new ObjectDescriptor("0xaaa", default, "", "", "", "1", default));
        var pin = Make("0xaaa", null, typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(PinHandler));
        Set(pin.GetComponent<PinHandler>(), "loadingSprites", new[] { blank });
        pin.SetActive(true);
        Frame();

        // While the legal view is open a click must log nothing; once it closes, the same click
        // asks about the pin's file.
        legal.SetOpen(true);
        Assert.True(legal.isOpen && Trig(legal, "Open"));
        Logs.Clear();
        Click(pin);
        Frame();
        Assert.Empty(Logs);
        legal.SetOpen(false);
        Click(pin);
        Frame();
        Assert.Contains(Logs, l => l.StartsWith("Is there a file for 0xaaa"));
    }
}
