/*
 * Stand-in for the game engine's math value types (Vector2/3/4, Quaternion, Color, Mathf, Rect,
 * Keyframe, AnimationCurve, Random), written for this project from how its scripts call them.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp(t, 0, 1);

        // Critically damped spring towards target; change per call limited to maxSpeed * smoothTime.
        public static Vector2 SmoothDamp(Vector2 current, Vector2 target, ref Vector2 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = MathF.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime, k = omega * deltaTime, e = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
            Vector2 change = current - target;
            float maxChange = maxSpeed * smoothTime, m = change.magnitude;
            if (m > maxChange)
                change = change * (maxChange / m);
            Vector2 temp = (currentVelocity + change * omega) * deltaTime;
            currentVelocity = (currentVelocity - temp * omega) * e;
            Vector2 output = current - change + (change + temp) * e, toTarget = target - current, past = output - target;
            if (toTarget.x * past.x + toTarget.y * past.y > 0)
            {
                output = target;
                currentVelocity = zero;
            }
            return output;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && x.Equals(v.x) && y.Equals(v.y);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.x * d.x + d.y * d.y + d.z * d.z < 1e-10f;
        }
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Vector4 Lerp(Vector4 a, Vector4 b, float t)
        {
            t = Mathf.Clamp(t, 0, 1);
            return new Vector4(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t);
        }
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color white => new Color(1, 1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color Lerp(Color a, Color b, float t) => Vector4.Lerp(a, b, t);
        public static bool operator ==(Color c, Color d)
        {
            float dr = c.r - d.r, dg = c.g - d.g, db = c.b - d.b, da = c.a - d.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }
        public static bool operator !=(Color c, Color d) => !(c == d);
        public override bool Equals(object o) => o is Color c && r.Equals(c.r) && g.Equals(c.g) && b.Equals(c.b) && a.Equals(c.a);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float m = MathF.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
            if (m < 1e-6f)
                return identity;
            float h = angle * Mathf.Deg2Rad / 2, s = MathF.Sin(h) / m;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Rotates about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp(t, 0, 1);
            float d = Dot(a, b), sign = d < 0 ? -1 : 1, wa = 1 - t, wb = t;
            d = MathF.Abs(d);
            if (d < 0.9995f)
            {
                float th = MathF.Acos(d), sn = MathF.Sin(th);
                wa = MathF.Sin((1 - t) * th) / sn;
                wb = MathF.Sin(t * th) / sn;
            }
            wb *= sign;
            var r = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
            float n = MathF.Sqrt(Dot(r, r));
            return n > 0 ? new Quaternion(r.x / n, r.y / n, r.z / n, r.w / n) : r;
        }

        // Degrees in 0..360 for the Z, X, Y order of Euler.
        public Vector3 eulerAngles
        {
            get
            {
                float n = Dot(this, this), sx = n > 0 ? Mathf.Clamp(2 * (w * x - y * z) / n, -1, 1) : 0, ey, ez = 0;
                if (MathF.Abs(sx) > 0.99999f)
                    ey = MathF.Atan2(2 * (w * y - x * z), w * w + x * x - y * y - z * z);
                else
                {
                    ey = MathF.Atan2(2 * (x * z + w * y), w * w - x * x - y * y + z * z);
                    ez = MathF.Atan2(2 * (x * y + w * z), w * w - x * x + y * y - z * z);
                }
                return new Vector3(Mathf.Repeat(MathF.Asin(sx) * Mathf.Rad2Deg, 360), Mathf.Repeat(ey * Mathf.Rad2Deg, 360), Mathf.Repeat(ez * Mathf.Rad2Deg, 360));
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float tx = 2 * (q.y * v.z - q.z * v.y), ty = 2 * (q.z * v.x - q.x * v.z), tz = 2 * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + q.y * tz - q.z * ty, v.y + q.w * ty + q.z * tx - q.x * tz, v.z + q.w * tz + q.x * ty - q.y * tx);
        }

        // Equal when they give the same rotation (q and -q included).
        public static bool operator ==(Quaternion a, Quaternion b) => MathF.Abs(Dot(a, b)) > 0.999999f;
        /// <summary>
        /// Unity's own == compares the plain dot product with 0.999999, so there q and -q count as
        /// different rotations; with the absolute value taken in == above, both operators here
        /// treat them as the same rotation.
        /// </summary>
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object o) => o is Quaternion q && x.Equals(q.x) && y.Equals(q.y) && z.Equals(q.z) && w.Equals(q.w);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp((v - a) / (b - a), 0, 1) : 0;
        internal static float Repeat(float v, float length) => Clamp(v - MathF.Floor(v / length) * length, 0, length);

        public static float LerpAngle(float a, float b, float t)
        {
            float d = Repeat(b - a, 360);
            return a + (d > 180 ? d - 360 : d) * Clamp(t, 0, 1);
        }

        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime)
        {
            var v = new Vector2(currentVelocity, 0);
            float r = Vector2.SmoothDamp(new Vector2(current, 0), new Vector2(target, 0), ref v, smoothTime, float.PositiveInfinity, Time.deltaTime).x;
            currentVelocity = v.x;
            return r;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0, 0) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) =>
            (this.time, this.value, this.inTangent, this.outTangent) = (time, value, inTangent, outTangent);
    }

    [Serializable]
    public class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
        public int length => k.Length;

        public Keyframe[] keys
        {
            get => (Keyframe[])k.Clone();
            set
            {
                k = (Keyframe[])(value ?? Array.Empty<Keyframe>()).Clone();
                Array.Sort(k, (p, q) => p.time.CompareTo(q.time));
            }
        }

        // Cubic Hermite between the neighbouring keys; the end values outside the keys.
        public float Evaluate(float time)
        {
            if (k.Length == 0)
                return 0;
            int i = 0;
            while (i < k.Length && k[i].time <= time)
                i++;
            if (i == 0 || i == k.Length)
                return k[i == 0 ? 0 : i - 1].value;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (3 * s2 - 2 * s3) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        // Uniform over unit quaternions (Shoemake's method).
        public static Quaternion rotation
        {
            get
            {
                float u = rng.NextSingle(), a = 2 * MathF.PI * rng.NextSingle(), b = 2 * MathF.PI * rng.NextSingle();
                float p = MathF.Sqrt(1 - u), q = MathF.Sqrt(u);
                return new Quaternion(p * MathF.Sin(a), p * MathF.Cos(a), q * MathF.Sin(b), q * MathF.Cos(b));
            }
        }
    }
}
