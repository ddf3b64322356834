// A stand-in for the Unity engine (not the engine): layers, sphere colliders and ray and overlap queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct LayerMask
	{
		int _mask;

		public int value { get { return _mask; } set { _mask = value; } }

		public static implicit operator int (LayerMask mask) { return mask._mask; }
		public static implicit operator LayerMask (int intVal) { LayerMask m = new LayerMask (); m._mask = intVal; return m; }

		/// <summary>The layer of that name in Engine.LayerNames, or -1.</summary>
		public static int NameToLayer (string layerName) {
			return string.IsNullOrEmpty (layerName) ? -1 : Array.IndexOf (Engine.LayerNames, layerName);
		}

		public static int GetMask (params string[] layerNames) {
			int mask = 0;
			foreach (string n in layerNames) {
				int layer = NameToLayer (n);
				if (layer >= 0) {
					mask |= 1 << layer;
				}
			}
			return mask;
		}
	}

	public struct RaycastHit
	{
		public Vector3 point { get; internal set; }
		public float distance { get; internal set; }
		public Collider collider { get; internal set; }
		public Transform transform { get { return collider == null ? null : collider.transform; } }
	}

	public class Collider : Component
	{
		public bool enabled = true;
	}

	/// <summary>The one collider shape of the stand-in: a sphere around the object's position.</summary>
	public class SphereCollider : Collider
	{
		public float radius = 0.5f;
		public Vector3 center;

		internal Vector3 WorldCenter { get { return transform.TransformPoint (center); } }
	}

	public static class Physics
	{
		static IEnumerable<SphereCollider> Colliders (int layerMask) {
			foreach (GameObject go in Engine.Objects.ToArray ()) {
				if (go.activeInHierarchy && (layerMask & (1 << go.layer)) != 0) {
					foreach (Component c in go._components) {
						SphereCollider s = c as SphereCollider;
						if (s != null && s.enabled && !s._destroyed) {
							yield return s;
						}
					}
				}
			}
		}

		public static Collider[] OverlapSphere (Vector3 position, float radius, int layerMask) {
			List<Collider> found = new List<Collider> ();
			foreach (SphereCollider s in Colliders (layerMask)) {
				if (Vector3.Distance (s.WorldCenter, position) <= radius + s.radius) {
					found.Add (s);
				}
			}
			return found.ToArray ();
		}

		/// <summary>Every sphere that the ray enters within maxDistance, nearest first; a ray that starts inside a sphere does not hit it.</summary>
		public static RaycastHit[] RaycastAll (Vector3 origin, Vector3 direction, float maxDistance, int layerMask) {
			List<RaycastHit> hits = new List<RaycastHit> ();
			Vector3 d = direction.normalized;
			if (d == Vector3.zero) {
				return hits.ToArray ();
			}
			foreach (SphereCollider s in Colliders (layerMask)) {
				Vector3 oc = origin - s.WorldCenter;
				float c = oc.sqrMagnitude - s.radius * s.radius;
				if (c <= 0f) {
					continue;
				}
				float b = Vector3.Dot (oc, d);
				float disc = b * b - c;
				if (b > 0f || disc < 0f) {
					continue;
				}
				float t = -b - (float)Math.Sqrt (disc);
				if (t <= maxDistance) {
					RaycastHit hit = new RaycastHit ();
					hit.point = origin + d * t;
					hit.distance = t;
					hit.collider = s;
					hits.Add (hit);
				}
			}
			// Unity guarantees no order for RaycastAll results, so callers that rely on this sort
			// would behave differently there.
			hits.Sort ((x, y) => x.distance.CompareTo (y.distance));
			return hits.ToArray ();
		}

		public static bool Raycast (Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) {
			RaycastHit[] hits = RaycastAll (origin, direction, maxDistance, layerMask);
			hitInfo = hits.Length > 0 ? hits[0] : new RaycastHit ();
			return hits.Length > 0;
		}

		public static bool Raycast (Vector3 origin, Vector3 direction, float maxDistance, int layerMask) {
			return RaycastAll (origin, direction, maxDistance, layerMask).Length > 0;
		}
	}
}
