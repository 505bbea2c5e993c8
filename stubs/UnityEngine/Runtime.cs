/*
 * Stand-in for the game engine's runtime services (Time, Screen, Input, Camera, Application,
 * PlayerPrefs, Debug, SystemInfo, Handheld, Resources, SceneManager), written for this project from
 * how its scripts call them, and EngineHost: the host hooks that the engine's editor and devices
 * would give (run frames, press keys, touches, clicks, drags, screen, gyroscope, paths, prefabs,
 * serialized fields).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static readonly List<string> Logs = new List<string>();
        public static int QuitCount { get; internal set; }
        public static int VibrateCount { get; internal set; }

        public static void Frame(float deltaTime = 1f / 30f) => PlayerLoop.Frame(deltaTime);

        public static void Frames(int count, float deltaTime = 1f / 30f)
        {
            for (int i = 0; i < count; i++)
                PlayerLoop.Frame(deltaTime);
        }

        // Runs frames until the condition holds (giving threads and sockets a moment between frames).
        public static bool RunUntil(Func<bool> condition, int maxFrames = 900, float deltaTime = 1f / 30f)
        {
            for (int i = 0; i < maxFrames && !condition(); i++)
            {
                PlayerLoop.Frame(deltaTime);
                Thread.Sleep(1);
            }
            return condition();
        }

        public static void Press(KeyCode key) => Input.keysDown.Add(key);
        public static void SetTouches(params Touch[] touches) => Input.touches = touches;

        public static void SetMouse(Vector3 position, bool held)
        {
            Input.mousePosition = position;
            Input.mouseHeld = held;
        }

        // Sends OnMouseDown at the start of the next frame, as the engine does for a tapped collider.
        public static void Click(GameObject target)
        {
            PlayerLoop.beforeFrame.Add(() =>
            {
                var collider = target.GetComponent<Collider2D>();
                if (PlayerLoop.Live(target) && collider != null && collider.enabled)
                    foreach (var b in target.GetComponents<MonoBehaviour>().Where(b => b.running))
                        PlayerLoop.Send(b, "OnMouseDown");
            });
        }

        // Delivers a pointer event to the target's handlers at the start of the next frame.
        public static void Drag(GameObject target, Vector2 delta, Vector2 position = default) =>
            Pointer<IDragHandler>(target, (h, e) => h.OnDrag(e), delta, position);

        public static void PointerDown(GameObject target) => Pointer<IPointerDownHandler>(target, (h, e) => h.OnPointerDown(e), default, default);
        public static void PointerUp(GameObject target) => Pointer<IPointerUpHandler>(target, (h, e) => h.OnPointerUp(e), default, default);

        private static void Pointer<T>(GameObject target, Action<T, PointerEventData> send, Vector2 delta, Vector2 position)
        {
            PlayerLoop.beforeFrame.Add(() =>
            {
                foreach (var handler in target.GetComponents<T>())
                    send(handler, new PointerEventData(null) { delta = delta, position = position });
            });
        }

        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        public static void SetGyro(bool supported, Vector3 rotationRate)
        {
            SystemInfo.supportsGyroscope = supported;
            Input.gyro.rotationRateUnbiased = rotationRate;
        }

        public static void SetPaths(string persistentDataPath, string streamingAssetsPath)
        {
            Application.persistentDataPath = persistentDataPath;
            Application.streamingAssetsPath = streamingAssetsPath;
            PlayerPrefs.values = null;
        }

        // Sets a serialized field (private or inherited too), as loading a scene does; a string names an enum value.
        public static void SetField(object target, string field, object value)
        {
            var f = Field(target.GetType(), field);
            f.SetValue(target, f.FieldType.IsEnum && value is string s ? Enum.Parse(f.FieldType, s) : value);
        }

        public static object GetField(object target, string field) => Field(target.GetType(), field).GetValue(target);

        private static FieldInfo Field(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var f = t.GetField(name, flags) ?? t.GetField("<" + name + ">k__BackingField", flags);
                if (f != null)
                    return f;
            }
            throw new MissingFieldException(type.Name, name);
        }

        // An active object kept out of the scene: it never runs, and Instantiate copies it into the scene.
        public static void MarkPrefab(GameObject go) => go.prefab = true;

        // Clears the scene and the engine's state, for the next test.
        public static void Reset()
        {
            PlayerLoop.Reset();
            Input.EndFrame();
            Logs.Clear();
            QuitCount = VibrateCount = 0;
            PlayerPrefs.values = null;
            SceneManager.sceneLoaded = null;
            Application.targetFrameRate = -1;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum ScreenOrientation
    {
        Portrait,
        LandscapeLeft,
        AutoRotation
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static ScreenOrientation orientation { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; }
        public static bool autorotateToLandscapeRight { get; set; }
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
    }

    /// <summary>
    /// Only these keys exist, numbered from zero, unlike Unity's KeyCode, which has many more keys
    /// and numbers them by key code (Escape is 27).
    /// </summary>
    public enum KeyCode
    {
        Escape, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Q, W, E, Keypad8
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
    }

    public sealed class Gyroscope
    {
        public bool enabled { get; set; }
        public Vector3 rotationRateUnbiased { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static Touch[] touches = new Touch[0];
        internal static bool mouseHeld;

        public static Vector3 mousePosition { get; internal set; }
        public static Gyroscope gyro { get; } = new Gyroscope();
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        /// <summary>
        /// Only button 0 can read as held; Unity also reports the right and middle buttons.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && mouseHeld;

        internal static void EndFrame()
        {
            keysDown.Clear();
            touches = new Touch[0];
            mouseHeld = false;
        }
    }

    public static class SystemInfo
    {
        public static bool supportsGyroscope { get; internal set; }
    }

    public static class Handheld
    {
        /// <summary>
        /// Only the count rises, unlike Unity's Handheld.Vibrate, which vibrates the device.
        /// </summary>
        public static void Vibrate() => EngineHost.VibrateCount++;
    }

    public static class Resources
    {
        /// <summary>
        /// Nothing is unloaded and the operation is done at once, unlike Unity, which frees unused
        /// assets and finishes later.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };
    }

    public static class Application
    {
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "engine-persistent");
        public static string streamingAssetsPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "engine-streaming");
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Nothing shuts down and PlayerPrefs are not written here: the count rises and each live
        /// object's behaviours get OnApplicationQuit. A Unity player exits and saves PlayerPrefs on
        /// quit.
        /// </summary>
        public static void Quit()
        {
            EngineHost.QuitCount++;
            foreach (var b in PlayerLoop.LiveObjects().SelectMany(g => g.GetComponents<MonoBehaviour>()))
                PlayerLoop.Send(b, "OnApplicationQuit");
        }
    }

    // Kept in a file under persistentDataPath on Save, read back on first use.
    public static class PlayerPrefs
    {
        /// <summary>
        /// Only int values are kept, as tab-separated lines in one text file that is read on first
        /// use. Unity also stores floats and strings and keeps them in a platform store such as the
        /// Windows registry.
        /// </summary>
        internal static Dictionary<string, int> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        private static Dictionary<string, int> Values
        {
            get
            {
                if (values == null)
                    values = File.Exists(FilePath)
                        ? File.ReadAllLines(FilePath).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => int.Parse(p[1]))
                        : new Dictionary<string, int>();
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key) => Values.TryGetValue(key, out var v) ? v : 0;
        public static void SetInt(string key, int value) => Values[key] = value;

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "\t" + p.Value));
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Always false here, whereas in the Unity editor and in development builds it is true.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);

        private static void Write(string prefix, object message)
        {
            lock (EngineHost.Logs)
                EngineHost.Logs.Add(prefix + message);
            Console.WriteLine(prefix + message);
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>
        /// Whether the Camera component is enabled is not checked, unlike Unity, which returns the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main =>
            PlayerLoop.LiveObjects().Where(g => g.tag == "MainCamera").Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null);

        private float HalfHeight(float depth) => Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * depth;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(local.z);
            return new Vector3((local.x / (h * aspect) + 1f) / 2f * Screen.width, (local.y / h + 1f) / 2f * Screen.height, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float h = HalfHeight(position.z);
            var local = new Vector3((position.x / Screen.width * 2f - 1f) * h * aspect, (position.y / Screen.height * 2f - 1f) * h, position.z);
            return transform.position + transform.rotation * local;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // The load completes at the start of the next frame: a Single load drops every object that is
        // not kept by DontDestroyOnLoad, then sceneLoaded is raised.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            PlayerLoop.beforeFrame.Add(() =>
            {
                if (mode == LoadSceneMode.Single)
                    foreach (var go in PlayerLoop.objects.Where(g => g.transform.parent == null && !g.persistent && !g.prefab).ToList())
                        PlayerLoop.DestroyNow(go);
                op.isDone = true;
                sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
            });
            return op;
        }
    }
}
