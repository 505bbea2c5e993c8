using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Overly.Tests
{
    /// <summary>
    /// Base of the tests: a fresh engine, event system and radio, with persistentDataPath and
    /// streamingAssetsPath in a folder of its own; scenes are built in code as the host would.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly string dataPath = Path.Combine(Path.GetTempPath(), "overly-tests-" + Guid.NewGuid().ToString("N"));

        protected SceneTest()
        {
            EngineHost.Reset();
            BeaconRadio.Reset();
            ((System.Collections.IDictionary)typeof(EventHandler).GetField("listeners", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Directory.CreateDirectory(Path.Combine(dataPath, "streaming"));
            EngineHost.SetPaths(dataPath, Path.Combine(dataPath, "streaming"));
            EngineHost.SetScreen(1920, 1080);
            EngineHost.SetGyro(false, Vector3.one * 0f);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(dataPath, true); } catch (IOException) { }
        }

        protected static IEnumerable<string> Errors => EngineHost.Logs.Where(l => l.StartsWith("[Error]"));

        /// <summary>An inactive object with the given components, for fields to be set before activation.</summary>
        protected static GameObject Make(string name, Transform parent = null, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent != null)
                go.transform.SetParent(parent, false);
            foreach (var type in components)
                go.AddComponent(type);
            return go;
        }

        /// <summary>Sets a serialized (possibly private, possibly inherited) field, as the scene would; a string names an enum value.</summary>
        protected static T Set<T>(T target, string field, object value)
        {
            EngineHost.SetField(target, field, value);
            return target;
        }

        protected static object Get(object target, string field) => EngineHost.GetField(target, field);

        protected static AnimationCurve Linear(float duration = 1f) =>
            new AnimationCurve(new Keyframe(0, 0, 1 / duration, 1 / duration), new Keyframe(duration, 1, 1 / duration, 1 / duration));
    }
}
