using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The event queue of one object. Each manager registers its GameObject when it wakes; the game
/// sends an event to one registered object with Send, or to every registered object within range
/// of a point with SendInRange. The owner drains the queue with Count and Remove, oldest first,
/// and recycles each event.
/// </summary>
public class CYEventManager : MonoBehaviour
{
	static Dictionary<GameObject, CYEventManager> _registry = new Dictionary<GameObject, CYEventManager>();

	Queue<CYEvent> _events = new Queue<CYEvent>();

	public int Count
	{
		get { return _events.Count; }
	}

	public CYEvent Remove()
	{
		return _events.Dequeue();
	}

	void Awake()
	{
		_registry[gameObject] = this;
	}

	/// <summary>
	/// Takes the object out of the registry (it gets no more events) and recycles the events it
	/// has not read.
	/// </summary>
	public static void DeRegister(GameObject obj)
	{
		CYEventManager manager;
		if (_registry.TryGetValue(obj, out manager))
		{
			_registry.Remove(obj);
			while (manager._events.Count > 0)
			{
				CYEvent.Recycle(manager._events.Dequeue());
			}
		}
	}

	/// <summary>
	/// Queues an event for receiver; false when receiver is not registered.
	/// </summary>
	public static bool Send(string type, GameObject sender, GameObject receiver, Vector3 location, object content = null)
	{
		CYEventManager manager;
		if (receiver == null || !_registry.TryGetValue(receiver, out manager) || manager == null)
		{
			return false;
		}
		manager._events.Enqueue(CYEvent.NewEvent(type, sender, receiver, location, content));
		return true;
	}

	/// <summary>
	/// Queues an event for every registered object, other than the sender, within range of
	/// location (XZ plane); returns how many got it.
	/// </summary>
	public static int SendInRange(string type, GameObject sender, Vector3 location, float range, object content = null)
	{
		int count = 0;
		foreach (KeyValuePair<GameObject, CYEventManager> entry in _registry)
		{
			GameObject receiver = entry.Key;
			if (receiver == null || entry.Value == null || receiver == sender)
			{
				continue;
			}
			if (receiver.transform.position.Distance(location) <= range)
			{
				entry.Value._events.Enqueue(CYEvent.NewEvent(type, sender, receiver, location, content));
				count++;
			}
		}
		return count;
	}
}
