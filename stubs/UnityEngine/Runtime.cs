// A stand-in for the Unity engine (not the engine): the frame loop, time, logging, debug drawing,
// application folders and resources. The host builds a scene with GameObjects and runs Engine.Step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; internal set; }
		public static float deltaTime { get; internal set; }
		public static float fixedDeltaTime { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public enum LogType
	{
		Error,
		Assert,
		Warning,
		Log,
		Exception
	}

	public static class Debug
	{
		static void Write (LogType type, object message) {
			string text = message == null ? "Null" : message.ToString ();
			if (Application.logToConsole) {
				Console.WriteLine (type == LogType.Log ? text : type + ": " + text);
			}
			Application.Report (text, type);
		}

		public static void Log (object message) { Write (LogType.Log, message); }
		public static void LogWarning (object message) { Write (LogType.Warning, message); }
		public static void LogError (object message) { Write (LogType.Error, message); }
		public static void DrawLine (Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine (Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawRay (Vector3 start, Vector3 dir, Color color) { }
	}

	/// <summary>Debug drawing in the editor: nothing is drawn outside the engine.</summary>
	public static class Gizmos
	{
		public static Color color { get; set; }
		public static void DrawLine (Vector3 from, Vector3 to) { }
		public static void DrawRay (Vector3 from, Vector3 direction) { }
		public static void DrawSphere (Vector3 center, float radius) { }
		public static void DrawWireSphere (Vector3 center, float radius) { }
	}

	public static class Application
	{
		public delegate void LogCallback (string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		/// <summary>Whether Debug writes to the console (the host may turn it off).</summary>
		public static bool logToConsole = true;

		static string _dataPath = (AppContext.BaseDirectory + "Data").Replace ('\\', '/');
		static string _persistentDataPath = (AppContext.BaseDirectory + "Persistent").Replace ('\\', '/');

		/// <summary>The game's data folder (the engine's Assets folder); the host may point it elsewhere.</summary>
		public static string dataPath {
			get { return _dataPath; }
			set { _dataPath = value; }
		}

		public static string persistentDataPath {
			get {
				Directory.CreateDirectory (_persistentDataPath);
				return _persistentDataPath;
			}
		}

		internal static void Report (string text, LogType type) {
			if (logMessageReceived != null) {
				logMessageReceived (text, "", type);
			}
		}
	}

	public static class Resources
	{
		/// <summary>A text asset from the Resources folder under the data folder, or null.</summary>
		public static Object Load (string path) {
			string file = Application.dataPath + "/Resources/" + path + ".txt";
			return File.Exists (file) ? new TextAsset (File.ReadAllText (file)) { name = path } : null;
		}
	}

	/// <summary>
	/// The host's side of the engine: the scene's objects, the layer names of the project settings and the
	/// frame loop, which sends each active MonoBehaviour the engine's messages by name, private ones too:
	/// Awake and OnEnable when added, Start before its first Update, then FixedUpdate, Update, LateUpdate
	/// each frame, OnDisable, OnDestroy when destroyed and OnApplicationQuit at Quit.
	/// </summary>
	public static class Engine
	{
		internal static readonly List<GameObject> Objects = new List<GameObject> ();
		static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour> ();
		static readonly List<Object> _toDestroy = new List<Object> ();
		static readonly Dictionary<string, MethodInfo> _methods = new Dictionary<string, MethodInfo> ();
		static bool _inFrame;

		public static readonly string[] LayerNames = new string[32];

		/// <summary>How many exceptions the scripts' messages have thrown since the last Reset.</summary>
		public static int Exceptions;

		static Engine () { ResetLayers (); }

		static void ResetLayers () {
			Array.Clear (LayerNames, 0, 32);
			LayerNames[0] = "Default";
			LayerNames[1] = "TransparentFX";
			LayerNames[2] = "Ignore Raycast";
			LayerNames[4] = "Water";
			LayerNames[5] = "UI";
		}

		internal static void Register (GameObject go) { Objects.Add (go); }

		static void Send (MonoBehaviour b, string message) {
			string key = b.GetType ().FullName + "." + message;
			MethodInfo m;
			if (!_methods.TryGetValue (key, out m)) {
				for (Type t = b.GetType (); t != null && m == null; t = t.BaseType) {
					m = t.GetMethod (message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				}
				_methods[key] = m;
			}
			if (m != null) {
				try {
					m.Invoke (b, null);
				}
				catch (TargetInvocationException e) {
					// As the engine does: the exception is logged and the frame goes on.
					Exceptions++;
					Console.WriteLine ("Exception: " + e.InnerException);
					Application.Report (e.InnerException.ToString (), LogType.Exception);
				}
			}
		}

		static void Wake (MonoBehaviour b) {
			if (!b._awoken) {
				b._awoken = true;
				Send (b, "Awake");
			}
			if (b.enabled && !b._destroyed) {
				Send (b, "OnEnable");
			}
		}

		internal static void Added (Component c) {
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null) {
				_behaviours.Add (b);
				if (b.gameObject.activeInHierarchy) {
					Wake (b);
				}
			}
		}

		/// <summary>Sends Awake and OnEnable to the behaviours of a copied hierarchy.</summary>
		internal static void Activate (GameObject root) {
			foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour> (true)) {
				Added (b);
			}
		}

		/// <summary>Wakes the scripts that became active and disables those that became inactive.</summary>
		internal static void ActiveChanged (MonoBehaviour[] scripts, bool[] wasActive) {
			for (int i = 0; i < scripts.Length; i++) {
				MonoBehaviour b = scripts[i];
				if (b.gameObject.activeInHierarchy == wasActive[i]) {
					continue;
				}
				if (!wasActive[i]) {
					Wake (b);
				}
				else if (b.enabled) {
					Send (b, "OnDisable");
				}
			}
		}

		internal static void EnabledChanged (Behaviour c) {
			MonoBehaviour b = c as MonoBehaviour;
			if (b != null && b._awoken && b.gameObject.activeInHierarchy) {
				Send (b, b.enabled ? "OnEnable" : "OnDisable");
			}
		}

		static bool Live (MonoBehaviour b) {
			return !b._destroyed && b.enabled && b.gameObject.activeInHierarchy;
		}

		/// <summary>
		/// Takes a game object and its children out of the scene, as a prefab asset of the project: it gets no
		/// messages and no query finds it; Object.Instantiate puts copies of it into the scene.
		/// </summary>
		public static void MakePrefab (GameObject go) {
			foreach (Transform t in go.GetComponentsInChildren<Transform> (true)) {
				Objects.Remove (t.gameObject);
			}
			foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour> (true)) {
				_behaviours.Remove (b);
			}
		}

		/// <summary>Runs one frame of dt seconds.</summary>
		public static void Step (float dt) {
			_inFrame = true;
			Time.deltaTime = dt;
			Time.fixedDeltaTime = dt;
			Time.time += dt;
			Time.frameCount++;
			MonoBehaviour[] frame = _behaviours.ToArray ();
			foreach (MonoBehaviour b in frame) {
				if (Live (b) && !b._started) {
					b._started = true;
					Send (b, "Start");
				}
			}
			foreach (string message in new string[] { "FixedUpdate", "Update", "LateUpdate" }) {
				foreach (MonoBehaviour b in frame) {
					if (Live (b) && b._started) {
						Send (b, message);
					}
				}
				if (message == "FixedUpdate") {
					// the physics step, after the scripts' FixedUpdate
					foreach (GameObject go in Objects.ToArray ()) {
						Rigidbody body = go.GetComponent<Rigidbody> ();
						if (body != null && go.activeInHierarchy) {
							go.transform.position += body.velocity * dt;
						}
					}
				}
			}
			_inFrame = false;
			while (_toDestroy.Count > 0) {
				Object o = _toDestroy[0];
				_toDestroy.RemoveAt (0);
				DestroyNow (o);
			}
		}

		/// <summary>Runs frames of dt seconds for the given time.</summary>
		public static void Run (float seconds, float dt) {
			for (float t = 0f; t < seconds - dt * 0.5f; t += dt) {
				Step (dt);
			}
		}

		/// <summary>Sends OnLevelWasLoaded to every live behaviour, as the engine does once a scene is loaded.</summary>
		public static void LevelLoaded () {
			foreach (MonoBehaviour b in _behaviours.ToArray ()) {
				if (Live (b)) {
					Send (b, "OnLevelWasLoaded");
				}
			}
		}

		/// <summary>Sends OnApplicationQuit to every live behaviour.</summary>
		public static void Quit () {
			foreach (MonoBehaviour b in _behaviours.ToArray ()) {
				if (!b._destroyed && b._awoken) {
					Send (b, "OnApplicationQuit");
				}
			}
		}

		/// <summary>Destroys every object of the scene and sets the clock and the layers back, for a new scene.</summary>
		public static void Reset () {
			foreach (GameObject go in Objects.ToArray ()) {
				if (go.transform.parent == null) {
					DestroyNow (go);
				}
			}
			Objects.Clear ();
			_behaviours.Clear ();
			_toDestroy.Clear ();
			Time.time = 0f;
			Time.deltaTime = 0f;
			Time.frameCount = 0;
			Exceptions = 0;
			ResetLayers ();
		}

		internal static void Destroy (Object obj) {
			if (ReferenceEquals (obj, null) || obj._destroyed) {
				return;
			}
			if (_inFrame) {
				_toDestroy.Add (obj);
			}
			else {
				DestroyNow (obj);
			}
		}

		static void DestroyNow (Object obj) {
			if (obj._destroyed) {
				return;
			}
			GameObject go = obj as GameObject;
			if (go != null) {
				// As in the engine, every script of the hierarchy gets OnDestroy while its
				// siblings can still be reached; then all of it is gone.
				foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour> (true)) {
					SendDestroy (b);
				}
				go.transform.parent = null;
				foreach (Transform t in go.GetComponentsInChildren<Transform> (true)) {
					foreach (Component c in t.gameObject._components.ToArray ()) {
						DestroyComponent (c);
					}
					t.gameObject._destroyed = true;
					Objects.Remove (t.gameObject);
				}
			}
			else if (obj is Component && !(obj is Transform)) {
				DestroyComponent ((Component)obj);
			}
		}

		static void SendDestroy (MonoBehaviour b) {
			if (b._awoken && _behaviours.Remove (b)) {
				if (b.enabled && b.gameObject.activeInHierarchy) {
					Send (b, "OnDisable");
				}
				Send (b, "OnDestroy");
			}
		}

		static void DestroyComponent (Component c) {
			if (c is MonoBehaviour) {
				SendDestroy ((MonoBehaviour)c);
			}
			c._destroyed = true;
			if (!(c is Transform)) {
				c.gameObject._components.Remove (c);
			}
		}
	}
}
