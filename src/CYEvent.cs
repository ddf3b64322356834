using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A message from one object to another, queued by the receiver's CYEventManager. Type names the
/// kind of event ("MinorSound", "MajorSound", "Movement", "TakingDamage", "TargetStatus",
/// "MissileLaunched"); Location is where it happened; Content carries extra data (a boxed byte
/// TargetStatusEnum for "TargetStatus"). Events are pooled: the receiver recycles each one.
/// </summary>
public class CYEvent : CYPoolableType
{
	/// <summary>
	/// The kind of an event; one shared instance per name.
	/// </summary>
	public class EventType
	{
		static Dictionary<string, EventType> _types = new Dictionary<string, EventType>();

		public readonly string Name;

		EventType(string name)
		{
			Name = name;
		}

		public static EventType Get(string name)
		{
			EventType type;
			if (!_types.TryGetValue(name, out type))
			{
				type = new EventType(name);
				_types.Add(name, type);
			}
			return type;
		}
	}

	public EventType Type;
	public GameObject Sender;
	public GameObject Receiver;
	public Vector3 Location;
	public object Content;

	//MEMORY pool
	private const int _EventStartSize = 50;
	private const int _EventBlockSize = 20;
	private static CYObjectPool<CYEvent> _pool = new CYObjectPool<CYEvent>(_EventStartSize, _EventBlockSize, true);

	public void ObjectPoolInit()
	{
	}

	public void ObjectPoolRecycle()
	{
		Type = null;
		Sender = null;
		Receiver = null;
		Location = Vector3.zero;
		Content = null;
	}

	public static CYEvent NewEvent(string type, GameObject sender, GameObject receiver, Vector3 location, object content)
	{
		CYEvent retval = _pool.NewObject();
		retval.Type = EventType.Get(type);
		retval.Sender = sender;
		retval.Receiver = receiver;
		retval.Location = location;
		retval.Content = content;
		return retval;
	}

	public static void Recycle(CYEvent evt)
	{
		_pool.Recycle(evt);
	}
}
