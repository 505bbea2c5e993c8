/*
 * Checks the basic building blocks on simulated frames. One test fades a button's text color from
 * red back to its default. Another shuffles a list in place, and a third parses a content JSON
 * into a DataHolder. The last has a LocationLoader read a locations file from the persistent data
 * folder and broadcast one config event. Each test builds objects with the SceneTest helpers, sets
 * private fields by name, then activates them so their start-up code runs on the next frame.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Overly.Data;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Overly.Tests
{
    public class FoundationTests : SceneTest
    {
        [Fact]
        public void AnimatedTextButtonRedFadesBackToDefault()
        {
            var go = Make("Score", null, typeof(AnimatedTextButton));
            var button = go.GetComponent<AnimatedTextButton>();
            button.RedColor = new Color(1, 0, 0, 1);
            button.DefaultColor = Color.white;
            go.SetActive(true);
            EngineHost.Frame();

            // Red starts the fade from RedColor toward white, so the green channel climbs from 0
            // to 1. After 10 frames of 0.05 s (0.5 s) it must lie between 0.3 and 0.7, and after
            // 15 more (1.25 s in all) the color must be exactly white.
            button.Red();
            Assert.Equal(button.RedColor, go.GetComponent<Text>().color);
            EngineHost.Frames(10, 0.05f);
            var halfway = go.GetComponent<Text>().color;
            Assert.True(halfway.g > 0.3f && halfway.g < 0.7f);
            EngineHost.Frames(15, 0.05f);
            Assert.Equal(Color.white, go.GetComponent<Text>().color);
        }

        [Fact]
        public void RandomizeKeepsTheSameItems()
        {
            // Randomize must return the very list it was called on, and sorting it back must give
            // 0 to 19, so no item is lost or duplicated by the shuffle.
            var list = Enumerable.Range(0, 20).ToList();
            var same = list.Randomize();
            Assert.Same(list, same);
            Assert.Equal(Enumerable.Range(0, 20), list.OrderBy(x => x));
        }

        /// <summary>
        /// Two gallery items and two tagged texts, each with LV, ENG and RUS strings; interractType
        /// 2 is expected to map to InterractiveVariants.fishGame.
        /// </summary>
        public const string Content = @"{
            ""mainImage"": ""http://x/a.png"",
            ""galleryList"": [ { ""path"": ""http://x/a.png"", ""LV"": ""A lv"", ""ENG"": ""A eng"", ""RUS"": ""A rus"" },
                               { ""path"": ""http://x/b.png"", ""LV"": ""B lv"", ""ENG"": ""B eng"", ""RUS"": ""B rus"" } ],
            ""attachedTexts"": [ { ""tag"": ""$title$"", ""LV"": ""Virsraksts"", ""ENG"": ""Title"", ""RUS"": ""Заголовок"" },
                                 { ""tag"": ""$text$"", ""LV"": ""Sveiki ${Name}"", ""ENG"": ""Hello ${Name}"", ""RUS"": ""Привет ${Name}"" } ],
            ""arVideos"": [ { ""name"": ""ar"", ""path"": ""http://x/ar.mp4"" } ],
            ""videoPaths"": [ ""http://x/v.mp4"" ],
            ""interractType"": 2 }";

        [Fact]
        public void DataHolderLoadsAContentJson()
        {
            var holder = DataHolder.LoadFromJson(Content);

            Assert.Equal("http://x/a.png", holder.GetMainImage());
            Assert.Equal(new[] { "http://x/a.png", "http://x/b.png" }, holder.GetGalleryArray().Select(i => i.toUseImage));
            Assert.Equal("B eng", holder.galleryList[1].caption.Find(c => c.localeName == "ENG").heldText);
            var text = holder.GetTexts().Find(t => t.tag == "$text$");
            // The ${Name} placeholder must come back unchanged in every locale, so loading leaves
            // it for later code to fill.
            Assert.Equal(new[] { "Sveiki ${Name}", "Hello ${Name}", "Привет ${Name}" }, text.textHolder.Select(t => t.heldText));
            Assert.Equal("http://x/ar.mp4", holder.arVideos.Single().path);
            Assert.Equal(new[] { "http://x/v.mp4" }, holder.GetVideoPaths());
            Assert.Equal(InterractiveVariants.fishGame, holder.GetInterractType());
        }

        /// <summary>
        /// Two locations: the first uuid is upper case and the second has a fractional range of
        /// 2.4, and the loader test checks how both are stored.
        /// </summary>
        public const string Locations = @"[
            { ""uuid"": ""0xAAA"", ""quaternion"": { ""x"": 0, ""y"": 0.7071, ""z"": 0, ""w"": 0.7071 }, ""contentType"": ""1101"",
              ""pictureName"": ""hall"", ""attachedURL"": ""http://x/a.json"", ""range"": 3, ""blipPosition"": { ""x"": 1, ""y"": 2, ""z"": 3 } },
            { ""uuid"": ""0xbbb"", ""quaternion"": { ""x"": 0, ""y"": 0, ""z"": 0, ""w"": 1 }, ""contentType"": ""0100"",
              ""pictureName"": ""yard"", ""attachedURL"": ""http://x/b.json"", ""range"": 2.4, ""blipPosition"": { ""x"": 0, ""y"": 0, ""z"": 1 } } ]";

        [Fact]
        public void LocationLoaderLoadsAPersistentFileAndBroadcastsLoadedFile()
        {
            File.WriteAllText(Path.Combine(dataPath, "locations.json"), Locations);
            var loader = Make("Loader", null, typeof(LocationLoader)).GetComponent<LocationLoader>();
            // $PERSISTENT must resolve to dataPath, where the file was just written.
            Set(loader, "path", "$PERSISTENT/locations.json");
            Set(loader, "eventer", new EventPicker { channel = eventChannels.configChannel, configEvent = configChannelEvents.loadedFile });
            Set(loader, "extension", "file");
            Set(loader, "LoadAtStartUp", true);
            int loaded = 0;
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.loadedFile, e => loaded++);

            loader.gameObject.SetActive(true);
            // Three frames give the loader its start-up load, and the listener must have seen
            // exactly one loadedFile event.
            EngineHost.Frames(3);

            Assert.Equal(1, loaded);
            // Keys come back lower-cased and in file order. A range of 3 stays 3, but 2.4 comes
            // back as a detection range of 2, so only whole numbers are kept.
            Assert.Equal(new[] { "0xaaa", "0xbbb" }, loader.GetObjects().Keys);
            var a = loader.GetObject("0xaaa");
            Assert.Equal("hall", a.pictureName);
            Assert.Equal(new Vector3(1, 2, 3), a.blipPosition);
            Assert.Equal(3f, a.detectionRange);
            Assert.Equal(2f, loader.GetObject("0xbbb").detectionRange);
        }
    }
}
