using UnityEngine;
using System.Collections.Generic;

// Line of sight and free space queries of one ship, answered with Physics rays and overlaps on the
// CYTagsManager masks. The ship's own colliders never block its queries.
public class CYLineOfSight : MonoBehaviour
{
	// bar probes the two sides of a direction, cross also its front and back
	public enum CheckSpaceEnum { bar, cross }

	enum LOSEnum { simple, forcePathing, detail }

	class LOSRecord
	{
		public int Frame;
		public float Range;
		public bool Result;
	}

	float _spaceForward;
	float _spaceRight;
	float _spaceBackward;
	float _spaceLeft;
	Vector3 _checkDirectionLeft = Vector3.zero;
	Vector3 _checkDirectionRight = Vector3.zero;

	// target LOS results of this frame, by target and kind
	Dictionary<Transform, LOSRecord[]> _losRecords = new Dictionary<Transform, LOSRecord[]>();

	ICYGameInterface _cy;

	ICYGameInterface CY
	{
		get
		{
			if (_cy == null)
				_cy = GetComponent(typeof(ICYGameInterface)) as ICYGameInterface;
			return _cy;
		}
	}

	float MyRadius
	{
		get { return CY != null && CY.CINFO != null ? CY.CINFO.RadiusMax : 0f; }
	}

	//============== available space ==============

	public float SpaceForward { get { return _spaceForward; } }
	public float SpaceRight { get { return _spaceRight; } set { _spaceRight = value; } }
	public float SpaceBackward { get { return _spaceBackward; } }
	public float SpaceLeft { get { return _spaceLeft; } set { _spaceLeft = value; } }
	public Vector3 CheckDirectionLeft { get { return _checkDirectionLeft; } }
	public Vector3 CheckDirectionRight { get { return _checkDirectionRight; } }

	/// <summary>
	/// Free distance, up to range, to the right and left of the direction (and ahead of and behind it
	/// with cross), on the plane.
	/// </summary>
	public void CheckAvailableSpace(CheckSpaceEnum type, float range, Vector3 direction)
	{
		Vector3 forward = Flat(direction);
		if (forward == Vector3.zero)
			forward = Flat(transform.forward);
		Vector3 right = new Vector3(forward.z, 0f, -forward.x);
		_checkDirectionRight = right;
		_checkDirectionLeft = -right;
		_spaceRight = CheckSpace(transform.position, right, range, 0f);
		_spaceLeft = CheckSpace(transform.position, -right, range, 0f);
		if (type == CheckSpaceEnum.cross)
		{
			_spaceForward = CheckSpace(transform.position, forward, range, 0f);
			_spaceBackward = CheckSpace(transform.position, -forward, range, 0f);
		}
	}

	public void ClearAvailableSpace()
	{
		_spaceForward = 0f;
		_spaceRight = 0f;
		_spaceBackward = 0f;
		_spaceLeft = 0f;
		_checkDirectionLeft = Vector3.zero;
		_checkDirectionRight = Vector3.zero;
	}

	/// <summary>
	/// Free distance from origin along direction, up to distance, for a body of the given radius.
	/// </summary>
	public float CheckSpace(Vector3 origin, Vector3 direction, float distance, float radius)
	{
		return FreeDistance(origin, direction, distance, radius, CYTagsManager.AvailableSpaceMask.value);
	}

	public bool HaveSpaceDetail(Vector3 origin, Vector3 direction, float distance, float radius = 0f)
	{
		return FreeDistance(origin, direction, distance, radius, CYTagsManager.AvailableSpaceMask.value) >= distance;
	}

	public bool HaveSpace(Vector3 origin, Vector3 direction, float distance, float radius)
	{
		return FreeDistance(origin, direction, distance, radius, CYTagsManager.AvailableSimpleMask.value) >= distance;
	}

	/// <summary>
	/// Distance to the first fixed obstacle along direction, or range if there is none.
	/// </summary>
	public float DistanceToWall(Vector3 origin, Vector3 direction, float range, float radius = 0f)
	{
		return FreeDistance(origin, direction, range, radius, CYTagsManager.FixedCollisionMask.value);
	}

	/// <summary>
	/// True if no collider lies in the area around center: radiusLong along direction, radiusShort
	/// across it.
	/// </summary>
	public bool AreaOpen(Vector3 center, float radiusLong, float radiusShort, Vector3 direction)
	{
		int mask = CYTagsManager.AvailableSimpleMask.value;
		Vector3 axis = Flat(direction) * Mathf.Max(radiusLong - radiusShort, 0f);
		return !Overlaps(center, radiusShort, mask)
			&& !Overlaps(center + axis, radiusShort, mask)
			&& !Overlaps(center - axis, radiusShort, mask);
	}

	//============== line of sight ==============

	public bool HasLOSSimple(Transform target, float range)
	{
		return HasLOS(target, range, LOSEnum.simple, CYTagsManager.LOSSimpleMask.value);
	}

	public bool HasLOSSimple(Vector3 position, float range)
	{
		return HasLOS(transform.position, position, range, CYTagsManager.LOSSimpleMask.value, null);
	}

	public bool HasLOSForcePathing(Transform target, float range)
	{
		return HasLOS(target, range, LOSEnum.forcePathing, CYTagsManager.ForcePathingMask.value);
	}

	public bool HasLOSForcePathing(Vector3 position, float range)
	{
		return HasLOS(transform.position, position, range, CYTagsManager.ForcePathingMask.value, null);
	}

	public bool HasLOSDetail(Transform target, float range)
	{
		return HasLOS(target, range, LOSEnum.detail, CYTagsManager.LOSDetailMask.value);
	}

	public bool HasLOSDetail(Vector3 position, float range)
	{
		return HasLOS(transform.position, position, range, CYTagsManager.LOSDetailMask.value, null);
	}

	/// <summary>
	/// True if the target can see the position.
	/// </summary>
	public bool TargetHasLOSSimple(Transform target, Vector3 position, float range)
	{
		if (target == null)
			return false;
		return HasLOS(target.position, position, range, CYTagsManager.LOSSimpleMask.value, target);
	}

	/// <summary>
	/// True if a shot along direction, within range, would reach the target before anything else.
	/// </summary>
	public bool TargetLOSInDirection(Transform target, float range, Vector3 direction, string label)
	{
		if (target == null || direction == Vector3.zero)
			return false;
		Vector3 d = direction.normalized;
		Vector3 toTarget = target.position - transform.position;
		float along = Vector3.Dot(toTarget, d);
		bool result = false;
		if (along > 0f && along <= range)
		{
			CYCollisionInfo info = CY != null ? CY.GetCollisionInfo(CY.GetRootTransform(target), true) : null;
			float radius = info != null ? info.RadiusMax : 1f;
			if ((toTarget - d * along).magnitude <= radius)
				result = FirstHit(transform.position, d, along, CYTagsManager.LOSDetailMask.value, target) >= along;
		}
		if (CYTraceManager.TraceVisual(3, gameObject))
			CYTraceManager.TraceLine(gameObject, string.Format("{0}: LOS to {1} in direction {2} is {3}", label, target.name, d, result));
		return result;
	}

	//============== obstacles ==============

	public Collider[] CheckAvoidanceColliders(Vector3 position)
	{
		return OverlapOthers(position, MyRadius, CYTagsManager.AvoidanceMask.value).ToArray();
	}

	public Collider CheckObstacleCollider(Vector3 position)
	{
		List<Collider> found = OverlapOthers(position, MyRadius, CYTagsManager.FixedCollisionMask.value);
		return found.Count > 0 ? found[0] : null;
	}

	/// <summary>
	/// Faction of the first object between this ship and the target, -1 if none or no faction.
	/// </summary>
	public int ObstacleFaction(Transform target)
	{
		if (target == null || CY == null)
			return -1;
		Vector3 dir = target.position - transform.position;
		RaycastHit[] hits = Physics.RaycastAll(transform.position, dir, dir.magnitude, CYTagsManager.LOSDetailMask.value);
		for (int i = 0; i < hits.Length; i++)
		{
			if (IsMine(hits[i].collider) || IsPartOf(hits[i].collider, target))
				continue;
			return CY.GetFaction(hits[i].collider.gameObject);
		}
		return -1;
	}

	/// <summary>
	/// Forgets the stored line of sight results for the target.
	/// </summary>
	public void PurgeTarget(Transform target)
	{
		if (target != null)
			_losRecords.Remove(target);
	}

	//============== helpers ==============

	bool HasLOS(Transform target, float range, LOSEnum kind, int mask)
	{
		if (target == null)
			return false;
		LOSRecord[] records;
		if (!_losRecords.TryGetValue(target, out records))
		{
			records = new LOSRecord[3];
			_losRecords.Add(target, records);
		}
		LOSRecord r = records[(int)kind];
		if (r != null && r.Frame == Time.frameCount && r.Range == range)
			return r.Result;
		if (r == null)
			records[(int)kind] = r = new LOSRecord();
		r.Frame = Time.frameCount;
		r.Range = range;
		r.Result = HasLOS(transform.position, target.position, range, mask, target);
		return r.Result;
	}

	// clear line from origin to position within range; colliders of this ship and of the
	// exception do not block
	bool HasLOS(Vector3 origin, Vector3 position, float range, int mask, Transform exception)
	{
		Vector3 dir = position - origin;
		float distance = dir.magnitude;
		if (distance > range)
			return false;
		if (distance == 0f)
			return true;
		return FirstHit(origin, dir, distance, mask, exception) >= distance;
	}

	// free distance for a body of the given radius: a centre ray and, with a radius, two rays at
	// its sides on the plane
	float FreeDistance(Vector3 origin, Vector3 direction, float distance, float radius, int mask)
	{
		if (direction == Vector3.zero)
			return distance;
		float free = FirstHit(origin, direction, distance, mask, null);
		if (radius > 0f)
		{
			Vector3 d = Flat(direction);
			Vector3 side = new Vector3(d.z, 0f, -d.x) * radius;
			free = Mathf.Min(free, FirstHit(origin + side, direction, distance, mask, null));
			free = Mathf.Min(free, FirstHit(origin - side, direction, distance, mask, null));
		}
		return free;
	}

	// distance of the first hit that is not this ship or the exception, or distance if none
	float FirstHit(Vector3 origin, Vector3 direction, float distance, int mask, Transform exception)
	{
		RaycastHit[] hits = Physics.RaycastAll(origin, direction, distance, mask);
		for (int i = 0; i < hits.Length; i++)
		{
			if (IsMine(hits[i].collider) || exception != null && IsPartOf(hits[i].collider, exception))
				continue;
			return hits[i].distance;
		}
		return distance;
	}

	bool Overlaps(Vector3 position, float radius, int mask)
	{
		return OverlapOthers(position, radius, mask).Count > 0;
	}

	List<Collider> OverlapOthers(Vector3 position, float radius, int mask)
	{
		List<Collider> found = new List<Collider>();
		Collider[] colliders = Physics.OverlapSphere(position, radius, mask);
		for (int i = 0; i < colliders.Length; i++)
		{
			if (!IsMine(colliders[i]))
				found.Add(colliders[i]);
		}
		return found;
	}

	bool IsMine(Collider c)
	{
		return IsPartOf(c, transform);
	}

	static bool IsPartOf(Collider c, Transform owner)
	{
		for (Transform t = c.transform; t != null; t = t.parent)
		{
			if (t == owner)
				return true;
		}
		return false;
	}

	static Vector3 Flat(Vector3 v)
	{
		v.y = 0f;
		return v.normalized;
	}
}
