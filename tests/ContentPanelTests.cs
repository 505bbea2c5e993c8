/*
 * Tests of the content panel's states, gallery, carousel, video player and text zoom, each built
 * from UI components whose private fields are set by reflection. Open builds the canvas and panel
 * and writes small PNG and MP4 files into dataPath. It then opens the panel on record "0xaaa" with
 * a three-image gallery and two videos, the second of which has no file. The tests drive the panel
 * through public methods, touches, key presses and frames. They then check states, animator flags,
 * layout values and analytics log lines.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Overly.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.EngineHost;
using State = Overly.ContentController.ContentState;
using Video = MediaPlayerCtrl.MEDIAPLAYER_STATE;
using Local = Overly.PackDownloader.LocalData;

namespace Overly.Tests;

public class ContentPanelTests : SceneTest
{
    /// <summary>
    /// Set by Open. The carousel test does not call Open and leaves these null.
    /// </summary>
    ContentController cc;
    GalleryControll gc;
    GalleryMediaPlayerController gm;
    MediaPlayerCtrl mp;
    Text caption, text;
    Image bg;
    RectTransform pic, controls;
    CatchSwipe catcher;
    Animator fish;
    Slider slider;

    [Fact]
    public void ContentButtonIgnoresASecondPressAndEachStateClosesItsOwnWay()
    {
        Open();
        var anim = cc.GetComponent<Animator>();
        var rect = (RectTransform)cc.transform;
        // While the state is content, the second ContentButton call is ignored, so only the
        // Gallery flag is set.
        cc.ContentButton("Gallery");
        cc.ContentButton("Text");
        Assert.Equal((State.content, true, false), (cc.GetState(), anim.GetBool("Gallery"), anim.GetBool("Text")));
        Frames(16);
        cc.ContentButton("Text");
        Frames(3);
        Escape();
        Assert.Equal((State.open, true), (cc.GetState(), anim.GetBool("Close")));
        Assert.Contains("Analytics.LogTiming(ContentTime, 99, Text, 0xaaa)", Logs);

        // The trigger is reset so that the Close check after CloseInterract sees a newly set
        // trigger.
        anim.ResetTrigger("Close");
        cc.Interract();
        Frame();
        Assert.Equal((State.interract, true), (cc.GetState(), fish.GetBool("Open")));
        Assert.Contains("Analytics.LogEvent(Interract, OpenInterract, Fish, 0)", Logs);
        Escape();
        // In the interract state, Escape only tells the fish animator to close, and the state
        // stays until CloseInterract.
        Assert.Equal((State.interract, true), (cc.GetState(), fish.GetBool("Close")));
        cc.CloseInterract();
        Assert.Equal((State.open, true), (cc.GetState(), anim.GetBool("Close")));

        cc.CloseContentButton();
        Frames(6);
        // Expected width: 7/30 ≈ 0.2333, and (0.5 − 0.2333) / 0.5 ≈ 0.5333, times 1920 ≈ 1024.
        Assert.Equal(1920 * (0.5f - 7 / 30f) / 0.5f, rect.sizeDelta.x, 1);
        Frames(10);
        Assert.Equal((State.closed, Vector2.zero), (cc.GetState(), rect.sizeDelta));
        Assert.Contains("Analytics.LogTiming(ContentTime, 2706, TotalUse, 0xaaa)", Logs);
        Assert.Empty(Errors);
    }

    [Fact]
    public void GallerySwipesWithWrapAroundZoomsByPinchAndSetsTheBackground()
    {
        Open();
        Texture2D Shown() => (Texture2D)pic.GetComponent<RawImage>().texture;
        var fit = bg.GetComponent<AspectRatioFitter>();
        // a.png is 40 wide and 20 high, so the aspect is 2. b.png is 10 wide and c.png is 30 wide,
        // so width identifies the shown image.
        Assert.Equal((40, 2f, "A"), (Shown().width, pic.GetComponent<AspectRatioFitter>().aspectRatio, caption.text));
        // A positive offset from the first image wraps around to the last image, C.
        gc.UpdateXOffset(0.2f);
        Frames(5);
        Assert.Equal((30, "C"), (Shown().width, caption.text));
        gc.UpdateXOffset(-0.2f);
        Frames(5);
        Assert.Equal((40, "A"), (Shown().width, caption.text));

        cc.ContentButton("Gallery");
        Frames(16);
        Assert.Equal(1920f / 1080, fit.aspectRatio, 3);
        // The touches start 100 apart. The second moving 4 gives scale 1.2, and the swipe catcher
        // is hidden while pinching.
        SetTouches(T(900, 0), T(1000, 4));
        Frames(2);
        Assert.Equal((1.2f, false), ((float)Math.Round(pic.localScale.x, 3), catcher.gameObject.activeSelf));
        // A large inward move is expected to leave the scale at 0.75. The catcher is back one
        // frame after that.
        SetTouches(T(900, 0), T(1000, -100));
        Frame();
        Assert.Equal(0.75f, pic.localScale.x);
        Frame();
        Assert.True(catcher.gameObject.activeSelf);

        Escape();
        Frames(15);
        // After closing the full-screen gallery, the background shows the current image with that
        // image's aspect of 2.
        Assert.Same(Shown(), bg.sprite.texture);
        Assert.Equal(2f, fit.aspectRatio, 3);
    }

    [Fact]
    public void ContentWithoutTitleLocalMainImageOrItsAnimatorStillShowsItsTextAndGallery()
    {
        Open();
        Logs.Clear();
        // The main image URL is not in the record, there is no title, and interractType differs
        // from the Open test. Text and gallery must still appear with no errors.
        cc.NewContent(DataHolder.LoadFromJson(@"{""mainImage"":""x/gone.png"",""interractType"":1,""galleryList"":[{""path"":""x/b.png"",""ENG"":""B""}],
            ""attachedTexts"":[{""tag"":""$text$"",""ENG"":""Hey""}]}"), new Local("0xbbb"), "0xbbb");
        Frames(60);
        Assert.Equal(("Hey", "B"), (text.text, caption.text));
        Assert.Empty(Errors);
    }

    [Fact]
    public void GallerySwipedOrReplacedWhileLoadingEndsOnTheNewImages()
    {
        Open();
        Logs.Clear();
        // Builds gallery entries with absolute paths to the files Open wrote.
        ImageHolder[] Gallery(params string[] names) => DataHolder.LoadFromJson(@"{""galleryList"":[" +
            string.Join(",", names.Select(n => $@"{{""path"":""{dataPath}/{n}.png"",""ENG"":""{n}""}}")) + "]}").GetGalleryArray();
        gc.SetNewGallery(Gallery("a", "b", "c"));
        gc.UpdateXOffset(0.2f);
        Frame(1f);
        Frames(5);
        // Replacing the gallery mid-swipe must end on the new single image b, which is 10 wide.
        gc.SetNewGallery(Gallery("b"));
        Frames(60);
        Assert.Equal((10, "b"), (((Texture2D)pic.GetComponent<RawImage>().texture).width, caption.text));
        Assert.Empty(Errors);
    }

    [Fact]
    public void CarouselFollowsTheSwipeMagnetisesAndShowsTheSelectedSprite()
    {
        var root = Make("Carousel", null, typeof(RectTransform), typeof(GalleryHandler)).transform;
        var h = root.GetComponent<GalleryHandler>();
        // The numbers only set the count of three images. Their values are unused.
        h.imageGallery = new[] { 1, 2, 3 }.Select(i => Ui<RectTransform>("I", root, typeof(Image))).ToArray();
        (h.edgeLeft = Ui<RectTransform>("L", root)).localPosition = new Vector3(-150, 0);
        (h.edgeRight = Ui<RectTransform>("R", root)).localPosition = new Vector3(150, 0);
        var swipe = (h.inputSource = Ui<CatchSwipe>("Swipe", root)).gameObject;
        // selectionArea peaks at 1 at 2/3, which is the scale the selected image is expected to
        // reach.
        Sets(h, "zoomCurve", Linear(), "positionCurve", Linear(1.5f), "orderFactor", Linear(1.5f),
            "selectionArea", new AnimationCurve(new Keyframe(0.6f, 0), new Keyframe(2 / 3f, 1), new Keyframe(0.75f, 0)));
        var viewer = Set(Ui<GalleryViewer>("Viewer", root, typeof(Image)), "handler", h).GetComponent<Image>();
        foreach (var image in h.imageGallery)
            image.GetComponent<Image>().sprite = Sprite();
        root.gameObject.SetActive(true);

        // Unswiped, the middle image is selected; a swipe of 0.4 screens is pulled on to the next slot.
        foreach (var (at, drag) in new[] { (1, 0f), (0, 768f) })
        {
            Drag(swipe, new Vector2(drag, 0));
            Frames(60);
            var selected = h.imageGallery[at];
            Assert.Same(selected, h.selected);
            Assert.Equal(50f, selected.localPosition.x, 0.1f);
            Assert.Equal(2 / 3f, selected.localScale.x, 0.001f);
            // The selected image must be the last child, so it draws above the others.
            Assert.Same(selected, root.GetChild(root.childCount - 1));
            Assert.Same(selected.GetComponent<Image>().sprite, viewer.sprite);
        }
    }

    [Fact]
    public void VideoPlaysPausesSeeksShowsControlsLogsAMissingFileAndClosesAtTheEnd()
    {
        Open();
        cc.ContentButton("Video");
        gm.PlayVideo();
        Assert.True(RunUntil(() => mp.GetCurrentState() == Video.PLAYING));
        Frames(30);
        // The MP4 header gives 640x320, an aspect of 2. The assert allows 1.9 to 2.
        Assert.InRange(mp.m_TargetMaterial[0].GetComponent<AspectRatioFitter>().aspectRatio, 1.9f, 2f);
        gm.PauseOrPlay();
        Assert.Equal(Video.PAUSED, mp.GetCurrentState());
        gm.PauseOrPlay();

        ((EventSystem)Get(gm, "system")).SetSelectedGameObject(slider.gameObject);
        SetMouse(default, true);
        gm.OnSliderChange(slider.value = 0.5f);
        Frame();
        Assert.True(mp.GetSeekBarValue() < 0.5f && slider.value == 0.5f);
        Frame();
        Assert.Equal(0.5f, mp.GetSeekBarValue(), 3);

        var group = controls.GetComponent<CanvasGroup>();
        gm.ClickOnVideo();
        Frames(6);
        Assert.Equal((50f, true), (controls.sizeDelta.y, group.interactable));
        Frames(25);
        Assert.Equal((0f, false), (controls.sizeDelta.y, group.interactable));

        // w.mp4 was never written, so switching to it must give ERROR and log UNREADABLE_FILE.
        // Going back to v.mp4 plays until its three-second end, and then the panel returns to
        // open.
        gm.RightButton();
        Frames(31);
        Assert.Equal(Video.ERROR, mp.GetCurrentState());
        Assert.Contains("[Error] UNREADABLE_FILE", Errors);
        gm.LeftButton();
        Assert.True(RunUntil(() => mp.GetCurrentState() == Video.PLAYING));
        Assert.True(RunUntil(() => cc.GetState() == State.open && mp.GetCurrentState() == Video.NOT_READY));
    }

    [Fact]
    public void SeekToTheVeryStartPutsTheVideoAtItsStart()
    {
        Open();
        cc.ContentButton("Video");
        gm.PlayVideo();
        Assert.True(RunUntil(() => mp.GetSeekBarValue() > 0.1f));
        ((EventSystem)Get(gm, "system")).SetSelectedGameObject(slider.gameObject);
        SetMouse(default, true);
        gm.OnSliderChange(slider.value = 0f);
        Frames(2);
        Assert.True(mp.GetSeekBarValue() < 0.05f && slider.value < 0.05f);
    }

    [Fact]
    public void TextZoomsByPinchNotBelowTenUntilTheContentCloses()
    {
        Open();
        cc.ContentButton("Text");
        TextContentController.instance.SetActive(true);
        // Spreading the touches by 50 enlarges the text and the bold name size. A large inward
        // pinch stops the font at 10. After Escape, a pinch no longer changes it.
        SetTouches(T(100, 0), T(200, 50));
        Frame();
        Assert.Equal((24, "Hi <b><size=28>Ann</size></b>"), (text.fontSize, text.text));
        SetTouches(T(100, 0), T(200, -500));
        Frame();
        Assert.Equal((10, "Hi <b><size=14>Ann</size></b>"), (text.fontSize, text.text));

        Escape();
        SetTouches(T(100, 0), T(200, 50));
        Frame();
        Assert.Equal(10, text.fontSize);
    }

    /// <summary>
    /// RectTransform is added first and T second, then any extra components. The object is active
    /// on return.
    /// </summary>
    static T Ui<T>(string name, Transform parent, params Type[] more) where T : Component
    {
        var go = Make(name, parent, more.Prepend(typeof(T)).Prepend(typeof(RectTransform)).ToArray());
        go.SetActive(true);
        return go.GetComponent<T>();
    }

    static object Sets(object target, params object[] fields)
    {
        for (int i = 0; i < fields.Length; i += 2)
            Set(target, (string)fields[i], fields[i + 1]);
        return target;
    }

    /// <summary>
    /// Creates a new sprite object each time so Same checks can tell sprites apart.
    /// </summary>
    static Sprite Sprite() => UnityEngine.Sprite.Create(new Texture2D(4, 4), default, default);

    /// <summary>
    /// x is the touch position and dx its movement this frame, both horizontal.
    /// </summary>
    static Touch T(float x, float dx) => new Touch { position = new Vector2(x, 0), deltaPosition = new Vector2(dx, 0) };

    static void Escape()
    {
        Press(KeyCode.Escape);
        Frame();
    }

    // A PNG header: width w, height 20.
    static byte[] Png(int w) => Convert.FromHexString($"89504E470D0A1A0A0000000D49484452{w:X8}00000014");

    /// <summary>
    /// Reversing before BitConverter.GetBytes gives big-endian order on little-endian hosts, as MP4
    /// boxes need. For example, BE(1) gives 00 00 00 01.
    /// </summary>
    static byte[] BE(int v) => BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(v));

    /// <summary>
    /// The size field counts the eight header bytes. For example, Box("mvhd", new byte[12], BE(1),
    /// BE(3)) is 8 + 20 = 28 bytes.
    /// </summary>
    static byte[] Box(string type, params byte[][] body) =>
        BE(8 + body.Sum(b => b.Length)).Concat(Encoding.ASCII.GetBytes(type)).Concat(body.SelectMany(b => b)).ToArray();

    // The smallest MP4 the player reads: mvhd with timescale 1 and duration 3 s, tkhd with 640x320 (16.16).
    static byte[] Mp4() => Box("moov", Box("mvhd", new byte[12], BE(1), BE(3)), Box("trak", Box("tkhd", new byte[76], BE(640 << 16), BE(320 << 16))));

    // The content panel opened on a pin as PinHandler does, with its gallery loaded from local files.
    void Open()
    {
        var canvas = Make("Canvas", null, typeof(RectTransform));
        var root = (RectTransform)canvas.transform;
        root.sizeDelta = new Vector2(1920, 1080);
        Set(Ui<LanguageSelector>("Lang", root), "inactiveAtStart", new Transform[0]);
        Set(Ui<NameHolder>("Name", root), "userName", "Ann");
        var c = (cc = Ui<ContentController>("Content", root, typeof(Animator))).transform;
        var g = (gc = Ui<GalleryControll>("Gallery", c)).transform;
        // ContentToAnimator is non-public, so it is created through Activator. It pairs variant
        // "fishGame" with the Fish animator the interaction test watches.
        var pair = Activator.CreateInstance(typeof(ContentController).GetNestedType("ContentToAnimator", BindingFlags.NonPublic));
        ((IList)Get(cc, "contentAnimators")).Add(Sets(pair, "variant", "fishGame", "associatedAnimator", fish = Ui<Animator>("Fish", root)));
        Set(Ui<TextContentController>("Zoom", c), "textToZoom", text = Ui<Text>("Text", c));
        Sets(cc, "expandCurve", Linear(0.5f), "buttons", Enumerable.Range(0, 4).Select(i => Ui<Button>("B", c)).ToArray(),
            "_title", Ui<Text>("T", c), "_textTitle", Ui<Text>("T", c), "_textContent", text, "_mainImage", Ui<Image>("M", c, typeof(AspectRatioFitter)),
            "galleryController", gc);

        RectTransform Pic(string n, Transform p) => Ui<RectTransform>(n, p, typeof(RawImage), typeof(AspectRatioFitter));
        var center = Ui<RectTransform>("Center", g);
        pic = Pic("Pic", center);
        Set(pic.gameObject.AddComponent<RawImagePositioner>(), "uiRekt", c);
        (bg = Ui<Image>("Bg", g, typeof(AspectRatioFitter))).sprite = Sprite();
        catcher = Ui<CatchSwipe>("Swipe", g);
        // The same Text serves as both caption and hiddenCaption.
        Sets(gc, "contentSprites", Array.CreateInstance(typeof(GalleryControll).GetNestedType("HereImage", BindingFlags.NonPublic), 0),
            "leftTransform", Pic("L", g), "rightTransform", Pic("R", g), "centerTransform", center, "transitionCurve", Linear(),
            "pivotCurve", Linear(), "scaleCurve", Linear(), "centerImage", bg, "caption", caption = Ui<Text>("Caption", g), "hiddenCaption", caption,
            "catcher", catcher, "scrollRekt", Ui<ScrollRect>("Scroll", g), "buttons", new GameObject[0]);

        var v = (mp = Ui<MediaPlayerCtrl>("Video", c, typeof(GalleryMediaPlayerController))).transform;
        gm = mp.GetComponent<GalleryMediaPlayerController>();
        mp.m_TargetMaterial = new[] { Pic("Screen", v).gameObject };
        Sets(gm, "leftAnim", Ui<Animator>("L", v), "rightAnim", Ui<Animator>("R", v), "timeSlider", slider = Ui<Slider>("S", v), "system", Ui<EventSystem>("E", v),
            "battan", Ui<Image>("P", v), "pause", Sprite(), "controls", (controls = Ui<RectTransform>("C", v, typeof(CanvasGroup))).gameObject,
            "controlCurve", Linear(0.2f), "maxControlTimeOut", 0.5f, "debugText", Ui<Text>("D", v));

        // The canvas gets one frame before the locale is set.
        canvas.SetActive(true);
        Frame();
        LanguageSelector.instance.UpdateLocales("ENG");
        var data = new Local("0xaaa");
        // w.mp4 has no bytes and no file is written for it, but it is still recorded with a path.
        // Names ending in "4" go to the video list. The "x/" URLs match those in the JSON.
        foreach (var (n, bytes) in new[] { ("a.png", Png(40)), ("b.png", Png(10)), ("c.png", Png(30)), ("v.mp4", Mp4()), ("w.mp4", null) })
        {
            var path = Path.Combine(dataPath, n);
            if (bytes != null)
                File.WriteAllBytes(path, bytes);
            (n.EndsWith("4") ? data.listOfVideoData : data.listOfImageData).Add(new Local.ContentData("x/" + n, path));
        }
        // SetButtons("1111") enables all four buttons before the content is loaded.
        cc.StartExpand();
        cc.SetButtons("1111");
        cc.NewContent(DataHolder.LoadFromJson(@"{""mainImage"":""x/a.png"",""interractType"":2,""videoPaths"":[""x/v.mp4"",""x/w.mp4""],
            ""galleryList"":[{""path"":""x/a.png"",""ENG"":""A""},{""path"":""x/b.png"",""ENG"":""B""},{""path"":""x/c.png"",""ENG"":""C""}],
            ""attachedTexts"":[{""tag"":""$title$"",""ENG"":""T""},{""tag"":""$text$"",""ENG"":""Hi ${Name}""}]}"), data, "0xaaa");
        Frames(60);
    }
}
