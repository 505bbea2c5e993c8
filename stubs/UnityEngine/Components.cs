/*
 * Stand-in for the game engine's rendering, sound and animation components and assets, written for
 * this project. Nothing is drawn or played: each keeps the values that the scripts set and read.
 * Texture2D.LoadImage takes the size from a PNG or JPEG header and fails on other bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        private Material ownMaterial;

        public bool enabled { get; set; } = true;

        public Material material
        {
            get { return ownMaterial ??= new Material(); }
            set { ownMaterial = value; }
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Mesh : Object
    {
        private Vector2[] uvs = new Vector2[0];

        // Hands out a copy, as the engine does; only an assignment changes the mesh.
        public Vector2[] uv
        {
            get { return (Vector2[])uvs.Clone(); }
            set { uvs = (Vector2[])value.Clone(); }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; } = new Mesh();
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24)
                return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
                height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
                return true;
            }
            if (data[0] != 0xFF || data[1] != 0xD8)
                return false;
            for (int i = 2; i + 9 < data.Length && data[i] == 0xFF;)
            {
                int marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    height = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 5));
                    width = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 7));
                    return true;
                }
                i += 2 + BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i + 2));
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture?.name };
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Only writes the clip name to the log, and isPlaying stays as it was; the engine's
        /// PlayOneShot plays the clip alongside whatever the source is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot) => Debug.Log("PlayOneShot " + oneShot?.name);
    }

    // Keeps its parameters; a trigger reads back true through GetBool until ResetTrigger.
    public class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void SetTrigger(string name) => parameters[name] = true;
        public void ResetTrigger(string name) => parameters[name] = false;
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
    }

    public class Collider2D : Behaviour
    {
    }

    public class BoxCollider2D : Collider2D
    {
    }

    public class CanvasGroup : Component
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter
    }

    public class RectOffset
    {
        /// <summary>
        /// All four arguments are ignored and the class keeps no left, right, top or bottom values,
        /// unlike the engine's RectOffset, which stores them and exposes them as properties.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }
}
