/*
 * Holds a threat's settings on top of its collision info and draws them as editor gizmos. Buffer,
 * threat level, fixed and active flags are kept in fields here that back the overridden base
 * properties. DoDrawGizmos draws the centerline only once CalcCenterLine has set a non-zero
 * origin.
 */
using UnityEngine;

public class CYThreatInfo : CYCollisionInfo {
	public enum TriggerEnum : byte { DoesNothing, CausesDamage, NegatesThreat }
	public TriggerEnum CanTrigger;
	public bool ShootGameObject = true;
	public Transform ShootThisObject;
	public bool Hurry = true; // if threat should trigger sooner, advance start time by TimeToTarget
	private bool _fixed = true;
	public override float Buffer { get { return _buffer; } set { _buffer = value; } }
	public override float ThreatLevel { get { return _threatLevel; } set { _threatLevel = value; } }
	public override bool Fixed { get { return _fixed; } set { _fixed = value; } }
	public override bool ActiveThreat { get { return _active; } set { _active = value; } }
	public float TriggerDuration;
	public float EffectRadius;
	public float ReactionTime;
	public bool Wait; // wait for threat to trigger before asking threats monitor for next threat

    private float _buffer;
    public float _threatLevel;
	private bool _active;

	private Vector3 _centerlineOrigin = Vector3.zero;
	private Vector3 _centerlineDirection = Vector3.zero;
	public Vector3 CenterLineOrigin { get { return _centerlineOrigin; } }
	public Vector3 CenterLineDirection { get { return _centerlineDirection; } }
	/// <summary>
	/// Starts ExtentZ behind the position, at the back face, and casts forward 2×ExtentZ against
	/// the LOS simple mask. A hit shortens the direction so it ends at the hit point; otherwise it
	/// spans the full depth. With ExtentZ 5, the origin is 5 back and the length is 10, or less on
	/// a hit.
	/// </summary>
	public void CalcCenterLine () {
		_centerlineOrigin = MyPosition + MyTransform.forward * -ExtentZ;
		RaycastHit hit;
		if (Physics.Raycast (_centerlineOrigin, MyTransform.forward, out hit, ExtentZ * 2.0f, CYTagsManager.LOSSimpleMask.value)) {
			_centerlineDirection = hit.point - _centerlineOrigin;
		} else
			_centerlineDirection = MyTransform.forward * ExtentZ * 2.0f;
	}

	protected override void DoDrawGizmos () {
		base.DoDrawGizmos ();

		// centerline, trigger radius, can-be-negated radius
		Gizmos.color = Color.grey;
		Vector3 c = transform.position + CenterOffset;
		// The outline is widened by the buffer: the radius plus the buffer for radius areas, and
		// each extent plus the buffer for extents areas.
		switch (_areaType) {
		case AreaEnum.radius:
			Gizmos.DrawWireSphere (c, _radius + _buffer);
			break;
		case AreaEnum.extents:
			DrawRectangle (c, transform.forward * (_extentZ + _buffer), transform.right * (_extentX + _buffer));
			break;
		}
		if (EffectRadius > 0) {
			Gizmos.color = Color.Lerp (Color.grey, Color.magenta, 0.2f);
			Gizmos.DrawWireSphere (c, EffectRadius);
		}
		if (_centerlineOrigin != Vector3.zero) {
			Gizmos.color = Color.Lerp (Color.grey, Color.magenta, 0.2f);
			Gizmos.DrawLine (_centerlineOrigin, _centerlineOrigin + _centerlineDirection);
		}
	}
}
