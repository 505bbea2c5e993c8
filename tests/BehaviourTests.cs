/*
 * Builds small scenes for several behaviours and checks what they do after frames run through
 * EngineHost. Each test creates objects with Make, fills their serialized fields with Set (which
 * returns its target, so calls chain) and reads them back with Get. It then activates the objects
 * and asserts on transforms, UI values, the Errors list or the engine log. The ContextMenu test
 * also reads the clicked field, which the listeners added in Menu write.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Overly.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Overly.Tests
{
    public class BehaviourTests : SceneTest
    {
        /// <summary>
        /// Name of the last menu entry whose UnityEvent fired; each listener added in Menu writes
        /// its own entry name here.
        /// </summary>
        private string clicked;

        /// <summary>
        /// Fills the menu's prefab, pooler and canvas fields, then adds two entries, Share and
        /// Info, to its activityList. The object is activated only after every field and entry is
        /// in place.
        /// </summary>
        private ContextMenu Menu(Transform pooler, GameObject prefab, RectTransform canvas)
        {
            var menu = Make("Exhibit", null, typeof(BoxCollider2D), typeof(ContextMenu)).GetComponent<ContextMenu>();
            Set(Set(Set(menu, "buttonPrefab", prefab), "pooler", pooler), "mainCanvas", canvas);
            foreach (var name in new[] { "Share", "Info" })
            {
                var onClick = new UnityEvent();
                onClick.AddListener(() => clicked = name);
                // ClickObjectHolder is a non-public nested type, so it is found with
                // BindingFlags.NonPublic and built with nonPublic set to true.
                var entry = Activator.CreateInstance(typeof(ContextMenu).GetNestedType("ClickObjectHolder", BindingFlags.NonPublic), true);
                ((IList)Get(menu, "activityList")).Add(Set(Set(Set(entry, "name", name), "onButtonText", name + "!"), "OnClickEvent", onClick));
            }
            menu.gameObject.SetActive(true);
            return menu;
        }

        private static GameObject Prefab()
        {
            var prefab = new GameObject("Button", typeof(Button), typeof(Text));
            EngineHost.MarkPrefab(prefab);
            return prefab;
        }

        [Fact]
        public void ContextMenuShowsItsButtonsAtTheMouseOrLogsWhatIsMissing()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform)).GetComponent<RectTransform>();
            canvas.sizeDelta = new Vector2(800, 600);
            // The first menu has no button prefab and the second has no pooler, so only the third
            // can build a holder; the first two should each log one "not assigned on" error.
            Menu(canvas, null, canvas);
            Menu(null, Prefab(), canvas);
            var menu = Menu(canvas, Prefab(), canvas);
            EngineHost.Frame();
            Assert.Equal(2, Errors.Count(e => e.Contains(" not assigned on")));
            Assert.Equal(1, canvas.childCount);

            var holder = canvas.GetChild(0).gameObject;
            Assert.False(holder.activeSelf);
            // Expected layout: the holder is named Main Holder and has one button per entry in
            // list order, and the Info button's Text shows its onButtonText value, "Info!".
            Assert.Equal(new[] { "Main Holder", "Share", "Info", "Info!" }, new[] { holder.name }.Concat(holder.transform.Cast<Transform>().Select(t => t.name))
                .Append(holder.transform.GetChild(1).GetComponent<Text>().text));

            // On the default 1920x1080 screen and 800x600 canvas, the mouse point (960, 270)
            // scales to (400, 150). The click at x = 0 expects that same position.
            foreach (var x in new[] { 960, 0 })
            {
                EngineHost.SetMouse(new Vector3(x, 270, 0), false);
                EngineHost.Click(menu.gameObject);
                EngineHost.Frame();
                Assert.True(holder.activeSelf);
                Assert.Equal(new Vector2(400, 150), holder.GetComponent<RectTransform>().anchoredPosition);
            }
            // Child 1 is the Info button, so invoking its onClick runs the Info listener.
            holder.transform.GetChild(1).GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Info", clicked);
            menu.CloseMenu();
            Assert.False(holder.activeSelf);
        }

        [Fact]
        public void RotatorsMirrorAndPositionerDoTheirWork()
        {
            var parent = new GameObject("Parent");
            var copy = Make("Copy", null, typeof(RotationCopy));
            Set(copy.GetComponent<RotationCopy>(), "parentToCopy", parent.transform);
            var sphere = Make("Sphere", null, typeof(MeshFilter), typeof(SphereMirror));
            sphere.GetComponent<MeshFilter>().mesh.uv = new[] { new Vector2(0, 0), new Vector2(0.25f, 1) };
            var random = Make("Random", null, typeof(RandomRotate)).GetComponent<RandomRotate>();
            var positioner = Make("Picture", null, typeof(RawImagePositioner)).GetComponent<RawImagePositioner>();
            positioner.uiRekt = new GameObject("Frame", typeof(RectTransform)).GetComponent<RectTransform>();
            positioner.uiRekt.sizeDelta = new Vector2(640, 480);
            foreach (var go in new[] { copy, sphere, random.gameObject, positioner.gameObject })
                go.SetActive(true);

            // Two quarter-second frames move RandomRotate halfway to its target, and four reach
            // it. Four more leave it a quarter of the way from that target to a newly chosen one.
            EngineHost.Frames(2, 0.25f);
            var target = (Quaternion)Get(random, "target");
            Assert.True(random.transform.rotation == Quaternion.Slerp(Quaternion.identity, target, 0.5f));
            EngineHost.Frames(2, 0.25f);
            Assert.True(random.transform.rotation == target);
            EngineHost.Frames(4, 0.25f);
            var next = (Quaternion)Get(random, "target");
            Assert.True(next != target && random.transform.rotation == Quaternion.Slerp(target, next, 0.25f));

            parent.transform.rotation = Quaternion.Euler(0, 90, 0);
            EngineHost.Frame();
            Assert.True(copy.transform.rotation == parent.transform.rotation);
            // Each u is mirrored to 1 − u: 0 becomes 1 and 0.25 becomes 0.75, while v is
            // unchanged.
            Assert.Equal(new[] { new Vector2(1, 0), new Vector2(0.75f, 1) }, sphere.GetComponent<MeshFilter>().mesh.uv);
            Assert.Equal(new Vector2(640, 480), Get(positioner, "parentSize"));
        }

        [Fact]
        public void DataTestLogsItsHolders()
        {
            // The English text has 141 characters, so the expected log keeps 140 of them and adds
            // "...". The empty first video path gives no "Video link" line, and interractType 1 is
            // logged as phoneCall.
            var hall = DataHolder.LoadFromJson("{\"galleryList\":[{\"path\":\"a.png\"}],\"attachedTexts\":[{\"tag\":\"$title$\",\"ENG\":\"" + new string('x', 141) +
                "\"}],\"videoPaths\":[\"\",\"v.mp4\"],\"interractType\":1}");
            hall.name = "Hall";
            // The second holder comes from "{}", so it has no title and no name: it logs "Asset
            // has no title!" and then an empty "Contents of :".
            Set(Make("Test", null, typeof(DataTest)).GetComponent<DataTest>(), "holders", new[] { hall, DataHolder.LoadFromJson("{}") }).gameObject.SetActive(true);
            EngineHost.Frame();

            Assert.Equal(new[] { "Contents of Hall:\nImage nr0: a.png\nText with tag $title$:\nLV: \nENG: " + new string('x', 140) +
                "...\nRUS: \nVideo link: v.mp4\nInterractive content: phoneCall", "Asset has no title!", "Contents of :" },
                EngineHost.Logs.Select(l => Regex.Replace(l, "<[^>]+>", "")));
        }

        [Fact]
        public void TestScriptLogsTheTopChoice()
        {
            Make("Test", null, typeof(TestScript)).SetActive(true);
            EngineHost.Frame();
            // One frame is enough for TestScript to log its top pair.
            Assert.Equal(new[] { "[b, 10]" }, EngineHost.Logs);
        }
    }
}
