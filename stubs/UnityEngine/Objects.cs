// A stand-in for the Unity engine (not the engine): objects, game objects, components and transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		static int _nextID = 0;
		int _id = --_nextID;
		internal bool _destroyed;
		string _name;

		public virtual string name { get { return _name; } set { _name = value; } }

		public int GetInstanceID () { return _id; }

		/// <summary>As in the engine, a destroyed object compares equal to null.</summary>
		static bool IsNull (Object o) { return ReferenceEquals (o, null) || o._destroyed; }

		public static bool operator == (Object x, Object y) {
			bool xNull = IsNull (x), yNull = IsNull (y);
			if (xNull || yNull) {
				return xNull && yNull;
			}
			return ReferenceEquals (x, y);
		}

		public static bool operator != (Object x, Object y) { return !(x == y); }

		public static implicit operator bool (Object exists) { return !IsNull (exists); }

		public override bool Equals (object other) { return other is Object && this == (Object)other; }
		public override int GetHashCode () { return _id; }
		/// <summary>
		/// Gives just the name; Unity's Object.ToString adds the type in parentheses after it.
		/// </summary>
		public override string ToString () { return name; }

		/// <summary>
		/// A copy of a game object (or of the game object of a component) with its children and copies of
		/// their components: public fields are copied, references into the copied hierarchy point at the copies.
		/// </summary>
		public static Object Instantiate (Object original, Vector3 position, Quaternion rotation) {
			GameObject source = original is Component ? ((Component)original).gameObject : original as GameObject;
			// A null original, or a component with no game object, yields null here; Unity's
			// Instantiate throws an ArgumentException for a null original.
			if (source == null) {
				return null;
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object> ();
			GameObject copy = CopyHierarchy (source, null, map);
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			foreach (KeyValuePair<Object, Object> pair in map) {
				if (pair.Key is Component && !(pair.Key is Transform)) {
					CopyFields ((Component)pair.Key, (Component)pair.Value, map);
				}
			}
			Engine.Activate (copy);
			return original is Component ? map[original] : copy;
		}

		static GameObject CopyHierarchy (GameObject source, Transform parent, Dictionary<Object, Object> map) {
			GameObject copy = new GameObject (parent == null ? source.name + "(Clone)" : source.name);
			copy.tag = source.tag;
			copy.layer = source.layer;
			copy._activeSelf = source._activeSelf;
			copy.transform._parent = parent;
			if (parent != null) {
				parent._children.Add (copy.transform);
			}
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			map[source] = copy;
			map[source.transform] = copy.transform;
			foreach (Component c in source._components) {
				if (!(c is Transform)) {
					Component cc = (Component)Activator.CreateInstance (c.GetType ());
					copy.Attach (cc);
					map[c] = cc;
				}
			}
			foreach (Transform child in source.transform._children) {
				CopyHierarchy (child.gameObject, copy.transform, map);
			}
			return copy;
		}

		static void CopyFields (Component from, Component to, Dictionary<Object, Object> map) {
			for (Type t = from.GetType (); t != typeof (MonoBehaviour) && t != typeof (Component) && t != null; t = t.BaseType) {
				// Only public instance fields are copied; Unity copies serialized fields instead,
				// which include private ones marked SerializeField.
				foreach (FieldInfo f in t.GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) {
					f.SetValue (to, CopyValue (f.GetValue (from), map));
				}
			}
			if (from is Behaviour) {
				((Behaviour)to).enabled = ((Behaviour)from).enabled;
			}
		}

		static object CopyValue (object value, Dictionary<Object, Object> map) {
			Object o = value as Object;
			if (o != null && map.ContainsKey (o)) {
				return map[o];
			}
			if (value is Array) {
				Array a = (Array)((Array)value).Clone ();
				for (int i = 0; i < a.Length; i++) {
					a.SetValue (CopyValue (a.GetValue (i), map), i);
				}
				return a;
			}
			if (value is IList && value.GetType ().IsGenericType) {
				IList list = (IList)Activator.CreateInstance (value.GetType ());
				foreach (object item in (IList)value) {
					list.Add (CopyValue (item, map));
				}
				return list;
			}
			// Any other reference, such as an instance of a plain serializable class, is shared
			// between original and copy here, whereas Unity gives the copy its own instance of a
			// serializable class.
			return value;
		}

		/// <summary>Destroys a game object with its children, or a component, at the end of the frame.</summary>
		public static void Destroy (Object obj) {
			Engine.Destroy (obj);
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> _components = new List<Component> ();
		internal bool _activeSelf = true;
		Transform _transform;

		public string tag = "Untagged";
		public int layer;

		public GameObject (string name) {
			this.name = name;
			_transform = new Transform ();
			Attach (_transform);
			Engine.Register (this);
		}

		public Transform transform { get { return _transform; } }

		public bool activeSelf { get { return _activeSelf; } }

		public bool activeInHierarchy {
			get {
				for (Transform t = _transform; t != null; t = t._parent) {
					if (!t.gameObject._activeSelf) {
						return false;
					}
				}
				return !_destroyed;
			}
		}

		public void SetActive (bool value) {
			if (_activeSelf == value) {
				return;
			}
			MonoBehaviour[] scripts = GetComponentsInChildren<MonoBehaviour> (true);
			bool[] wasActive = new bool[scripts.Length];
			for (int i = 0; i < scripts.Length; i++) {
				wasActive[i] = scripts[i].gameObject.activeInHierarchy;
			}
			_activeSelf = value;
			Engine.ActiveChanged (scripts, wasActive);
		}

		public bool CompareTag (string tag) { return this.tag == tag; }

		internal void Attach (Component c) {
			c._gameObject = this;
			_components.Add (c);
		}

		public T AddComponent<T> () where T : Component, new() {
			T c = new T ();
			Attach (c);
			Engine.Added (c);
			return c;
		}

		public T GetComponent<T> () { return (T)(object)GetComponent (typeof (T)); }

		public Component GetComponent (Type type) {
			foreach (Component c in _components) {
				if (!c._destroyed && type.IsInstanceOfType (c)) {
					return c;
				}
			}
			return null;
		}

		public T[] GetComponentsInChildren<T> (bool includeInactive) {
			List<T> found = new List<T> ();
			Collect (this, typeof (T), includeInactive, found);
			return found.ToArray ();
		}

		static void Collect<T> (GameObject go, Type type, bool includeInactive, List<T> found) {
			if (!includeInactive && !go.activeInHierarchy) {
				return;
			}
			foreach (Component c in go._components) {
				if (!c._destroyed && type.IsInstanceOfType (c)) {
					found.Add ((T)(object)c);
				}
			}
			foreach (Transform child in go.transform._children) {
				Collect (child.gameObject, type, includeInactive, found);
			}
		}

		public T GetComponentInChildren<T> () {
			T[] all = GetComponentsInChildren<T> (false);
			return all.Length > 0 ? all[0] : default (T);
		}

		public static GameObject Find (string name) {
			foreach (GameObject go in Engine.Objects) {
				if (go.name == name && go.activeInHierarchy) {
					return go;
				}
			}
			return null;
		}

		/// <summary>
		/// A tag that no object uses gives an empty array here; Unity throws when the tag is not
		/// defined in the project.
		/// </summary>
		public static GameObject[] FindGameObjectsWithTag (string tag) {
			List<GameObject> found = new List<GameObject> ();
			foreach (GameObject go in Engine.Objects) {
				if (go.tag == tag && go.activeInHierarchy) {
					found.Add (go);
				}
			}
			return found.ToArray ();
		}
	}

	public class Component : Object
	{
		internal GameObject _gameObject;

		public GameObject gameObject { get { return _gameObject; } }
		public Transform transform { get { return _gameObject.transform; } }
		public override string name { get { return _gameObject.name; } set { _gameObject.name = value; } }
		public string tag { get { return _gameObject.tag; } }

		public bool CompareTag (string tag) { return _gameObject.CompareTag (tag); }
		public T GetComponent<T> () { return _gameObject.GetComponent<T> (); }
		public Component GetComponent (Type type) { return _gameObject.GetComponent (type); }
		public T[] GetComponentsInChildren<T> (bool includeInactive) { return _gameObject.GetComponentsInChildren<T> (includeInactive); }
		public T GetComponentInChildren<T> () { return _gameObject.GetComponentInChildren<T> (); }
	}

	public class Behaviour : Component
	{
		bool _enabled = true;

		public bool enabled {
			get { return _enabled; }
			set {
				if (_enabled != value) {
					_enabled = value;
					Engine.EnabledChanged (this);
				}
			}
		}

		public bool isActiveAndEnabled { get { return _enabled && gameObject.activeInHierarchy; } }
	}

	/// <summary>Scripts; the frame loop (Engine) sends them the engine's messages by name.</summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool _awoken, _started;
	}

	/// <summary>A body the physics step moves by its velocity.</summary>
	public class Rigidbody : Component
	{
		public Vector3 velocity;
	}

	public class TextAsset : Object
	{
		readonly string _text;

		public TextAsset (string text) { _text = text; }

		public string text { get { return _text; } }
	}

	public enum Space
	{
		World,
		Self
	}

	/// <summary>Position and rotation, kept relative to the parent; scale is always one.</summary>
	public class Transform : Component
	{
		internal Transform _parent;
		internal readonly List<Transform> _children = new List<Transform> ();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;

		public Transform parent {
			get { return _parent; }
			set {
				Vector3 p = position;
				Quaternion r = rotation;
				if (_parent != null) {
					_parent._children.Remove (this);
				}
				_parent = value;
				if (value != null) {
					value._children.Add (this);
				}
				position = p;
				rotation = r;
			}
		}

		public int childCount { get { return _children.Count; } }

		/// <summary>
		/// An index out of range throws ArgumentOutOfRangeException from the list here; Unity
		/// throws a UnityException instead.
		/// </summary>
		public Transform GetChild (int index) { return _children[index]; }

		public Vector3 position {
			get { return _parent == null ? localPosition : _parent.TransformPoint (localPosition); }
			set { localPosition = _parent == null ? value : _parent.InverseTransformPoint (value); }
		}

		public Quaternion rotation {
			get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
			set { localRotation = _parent == null ? value : Quaternion.Inverse (_parent.rotation) * value; }
		}

		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Vector3 TransformDirection (Vector3 direction) { return rotation * direction; }
		public Vector3 TransformDirection (float x, float y, float z) { return TransformDirection (new Vector3 (x, y, z)); }
		public Vector3 TransformPoint (Vector3 position) { return this.position + rotation * position; }
		public Vector3 InverseTransformDirection (Vector3 direction) { return Quaternion.Inverse (rotation) * direction; }
		public Vector3 InverseTransformPoint (Vector3 position) { return Quaternion.Inverse (rotation) * (position - this.position); }

		public void Translate (float x, float y, float z, Space relativeTo) {
			Vector3 v = new Vector3 (x, y, z);
			position += relativeTo == Space.World ? v : TransformDirection (v);
		}

		public void Rotate (float xAngle, float yAngle, float zAngle) {
			localRotation = localRotation * Quaternion.Euler (xAngle, yAngle, zAngle);
		}

		public void LookAt (Vector3 worldPosition) {
			Vector3 d = worldPosition - position;
			if (d != Vector3.zero) {
				rotation = Quaternion.LookRotation (d, Vector3.up);
			}
		}
	}
}
