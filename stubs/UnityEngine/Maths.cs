// A stand-in for the Unity engine (not the engine): the value types and maths that the scripts use.
// Unity's conventions: left-handed, Y up, forward is +Z, right is +X, angles in degrees.
using System;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;

		public Vector2 (float x, float y) { this.x = x; this.y = y; }

		public static implicit operator Vector3 (Vector2 v) { return new Vector3 (v.x, v.y, 0f); }
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3 (float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

		public static Vector3 zero { get { return new Vector3 (0f, 0f, 0f); } }
		public static Vector3 one { get { return new Vector3 (1f, 1f, 1f); } }
		public static Vector3 up { get { return new Vector3 (0f, 1f, 0f); } }
		public static Vector3 forward { get { return new Vector3 (0f, 0f, 1f); } }
		public static Vector3 right { get { return new Vector3 (1f, 0f, 0f); } }

		public float sqrMagnitude { get { return x * x + y * y + z * z; } }
		public float magnitude { get { return (float)Math.Sqrt (sqrMagnitude); } }

		public Vector3 normalized {
			get {
				float m = magnitude;
				return m > 1E-05f ? this / m : zero;
			}
		}

		public void Set (float newX, float newY, float newZ) { x = newX; y = newY; z = newZ; }

		public void Normalize () { this = normalized; }

		public static float Dot (Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

		public static Vector3 Cross (Vector3 a, Vector3 b) {
			return new Vector3 (a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		}

		public static float Distance (Vector3 a, Vector3 b) { return (a - b).magnitude; }

		/// <summary>The unsigned angle in degrees between two directions.</summary>
		public static float Angle (Vector3 from, Vector3 to) {
			float d = (float)Math.Sqrt (from.sqrMagnitude * to.sqrMagnitude);
			if (d < 1E-15f) {
				return 0f;
			}
			return (float)(Math.Acos (Mathf.Clamp (Dot (from, to) / d, -1f, 1f)) * Mathf.Rad2Deg);
		}

		public static Vector3 Lerp (Vector3 a, Vector3 b, float t) {
			t = Mathf.Clamp01 (t);
			return a + (b - a) * t;
		}

		public static Vector3 Project (Vector3 vector, Vector3 onNormal) {
			float sqr = onNormal.sqrMagnitude;
			return sqr < Mathf.Epsilon ? zero : onNormal * (Dot (vector, onNormal) / sqr);
		}

		public static Vector3 operator + (Vector3 a, Vector3 b) { return new Vector3 (a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3 (a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator - (Vector3 a) { return new Vector3 (-a.x, -a.y, -a.z); }
		public static Vector3 operator * (Vector3 a, float d) { return new Vector3 (a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator * (float d, Vector3 a) { return a * d; }
		public static Vector3 operator / (Vector3 a, float d) { return new Vector3 (a.x / d, a.y / d, a.z / d); }

		// As the engine does: equal when closer than 1e-5.
		public static bool operator == (Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 9.99999944E-11f; }
		public static bool operator != (Vector3 a, Vector3 b) { return !(a == b); }

		public override bool Equals (object other) { return other is Vector3 && this == (Vector3)other; }
		public override int GetHashCode () { return x.GetHashCode () ^ (y.GetHashCode () << 2) ^ (z.GetHashCode () >> 2); }
		public override string ToString () { return string.Format ("({0:F1}, {1:F1}, {2:F1})", x, y, z); }
	}

	public struct Quaternion
	{
		public float x, y, z, w;

		public Quaternion (float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

		public static Quaternion identity { get { return new Quaternion (0f, 0f, 0f, 1f); } }

		public static Quaternion AngleAxis (float angle, Vector3 axis) {
			axis = axis.normalized;
			double half = angle * Mathf.Deg2Rad * 0.5;
			float s = (float)Math.Sin (half);
			return new Quaternion (axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos (half));
		}

		/// <summary>Rotates z degrees around z, then x around x, then y around y, as the engine does.</summary>
		public static Quaternion Euler (float x, float y, float z) {
			return AngleAxis (y, Vector3.up) * AngleAxis (x, Vector3.right) * AngleAxis (z, Vector3.forward);
		}

		/// <summary>The rotation whose forward is the given direction and whose up is as near to up as it can be.</summary>
		public static Quaternion LookRotation (Vector3 forward, Vector3 up) {
			Vector3 f = forward.normalized;
			// A zero forward gives identity silently here; Unity also returns identity but logs
			// that the look rotation viewing vector is zero.
			if (f == Vector3.zero) {
				return identity;
			}
			Vector3 r = Vector3.Cross (up, f);
			if (r.sqrMagnitude < 1E-10f) {
				r = Vector3.Cross (Vector3.forward, f);
			}
			r = r.normalized;
			Vector3 u = Vector3.Cross (f, r);
			// Rotation matrix columns r, u, f to quaternion.
			float m00 = r.x, m01 = u.x, m02 = f.x;
			float m10 = r.y, m11 = u.y, m12 = f.y;
			float m20 = r.z, m21 = u.z, m22 = f.z;
			float trace = m00 + m11 + m22;
			Quaternion q;
			if (trace > 0f) {
				float s = (float)Math.Sqrt (trace + 1f) * 2f;
				q = new Quaternion ((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
			}
			else if (m00 > m11 && m00 > m22) {
				float s = (float)Math.Sqrt (1f + m00 - m11 - m22) * 2f;
				q = new Quaternion (0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
			}
			else if (m11 > m22) {
				float s = (float)Math.Sqrt (1f + m11 - m00 - m22) * 2f;
				q = new Quaternion ((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
			}
			else {
				float s = (float)Math.Sqrt (1f + m22 - m00 - m11) * 2f;
				q = new Quaternion ((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
			}
			return q;
		}

		public static Quaternion LookRotation (Vector3 forward) { return LookRotation (forward, Vector3.up); }

		public static Quaternion Inverse (Quaternion q) { return new Quaternion (-q.x, -q.y, -q.z, q.w); }

		public static Quaternion operator * (Quaternion a, Quaternion b) {
			return new Quaternion (
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		public static Vector3 operator * (Quaternion q, Vector3 v) {
			Vector3 u = new Vector3 (q.x, q.y, q.z);
			Vector3 t = Vector3.Cross (u, v) * 2f;
			return v + t * q.w + Vector3.Cross (u, t);
		}

		public static bool operator == (Quaternion a, Quaternion b) {
			// Math.Abs makes a quaternion equal to its negation here, since both stand for the
			// same rotation; Unity compares the dot product without the absolute value, so q == -q
			// is false there.
			return Math.Abs (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w) > 0.999999f;
		}

		public static bool operator != (Quaternion a, Quaternion b) { return !(a == b); }

		public override bool Equals (object other) { return other is Quaternion && this == (Quaternion)other; }
		public override int GetHashCode () { return x.GetHashCode () ^ y.GetHashCode () ^ z.GetHashCode () ^ w.GetHashCode (); }
	}

	public static class Mathf
	{
		public const float PI = (float)Math.PI;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;
		public const float Infinity = float.PositiveInfinity;
		public static readonly float Epsilon = float.Epsilon;

		public static float Abs (float f) { return Math.Abs (f); }
		public static int Abs (int value) { return Math.Abs (value); }
		public static float Clamp (float value, float min, float max) { return value < min ? min : value > max ? max : value; }
		public static int Clamp (int value, int min, int max) { return value < min ? min : value > max ? max : value; }
		public static float Clamp01 (float value) { return Clamp (value, 0f, 1f); }
		public static float Lerp (float a, float b, float t) { return a + (b - a) * Clamp01 (t); }
		public static float Max (float a, float b) { return a > b ? a : b; }
		public static int Max (int a, int b) { return a > b ? a : b; }
		public static float Min (float a, float b) { return a < b ? a : b; }
		public static int Min (int a, int b) { return a < b ? a : b; }
		public static int RoundToInt (float f) { return (int)Math.Round (f, MidpointRounding.ToEven); }
		public static int FloorToInt (float f) { return (int)Math.Floor (f); }
		public static float Sqrt (float f) { return (float)Math.Sqrt (f); }
		public static float Sin (float f) { return (float)Math.Sin (f); }
		public static float Cos (float f) { return (float)Math.Cos (f); }
		public static float Atan2 (float y, float x) { return (float)Math.Atan2 (y, x); }
		public static float Sign (float f) { return f >= 0f ? 1f : -1f; }
		public static float MoveTowards (float current, float target, float maxDelta) {
			return Math.Abs (target - current) <= maxDelta ? target : current + Sign (target - current) * maxDelta;
		}
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color (float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

		public static Color black { get { return new Color (0f, 0f, 0f); } }
		public static Color blue { get { return new Color (0f, 0f, 1f); } }
		public static Color clear { get { return new Color (0f, 0f, 0f, 0f); } }
		public static Color cyan { get { return new Color (0f, 1f, 1f); } }
		public static Color green { get { return new Color (0f, 1f, 0f); } }
		public static Color grey { get { return new Color (0.5f, 0.5f, 0.5f); } }
		public static Color magenta { get { return new Color (1f, 0f, 1f); } }
		public static Color red { get { return new Color (1f, 0f, 0f); } }
		public static Color white { get { return new Color (1f, 1f, 1f); } }
		public static Color yellow { get { return new Color (1f, 0.92f, 0.016f); } }

		public static Color Lerp (Color a, Color b, float t) {
			t = Mathf.Clamp01 (t);
			return new Color (a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
		}
	}

	/// <summary>The engine's random numbers; the host may seed them with InitState.</summary>
	public static class Random
	{
		static System.Random _random = new System.Random ();

		public static void InitState (int seed) { _random = new System.Random (seed); }

		/// <summary>
		/// NextDouble never returns 1, so value lies in [0, 1) and the float Range below never
		/// returns max; in Unity, value and the float Range include both ends.
		/// </summary>
		public static float value { get { return (float)_random.NextDouble (); } }

		public static float Range (float min, float max) { return min + (max - min) * value; }

		public static int Range (int min, int max) { return max <= min ? min : _random.Next (min, max); }

		public static Vector2 insideUnitCircle {
			get {
				double angle = _random.NextDouble () * 2.0 * Math.PI;
				double r = Math.Sqrt (_random.NextDouble ());
				return new Vector2 ((float)(r * Math.Cos (angle)), (float)(r * Math.Sin (angle)));
			}
		}
	}
}
