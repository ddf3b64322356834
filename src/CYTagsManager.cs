using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// TagsManager is a more sophisticated system for tagging game objects.  
/// 
/// Each GameObject has a member called 'tag' in Unity, but a GameObject may only have one tag. There's limits to what you can do with a single tag, so TagsManager substitutes its own method for storing tags. It also keeps lists of tagged GameObjects for tags marked as lists, so it can immediately retrieve the list for a particular tag instead of searching the scene the way GameObject.FindGameObjectsWithTag() does.
/// </summary>
/// <remarks>
/// Implementation: TagsManager internally stores each tag as a distinct bit in an array of 32-bit words. A dictionary of all tags and their bitmasks is kept, allowing for quick identification of each tag. Complex tags combine other tags with logical 'any' or 'all'.
/// Functionality: SetTag( GameObject, tag ) and SetTags( GameObject, tags ) set simple tags for a game object. CheckTag( GameObject, tag ) checks whether the object has a simple or complex tag.
/// 
/// FindByTag( string tag ) returns a List of all live objects with that tag, falling back to Unity tags when the tag is not defined here. When an object is tagged it is automatically added to the matching lists; RemoveObject( GameObject ) removes it from all lists.
/// </remarks>
public class CYTagsManager {
	/// <summary>
	/// Number of bits in each word of the tag bit masks.
	/// </summary>
	private const byte _WordLength = 32;

	/// <summary>
	/// Number of words in the tag bit masks.
	/// </summary>
	private static byte _numWords = 0;

	/// <summary>
	/// The next tag bit to assign.
	/// </summary>
	private static byte _nextOffset = 0;

	/// <summary>
	/// Each tag is associated with an instance of a Tag class.  This dictionary keeps the association between tag and instance.
	/// </summary>
	private static Dictionary<string, TagRecord> TagRecords = new Dictionary<string, TagRecord> ();

	/// <summary>
	/// Simple tags hold one bit in one word; any and all hold a full-width mask over every word.
	/// </summary>
	public enum TypeEnum : byte { simple, any, all }
	/// <summary>
	/// Simple records keep a one-word Mask plus the word Index; complex records keep a mask of
	/// _numWords words and leave Index at zero.
	/// </summary>
	private class TagRecord {
		public readonly TypeEnum Type;
		public readonly byte Index;
		public readonly uint[] Mask;

		public uint SimpleMask { get { return Mask [0]; } }

		public TagRecord (byte index, uint mask) {
			Index = index;
			Mask = new uint[1];
			Mask [0] = mask;
		}

		public TagRecord (uint[] mask, TypeEnum type) {
			Type = type;
			Mask = mask;
		}
	}

	/// <summary>
	/// Each game object has zero or more tags, stored in this dictionary.  A game object may not be in the dictionary; if so, it can be assumed it has no tags.
	/// </summary>
	private static Dictionary<GameObject, uint[]> TagBits = new Dictionary<GameObject, uint[]> ();

	/// <summary>
	/// For each tag which is defined as a list, keep a list of all the game objects with that tag
	/// </summary>
	private static Dictionary<string, List<GameObject>> ObjectLists = new Dictionary<string, List<GameObject>> ();

	/// <summary>
	/// What's the player's faction number?
	/// </summary>
	private static int _playerFaction = 0;
	public static int PlayerFaction { get { return _playerFaction; } }

	/// <summary>
	/// What's the next available faction number?
	/// </summary>
	private static int _nextFaction = 0;
	/// <summary>
	/// Each read returns the current number and advances it, so reading it twice allocates two
	/// factions.
	/// </summary>
	public static int NextFaction { get { return _nextFaction++; } }

	public static bool Ready = false;

	public static LayerMask LOSSimpleMask;
	public static LayerMask LOSDetailMask;
	public static LayerMask ForcePathingMask;
	public static LayerMask AvailableSpaceMask;
	public static LayerMask AvailableSimpleMask;
	public static LayerMask MovingCollisionMask;
	public static LayerMask FixedCollisionMask;
	public static LayerMask EnemiesMask;
	public static LayerMask ShootAsteroidsMask;
	public static LayerMask AvoidanceMask;
	public static LayerMask MovingThreatsMask;

	/// <summary>
	/// Set up a simple tag, implemented with a bitmask
	/// </summary>
	/// <param name="tag">The single-word tag.</param>
	public static void AddSimpleTag (string tag) {
		string s;
		if (TagRecords.ContainsKey (tag)) {
			s = string.Format ("CYTagsManager.AddSimpleTag: Attempt to redefine tag {0}", tag);
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return;
		}
		// Bits are handed out in definition order; the byte counter wraps after 256 tags, so more
		// than 255 simple tags would reuse offsets.
		int i = _nextOffset++;
		// Offset 37 lands in word 37/32 = 1 as bit 37%32 = 5, mask 0x20.
		TagRecords.Add (tag, new TagRecord ((byte) (i / _WordLength), 1u << (i % _WordLength)));
	}

	/// <summary>
	/// Add a complex tag, as a combination of other tags
	/// </summary>
	/// <param name="tags">Complex tag in the first entry, combined tags in the remaining entries</param>
	/// <param name="type">Use logical any or all for combining tags</param>
	private static void AddComplexTag (IList<string> tags, TypeEnum type) {
		string s;
		if (TagRecords.ContainsKey (tags [0])) {
			s = string.Format ("CYTagsManager.AddComplexTag: Attempt to redefine complex tag {0}", tags [0]);
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return;
		}
		// Complex masks are sized from the current _numWords, so they must be built after Setup
		// fixes the word count and after all simple tags exist.
		uint[] mask = new uint[_numWords];
		for (byte i = 0; i < _numWords; i++)
			mask [i] = 0;
		// Entry 0 is the complex tag's own name; constituents start at 1. Bad constituents are
		// logged and skipped, so the tag is still defined with whatever bits remain.
		for (int i = 1; i < tags.Count; i++) {
			if (string.IsNullOrEmpty (tags [i])) {
				s = string.Format ("CYTagsManager.AddComplexTag: complex tag {0} has empty constituent", tags [0]);
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
				continue;
			}

			// Constituents must be defined earlier in the file, because complex tags are added in
			// file order and a later one cannot be found here.
			TagRecord tr = FindTagRecord (tags [i]);
			if (tr == null) {
				s = string.Format ("CYTagsManager.AddComplexTag: complex tag {0} cannot find constituent {1}", tags [0], tags [i]);
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
				continue;
			}
			// A complex constituent of the same kind is flattened by OR-ing its whole mask; mixing
			// any and all is refused because a flat mask cannot express it.
			if (tr.Type == TypeEnum.simple)
				mask [tr.Index] |= tr.SimpleMask;
			else if (type == TypeEnum.any && tr.Type == TypeEnum.all) {
				s = string.Format ("TagsManager.AddComplexTag: type 'any' complex tag {0} cannot have type 'all' constituent {1}", tags [0], tags [i]);
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
			} else if (type == TypeEnum.all && tr.Type == TypeEnum.any) {
				s = string.Format ("TagsManager.AddComplexTag: type 'all' complex tag {0} cannot have type 'any' constituent {1}", tags [0], tags [i]);
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
			} else
				for (byte j = 0; j < _numWords; j++)
					mask [j] |= tr.Mask [j];
		}
		// A complex tag with no valid constituents ends up with an all-zero mask: an any check on
		// it is always false and an all check is always true for a tagged object.
		TagRecords.Add (tags [0], new TagRecord (mask, type));
	}

	/// <summary>
	/// Determines whether or not a tag has ever heen defined.
	/// </summary>
	/// <returns><c>true</c> if the tag was defined; otherwise, <c>false</c>.</returns>
	/// <remarks>
	/// CheckTag returns false when the tag has not been defined, so it's impossible to tell from its result whether the tag was undefined. Call TagExists to determine this.
	/// </remarks>
	/// <param name="tag">Tag.</param>
	public static bool TagExists (string tag) {
		return TagRecords.ContainsKey (tag);
	}

	/// <summary>
	/// Tests whether a game object has a particular tag.
	/// </summary>
	/// <returns><c>true</c>, if tag was checked, <c>false</c> otherwise.</returns>
	/// <param name="obj">Object.</param>
	/// <param name="tag">Tag.</param>
	public static bool CheckTag (GameObject obj, string tag) {
		if (obj == null)
			return false;
		TagRecord tr = FindTagRecord (tag);
		if (tr == null) {
			string s = string.Format ("CYTagsManager.CheckTag: cannot find tag {0}", tag);
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return false;
		}
		return CheckBits (obj, tr);
	}

	/// <summary>
	/// Objects with no entry in TagBits match nothing, including all-type tags.
	/// </summary>
	private static bool CheckBits (GameObject obj, TagRecord tr) {
		if (TagBits.ContainsKey (obj)) {
			uint[] bits = TagBits [obj];
			switch (tr.Type) {
			case TypeEnum.simple:
				return (bits [tr.Index] & tr.SimpleMask) != 0;
			case TypeEnum.any:
				for (byte i = 0; i < _numWords; i++)
					if ((bits [i] & tr.Mask [i]) != 0)
						return true;
				return false;
			case TypeEnum.all:
				for (byte i = 0; i < _numWords; i++)
					if ((bits [i] & tr.Mask [i]) != tr.Mask [i])
						return false;
				return true;
			}
		}
		return false;
    }

	/// <summary>
	/// Sets a simple tag on an object and adds the object to all lists it now matches.
	/// </summary>
	/// <returns><c>true</c>, if tag was set, <c>false</c> otherwise.</returns>
	/// <param name="obj">Object.</param>
	/// <param name="tag">Tag.</param>
	public static bool SetTag (GameObject obj, string tag) {
		string s;

		if (obj == null) {
			s = string.Format ("CYTagsManager.SetTags: attempt to set tag '{0}' on null object", tag);
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return false;
		}

		// only trim ends, not whitespace between words
		if (tag == null) {
			s = "CYTagsManager.SetTags: attempt to set null tag";
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return false;
		}
		// Only the ends are trimmed, so inner spaces stay part of the tag name.
		tag = tag.Trim ();
		if (tag.Length == 0) {
			s = "CYTagsManager.SetTags: attempt to set empty tag";
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return false;
		}

		TagRecord tr = FindTagRecord (tag);
		if (tr == null) {
			string m = string.Format ("CYTagsManager.SetTag: cannot find tag {0}", tag);
			CYTraceManager.ErrorLine (m);
			Debug.LogError (m);
			return false;
		}
		if (tr.Type != TypeEnum.simple) {
			string m = string.Format ("CYTagsManager.SetTag: cannot explicitly set a complex tag {0}", tag);
			CYTraceManager.ErrorLine (m);
			Debug.LogError (m);
			return false;
		}

		// Existing bits are OR-ed, so setting a tag never clears another; tags are removed only by
		// RemoveObject.
		if (TagBits.ContainsKey (obj))
			TagBits [obj][tr.Index] |= tr.SimpleMask;
		else {
			uint[] bits = new uint[_numWords];
			for (byte i = 0; i < _numWords; i++)
				bits [i] = 0;
			bits [tr.Index] |= tr.SimpleMask;
			TagBits.Add (obj, bits);
		}

		// does this object obj match masks in any list, however complex?
		foreach (KeyValuePair<string, List<GameObject>> pair in ObjectLists) {
			if (CheckTag (obj, pair.Key) && !pair.Value.Contains (obj))
				pair.Value.Add (obj);
		}
		return true;
	}

	/// <summary>
	/// Sets several simple tags on a GameObject.
	/// </summary>
	/// <param name="obj">GameObject to tag</param>
	/// <param name="tags">Tags to add</param>
	public static bool SetTags (GameObject obj, string[] tags) {
		if (obj == null)
			return false;

		// Bits are gathered locally and merged once, so list membership below is checked against
		// the full set of new tags.
		uint[] bits = new uint[_numWords];
		byte i;
		for (i = 0; i < _numWords; i++)
			bits [i] = 0;

		bool rv = true;
		// A null tags array throws here; null and empty entries are skipped without making the
		// result false.
		for (int j = 0; j < tags.Length; j++) {
			if (tags [j] == null) {
				string s = "CYTagsManager.SetTags: attempt to set null tag";
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
				continue;
			}

			// only trim ends, not whitespace between words
			string tag = tags [j].Trim ();
			if (tag.Length == 0) {
				string s = "CYTagsManager.SetTags: attempt to set empty tag";
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
				continue;
			}

			TagRecord tr = FindTagRecord (tag);
			if (tr == null) {
				string s = string.Format ("CYTagsManager.SetTags: cannot find tag {0}", tag);
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
				rv = false;
				continue;
			}
			if (tr.Type != TypeEnum.simple) {
				string s = string.Format ("CYTagsManager.SetTags: cannot explicitly set a complex tag {0}", tag);
				CYTraceManager.ErrorLine (s);
				Debug.LogError (s);
				rv = false;
				continue;
			}

			bits [tr.Index] |= tr.SimpleMask;
		}

		if (TagBits.ContainsKey (obj)) {
			uint[] ob = TagBits [obj];
			for (i = 0; i < _numWords; i++)
				ob [i] |= bits [i];
		} else 
			TagBits.Add (obj, bits);

		foreach (KeyValuePair<string, List<GameObject>> pair in ObjectLists) {
			if (CheckTag (obj, pair.Key) && !pair.Value.Contains (obj))
				pair.Value.Add (obj);
		}
		return rv;
	}

    #region lists

    /// <summary>
    /// Look up complete tag record, used to Set or Check a tag.
    /// </summary>
	/// <returns>The tag record, null if not found.</returns>
    /// <param name="tag">Tag.</param>
    private static TagRecord FindTagRecord (string tag) {
		if (!TagRecords.ContainsKey (tag))
			return null;
        return TagRecords [tag];
    }

	/// <summary>
	/// Add an object list for a tag at startup
	/// </summary>
	/// <param name="tag">Tag.</param>
	private static void AddObjectList (string tag) {
		if (!ObjectLists.ContainsKey (tag))
			ObjectLists.Add (tag, new List<GameObject> ());
	}

	/// <summary>
	/// Get the list lookable by tag.
	/// </summary>
	/// <returns>The list, or null if the list does not exist.</returns>
	/// <param name="tag">Tag.</param>
	public static List<GameObject> FindByTag (string tag) {
		string s = null;

		TagRecord tr = FindTagRecord (tag);
		if (tr == null) {
			// maybe tag was not listed or complex in tags file, so revert to Unity tag system for it
			GameObject[] lob = GameObject.FindGameObjectsWithTag (tag);
			if (lob == null || lob.Length == 0) {
				s = string.Format ("CYTagsManager.FindByTag: cannot find objects with Unity tag {0}", tag);
				if (CYTraceManager.Tracing)
					CYTraceManager.WarningLine (s);
				if (CYTraceManager.WarningsInConsole)
					Debug.LogWarning (s);
				return null;
			}

			if (CYTraceManager.SpecialInConsole)
				Debug.Log (string.Format ("CYTagsManager.FindByTag: reverting to Unity for tag {0}", tag));
			List<GameObject> list = new List<GameObject> ();
			for (int i = 0; i < lob.Length; i++)
				list.Add (lob [i]);
			return list;
		}

		// A defined tag without a list declared in the file reaches the error below.
		if (ObjectLists.ContainsKey (tag)) {
			List<GameObject> list = ObjectLists [tag];
            if (list == null || list.Count == 0)
                return null; // shouldn't happen
            
			// Destroyed objects compare equal to null in Unity; they are pruned from the stored
			// list while copying, and i-- keeps the index on the element that shifted down.
			List<GameObject> ol = new List<GameObject>();
			for (int i = 0; i < list.Count; i++) {
				if (list [i] == null)
					list.RemoveAt (i--);
				else
                    ol.Add(list[i]);
            }

            // Callers get a copy, never the stored list, and null instead of an empty list.
            return ol.Count == 0 ? null : ol;
		}

		s = string.Format ("CYTagsManager.FindByTag: cannot find list for tag {0}", tag);
		CYTraceManager.ErrorLine (s);
		Debug.LogError (s);
		return null;
	}

	/// <summary>
	/// Add an object to a list.  Doing this insures it is not duplicated.
	/// </summary>
	/// <returns><c>true</c>, if object to list was added, <c>false</c> otherwise.</returns>
	/// <param name="obj">Object.</param>
	/// <param name="s">S.</param>
	public static bool AddObjectToList (GameObject obj, string s) {
		// This adds to a list directly without setting tag bits, so CheckTag on the object can
		// still be false.
		if (s == null || obj == null)
			return false;

		// do not lowercase tag, tags ARE case sensitive
		string tag = s.Trim ();
		if (tag.Length == 0)
			return false;

		if (!ObjectLists.ContainsKey (tag)) {
			s = string.Format ("CYTagsManager.AddObjectToList: cannot find tag {0}", tag);
			CYTraceManager.ErrorLine (s);
			Debug.LogError (s);
			return false;
		}
		List<GameObject> list = ObjectLists [tag];
		if (!list.Contains (obj))
			list.Add (obj);
		return true;
	}

	/// <summary>
	/// Add an object to all lists matching the tags
	/// </summary>
	/// <returns><c>true</c>, if object to lists was added, <c>false</c> otherwise.</returns>
	/// <param name="obj">Object.</param>
	/// <param name="tags">Tags.</param>
	public static bool AddObjectToLists (GameObject obj, string[] tags) {
		if (obj == null)
			return false;
		bool rv = true;
		foreach (string s in tags) {
			if (s == null) {
				string t = string.Format ("CYTagsManager.AddObjectToLists: null tag");
				CYTraceManager.ErrorLine (t);
				Debug.LogError (t);
				continue;
			}

			// do not lowercase tag, tags ARE case sensitive
			string tag = s.Trim ();
			if (tag.Length == 0) {
				string t = string.Format ("CYTagsManager.AddObjectToLists: empty tag");
				CYTraceManager.ErrorLine (t);
				Debug.LogError (t);
				continue;
			}

			if (!ObjectLists.ContainsKey (tag)) {
				string t = string.Format ("CYTagsManager.AddObjectToLists: list with tag {0} not found", tag);
				CYTraceManager.ErrorLine (t);
				Debug.LogError (t);
				rv = false;
				continue;
			}
			List<GameObject> list = ObjectLists [tag];
			if (!list.Contains (obj))
				list.Add (obj);
		}
		return rv;
	}

	/// <summary>
	/// Remove object from all tagged lists
	/// </summary>
	/// <param name="obj">Object.</param>
	public static void RemoveObject (GameObject obj) {
		if (obj == null)
			return;

		// Removes from every list and drops the tag bits, so the object reads as untagged
		// afterwards.
		foreach (List<GameObject> list in ObjectLists.Values)
			list.Remove (obj);
		TagBits.Remove (obj);
	}
    #endregion

    #region system interaction
    /// <summary>
    /// Clear the tags buffer and lists and get ready to add more...
    /// </summary>
    public static void Clear () {
		TagRecords.Clear ();
        TagBits.Clear ();
		ObjectLists.Clear ();
		// _numWords, factions and Ready are left as they were; Setup recomputes the first two.
		_nextOffset = 0; // all the tags are cleared, so need to iterate through it again
    }

	/// <summary>
	/// Get the text asset, setup the tags, then set up the tagged lists.
	/// </summary>
	/// <param name="file">File.</param>
	public static void Setup (TextAsset file) {
		// Clear first so a second Setup does not hit the redefinition errors.
		Clear ();

		CYReader tr = new CYReader (file.text, true);
		if (tr == null) {
			Debug.LogError (string.Format ("CYTagsManager.Setup: cannot create CYReader from text asset '{0}'", file.name));
			return;
		}

		List<string> simples = new List<string>();
		List<List<string>> tags = new List<List<string>> ();
		List<string> lists = new List<string> ();
		List<string> factions = new List<string> ();
		while (tr.Next ()) {
			// Lines starting with list or faction name several entries; any other one-token line
			// is a simple tag and longer lines are complex tags.
			if (tr.Tokens [0] == "list") {
				if (tr.NumTokens < 2)
					Debug.LogError ("CYTagsManager.Setup: list has no name");
				else
					for (int i = 1; i < tr.NumTokens; i++)
						lists.Add (tr.Tokens [i]);
			} else if (tr.Tokens [0] == "faction") {
				if (tr.NumTokens < 2)
					Debug.LogError ("CYTagsManager.Setup: faction has no name");
				else
					for (int i = 1; i < tr.NumTokens; i++)
						factions.Add (tr.Tokens [i]);
			} else if (tr.NumTokens == 1)
				simples.Add (tr.Token0);
			else
				tags.Add (new List<string> (tr.Tokens));
		}

		// One word per 32 simple tags, rounded up plus one spare; e.g. 40 simples gives 40/32+1 =
		// 2 words. Must be set before any tag is added, since every mask and bit array is sized
		// from it.
		_numWords = (byte) (simples.Count / _WordLength + 1);
        
        for (int i = 0; i < simples.Count; i++)
			AddSimpleTag (simples [i]);

		for (int i = 0; i < tags.Count; i++) {
			TypeEnum type = TypeEnum.any; // default

			// label for complex tag: "any" or "all"
			int index = tags [i].FindIndex (s => ( s == "any" || s == "all"));
			if (index > 0) {
				if (tags [i] [index] == "all")
					type = TypeEnum.all;
				tags [i].RemoveAt (index);
			}

			AddComplexTag (tags [i], type);
		}

		// Lists are made only for defined tags, simple or complex, after all tags exist.
		foreach (string s in lists) {
			if (TagRecords.ContainsKey (s))
				AddObjectList (s);
			else
				Debug.LogError (string.Format ("CYTagsManager.Setup: cannot find tag '{0}' for list", s));
		}

		// Factions from the file take numbers 0 to Count-1, so NextFaction hands out numbers after
		// them.
		_nextFaction = factions.Count;
		for (int i = 0; i < factions.Count; i++) {
			// The player faction is the position of the first entry named player; without one it
			// stays as before, zero on first load.
			if (factions [i] == "player") {
				_playerFaction = i;
				break;
			}
		}

		Ready = true;
    }
    #endregion
}
