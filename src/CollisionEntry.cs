using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One expected collision found by CYAvoidance: with what (Info, Other), when (Time, 0 for an
/// overlap), where (the C positions at that time), and the correction weights worked out for it.
/// Wall entries have no Info or Other.
/// </summary>
public class CollisionEntry : CYPoolableType {
	public CYAvoidance.CollisionEnum Type;
	public float Time;
	public CYCollisionInfo Info;
	public Transform Other;
	public Vector3 OtherCPosition;
	public Vector3 MyCPosition;
	public float Separation; // combined radii (plus buffer) that counts as a hit
	public bool Hard;
	public float Priority;
	public float ThreatLevel;
	public float AvoidSpeed = 1f;
	public float WeightLeft;
	public float WeightRight;

	// the side with the larger weight
	public CYAvoidance.CorrectionEnum AvoidDirection {
		get {
			if (WeightLeft > WeightRight) {
				return CYAvoidance.CorrectionEnum.left;
			}
			if (WeightRight > WeightLeft) {
				return CYAvoidance.CorrectionEnum.right;
			}
			return CYAvoidance.CorrectionEnum.none;
		}
	}

	//MEMORY pool
	private const int _EntryStartSize = 50;
	private const int _EntryBlockSize = 20;
	private static CYObjectPool<CollisionEntry> _pool = new CYObjectPool<CollisionEntry>(_EntryStartSize, _EntryBlockSize, true);

	public void ObjectPoolInit() {
	}

	public void ObjectPoolRecycle() {
		Type = CYAvoidance.CollisionEnum.none;
		Time = 0f;
		Info = null;
		Other = null;
		OtherCPosition = Vector3.zero;
		MyCPosition = Vector3.zero;
		Separation = 0f;
		Hard = false;
		Priority = 0f;
		ThreatLevel = 0f;
		AvoidSpeed = 1f;
		WeightLeft = 0f;
		WeightRight = 0f;
	}

	// a collision with an object; priority and threat level are taken from its info
	public static CollisionEntry NewCollisionEntry(CYAvoidance.CollisionEnum type, float time, CYCollisionInfo info, Transform other, Vector3 otherCPosition, Vector3 myCPosition, float separation, bool hard) {
		CollisionEntry retval = _pool.NewObject();
		retval.Type = type;
		retval.Time = time;
		retval.Info = info;
		retval.Other = other;
		retval.OtherCPosition = otherCPosition;
		retval.MyCPosition = myCPosition;
		retval.Separation = separation;
		retval.Hard = hard;
		retval.Priority = info.Priority;
		retval.ThreatLevel = info.ThreatLevel;
		return retval;
	}

	// a wall met by the bumpers or whiskers; walls do not give way, so the entry is hard
	public static CollisionEntry NewCollisionEntry(float time, Vector3 cPosition, float radius, float speedFactor, float weightLeft, float weightRight) {
		CollisionEntry retval = _pool.NewObject();
		retval.Type = CYAvoidance.CollisionEnum.wall;
		retval.Time = time;
		retval.MyCPosition = cPosition;
		retval.Separation = radius;
		retval.Hard = true;
		retval.AvoidSpeed = speedFactor;
		retval.WeightLeft = weightLeft;
		retval.WeightRight = weightRight;
		return retval;
	}

	public static void Recycle(IList<CollisionEntry> list) {
		for (int i = 0; i < list.Count; i++) {
			_pool.Recycle(list[i]);
		}
		list.Clear();
	}
}
