/*
 * Drives three interactive pieces through simulated frames: the fish-guessing game, the phone call
 * and the timed application shut-down. Open places each piece under a ContentController panel,
 * opens it and then disables the panel. The tests then check scores, colors, animator flags,
 * played sounds (seen as PlayOneShot lines in Logs), vibration and quit counters. The panel field
 * is shared so a test can assert the panel is open again once a piece closes itself.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.EngineHost;

namespace Overly.Tests;

public class InteractiveTests : SceneTest
{
    private static readonly Color Red = new Color(1, 0, 0, 1), Green = new Color(0, 1, 0, 1);
    private ContentController panel;

    private static T Add<T>(string name, Transform parent) where T : Component => Make(name, parent, typeof(T)).GetComponent<T>();

    // The panel opens the piece, then is disabled: only the piece's Escape acts.
    private void Open(Animator piece)
    {
        var canvas = Make("Canvas", null, typeof(RectTransform));
        panel = Make("Content", canvas.transform, typeof(RectTransform), typeof(Animator), typeof(ContentController)).GetComponent<ContentController>();
        Set(panel, "activeContent", piece).gameObject.SetActive(true);
        canvas.SetActive(true);
        panel.Interract();
        Frame();
        panel.enabled = false;
    }

    /// <summary>
    /// Each button gets fixed red and green colors so a guess can be judged by color. The tests
    /// pick the right or wrong button by comparing fishName with the name of the active fish.
    /// </summary>
    private static AnimatedTextButton Label(string name, Transform parent)
    {
        var b = Add<AnimatedTextButton>(name, parent);
        b.fishName = name;
        b.RedColor = Red;
        b.GreenColor = Green;
        b.gameObject.SetActive(true);
        return b;
    }

    /// <summary>
    /// Builds a guesser with two fish, Cod and Pike, whose instance names match the two buttons,
    /// plus the labels, clips and audio source it reads. After two frames the guesser must have
    /// hidden itself, so it is shown again and started by hand. The speed argument becomes
    /// FishSpeed.
    /// </summary>
    private GuessFish FishGame(out FishGameBehaviour game, out AnimatedTextButton[] buttons, float speed = 25)
    {
        var root = Make("FishGame", null, typeof(Animator), typeof(FishGameBehaviour));
        var g = Make("Guess", root.transform, typeof(GuessFish), typeof(AudioSource)).GetComponent<GuessFish>();
        g.FishesInstances = new[] { Make("Cod", g.transform), Make("Pike", g.transform) };
        g.AbstractFish = Add<RectTransform>("Fish", g.transform);
        g.ScrollAnimator = Add<Animator>("Scroll", g.transform);
        g.Result_lbl = Add<Text>("Result", g.transform);
        g.Scores_lbl = Label("Score", g.transform).GetComponent<Text>();
        g.correctSound = new AudioClip { name = "right" };
        g.errorSound = new AudioClip { name = "wrong" };
        g.FishSpeed = speed;
        Set(g, "audioSource", g.GetComponent<AudioSource>());
        buttons = new[] { Label("Cod", root.transform), Label("Pike", root.transform) };
        game = Set(root.GetComponent<FishGameBehaviour>(), "fishGuesser", g);
        foreach (Transform t in g.transform)
            t.gameObject.SetActive(true);
        g.gameObject.SetActive(true);
        root.SetActive(true);
        Frames(2);
        Assert.False(g.gameObject.activeSelf);

        // The opening animation shows it again (a new game) and starts it.
        Open(root.GetComponent<Animator>());
        g.gameObject.SetActive(true);
        game.SetOpen();
        game.StartGame();
        return g;
    }

    /// <summary>
    /// Exactly one fish instance must be active; Single throws if none or both are.
    /// </summary>
    private static GameObject Current(GuessFish g) => g.FishesInstances.Single(f => f.activeSelf);

    [Fact]
    public void FishGameScoresRoundsSpeedsUpAndEnds()
    {
        var g = FishGame(out var game, out var buttons);
        var seen = new string[6];
        // Each round waits one second, checks the fish position and scroll speed, then guesses
        // right. The score rises by 10 a round, from 10 to 60, and the chosen button turns green.
        for (int i = 0; i < 6; i++)
        {
            Frame(1f);
            // 495 and 485 are 520 minus 25 and minus 35, taking 520 as the start position the stop
            // test asserts. From the fifth round the fish therefore moves 10 units a second
            // faster, while the scroll speed steps from .45 to .6 after two rounds.
            Assert.Equal(i < 4 ? 495f : 485f, g.AbstractFish.anchoredPosition.x, 3);
            Assert.Equal(i < 2 ? .45f : .6f, g.ScrollAnimator.GetFloat("Speed"));
            seen[i] = Current(g).name;
            var button = buttons.First(b => b.fishName == seen[i]);
            g.TryGuess(button.gameObject);
            Assert.Equal($"{i * 10 + 10}", g.Scores_lbl.text);
            Assert.Equal(Green, button.GetComponent<Text>().color);
        }
        // Within each pair of rounds the fish must change, so in rounds 0 and 1, 2 and 3, 4 and 5
        // the same fish is not shown twice in a row.
        Assert.All(new[] { 0, 2, 4 }, r => Assert.NotEqual(seen[r], seen[r + 1]));
        Assert.Contains("PlayOneShot right", Logs);
        Assert.Equal("60", g.Result_lbl.text);
        var anim = game.GetComponent<Animator>();
        Assert.True(anim.GetBool("Ended"));

        // Escape after the end must set Close on the game's animator; SetClosed must then return
        // the panel to the open state.
        Press(KeyCode.Escape);
        Frame();
        Assert.True(anim.GetBool("Close"));
        game.SetClosed();
        Assert.Equal(ContentController.ContentState.open, panel.GetState());
    }

    [Fact]
    public void FishWrongGuessAndMissedFishCostUntilStopped()
    {
        var g = FishGame(out var game, out var buttons, 520);
        // A wrong guess costs 10, turns that button and the score label red and plays the wrong
        // clip. The same fish stays in place.
        var wrong = buttons.First(b => b.fishName != Current(g).name);
        g.TryGuess(wrong.gameObject);
        Assert.Equal("-10", g.Scores_lbl.text);
        Assert.Equal(Red, wrong.GetComponent<Text>().color);
        Assert.Equal(Red, g.Scores_lbl.color);
        Assert.Contains("PlayOneShot wrong", Logs);
        Assert.Equal(wrong.fishName, Current(g).name);

        // Three more seconds at speed 520 must cost exactly one more 10, for a fish that got past.
        Frames(3, 1f);
        Assert.Equal("-20", g.Scores_lbl.text);

        // After the stop, the fish must be back at 520 and stay there through two more seconds of
        // frames.
        game.StopGame();
        Assert.True(game.GetComponent<Animator>().GetBool("Stop"));
        g.StopGame();
        Frames(2, 1f);
        Assert.Equal(520f, g.AbstractFish.anchoredPosition.x);
    }

    private PhoneHandler Phone(out AudioSource sauce)
    {
        // Two audio sources: the first is set as sauce, the one the ringing and call play on, and
        // the second as sauceClicks. Each clip is named after the field it fills, so the logs and
        // clip checks can name it. Starting the call must loop the ringing, and two seconds of
        // frames must vibrate at least twice.
        var go = Make("Phone", null, typeof(Animator), typeof(PhoneHandler), typeof(AudioSource), typeof(AudioSource));
        var phone = go.GetComponent<PhoneHandler>();
        var a = go.GetComponents<AudioSource>();
        Set(phone, "sauce", sauce = a[0]);
        Set(phone, "sauceClicks", a[1]);
        foreach (var clip in new[] { "ringing", "pickUp", "hangUp", "uzruna" })
            Set(phone, clip, new AudioClip { name = clip });
        go.SetActive(true);
        Open(go.GetComponent<Animator>());
        phone.StartCall();
        Assert.Equal("ringing", sauce.clip.name);
        Assert.True(sauce.isPlaying && sauce.loop);
        Frames(20, .1f);
        Assert.True(VibrateCount >= 2);
        return phone;
    }

    [Fact]
    public void PhoneRingsAnswersAndHangsUp()
    {
        var phone = Phone(out var sauce);
        var anim = phone.GetComponent<Animator>();
        // While the call is showing, Escape must set Close on its animator.
        phone.SetOpen();
        Press(KeyCode.Escape);
        Frame(.1f);
        Assert.True(anim.GetBool("Close"));

        // Answering must stop the vibration, play pickUp and switch the main source to uzruna,
        // whose volume fades in: between .1 and .9 after 0.2 s, and full after 2.2 s.
        phone.Answer();
        int rang = VibrateCount;
        Assert.True(anim.GetBool("Answer"));
        Assert.Contains("PlayOneShot pickUp", Logs);
        Assert.Equal("uzruna", sauce.clip.name);
        Frames(2, .1f);
        Assert.InRange(sauce.volume, .1f, .9f);
        Frames(20, .1f);
        Assert.True(sauce.volume >= 1f && sauce.isPlaying);
        Assert.Equal(rang, VibrateCount);

        // Hanging up after an answer plays hangUp and reopens the panel at once. The call sound
        // keeps playing for up to a second before it stops.
        phone.Deny();
        Assert.Contains("PlayOneShot hangUp", Logs);
        Assert.Equal(ContentController.ContentState.open, panel.GetState());
        Assert.True(sauce.isPlaying);
        Frames(10, .1f);
        Assert.False(sauce.isPlaying);
    }

    [Fact]
    public void PhoneDenyWithoutPickUpStopsAtOnce()
    {
        var phone = Phone(out var sauce);
        // Denying while still ringing stops the sound at once, plays no hangUp and ends the
        // vibration.
        phone.Deny();
        int rang = VibrateCount;
        Assert.False(sauce.isPlaying);
        Assert.DoesNotContain("PlayOneShot hangUp", Logs);
        Assert.Equal(ContentController.ContentState.open, panel.GetState());
        Frames(20, .1f);
        Assert.Equal(rang, VibrateCount);
    }

    private int ShutDownAt(TimeSpan t)
    {
        // Arms the shut-down for time t with a one-second check, then runs three one-second
        // frames. It returns the saved HasShutDown flag, which SetPaths reloads from disk.
        var s = Add<ApplicationShutDownAtTime>("ShutDown", null);
        Set(s, "shutDown_hours", t.Hours);
        Set(s, "shutDown_minutes", t.Minutes);
        Set(s, "shutDown_seconds", t.Seconds);
        Set(s, "checkInterval", 1f);
        s.gameObject.SetActive(true);
        Frames(3, 1f);
        SetPaths(dataPath, dataPath); // reads saved prefs back
        return PlayerPrefs.GetInt("HasShutDown");
    }

    // The time set is halfway from midnight to now or from now to midnight.
    [Fact]
    public void ShutDownQuitsOncePastTime()
    {
        // Half the time since midnight lies earlier today; at 14:00 it is 07:00. So the app must
        // quit once and store HasShutDown as 1.
        Assert.Equal(1, ShutDownAt(TimeSpan.FromTicks(DateTime.Now.TimeOfDay.Ticks / 2)));
        Assert.Equal(1, QuitCount);
    }

    [Fact]
    public void ShutDownReArmsBeforeTime()
    {
        PlayerPrefs.SetInt("HasShutDown", 1);
        var now = DateTime.Now.TimeOfDay;
        // Halfway from now to midnight lies later today; at 14:00 it is 19:00. So a flag left at 1
        // must be reset to 0, and no quit happens.
        Assert.Equal(0, ShutDownAt(now + (TimeSpan.FromDays(1) - now) / 2));
        Assert.Equal(0, QuitCount);
    }
}
