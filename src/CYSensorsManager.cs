using UnityEngine;
using System.Collections.Generic;

// The ship's sensors. While on, each frame keeps the objects of the enemy layers within view range
// in InRangeList. An object in the searchlight cone (or within NearRange) and in line of sight gains
// awareness, faster the nearer it is, and loses it otherwise; awareness sets its visibility state.
public class CYSensorsManager : MonoBehaviour, IShipSensors
{
	public float ViewRange = 70f;			// used when the ship has no ShipAIBase
	public float ViewAngle = 90f;			// full width of the searchlight cone
	public float NearRange = 15f;			// seen all around within this distance
	public float SweepRate = 90f;			// degrees per second at heading speed 1
	public float CuriousTime = 1f;		// seconds of sight to become CURIOUS
	public float AwareTime = 3f;			// ... AWARE
	public float IdentifiedTime = 5f;		// ... IDENTIFIED
	public float ForgetRate = 0.5f;			// awareness lost per second out of sight

	List<SightReference> _inRangeList = new List<SightReference>();
	bool _on;
	Vector3 _heading = Vector3.forward;		// local searchlight direction
	Vector3 _targetHeading = Vector3.forward;
	float _headingSpeed = 1f;

	ICYGameInterface _cy;
	ShipAIBase _ship;

	public List<SightReference> InRangeList { get { return _inRangeList; } }

	public void ToggleSensorsManager(bool on)
	{
		_on = on;
	}

	public void ClearSensors()
	{
		_inRangeList.Clear();
	}

	/// <summary>
	/// Turns the searchlight toward heading, in the ship's frame; its length scales the turn rate.
	/// Reset points it there at once.
	/// </summary>
	public void SetSensorsHeading(Vector3 heading, bool reset = false)
	{
		Vector3 h = Flat(heading);
		if (h == Vector3.zero)
			return;
		_targetHeading = h;
		_headingSpeed = heading.magnitude;
		if (reset)
			_heading = h;
	}

	void Update()
	{
		if (!_on)
			return;
		if (_cy == null)
		{
			_cy = GetComponent(typeof(ICYGameInterface)) as ICYGameInterface;
			_ship = GetComponent<ShipAIBase>();
			if (_cy == null)
				return;
		}
		float dt = Time.deltaTime;
		TurnSearchLight(dt);

		float range = _ship != null ? _ship.ViewRange : ViewRange;
		Vector3 myPosition = transform.position;
		Vector3 lightDirection = Flat(transform.TransformDirection(_heading));

		// objects in range now
		List<GameObject> inRange = new List<GameObject>();
		Collider[] colliders = Physics.OverlapSphere(myPosition, range, CYTagsManager.EnemiesMask.value);
		for (int i = 0; i < colliders.Length; i++)
		{
			Transform root = _cy.GetRootTransform(colliders[i].transform);
			if (root == transform || inRange.Contains(root.gameObject))
				continue;
			if (Vector3.Distance(root.position, myPosition) <= range)
				inRange.Add(root.gameObject);
		}

		// drop objects gone or out of range, add new ones
		for (int i = 0; i < _inRangeList.Count; i++)
		{
			if (_inRangeList[i].gameObject == null || !inRange.Contains(_inRangeList[i].gameObject))
				_inRangeList.RemoveAt(i--);
		}
		for (int i = 0; i < inRange.Count; i++)
		{
			if (_inRangeList.Find(s => s.gameObject == inRange[i]) == null)
				_inRangeList.Add(new SightReference(inRange[i]));
		}

		// awareness
		for (int i = 0; i < _inRangeList.Count; i++)
		{
			SightReference sight = _inRangeList[i];
			Transform t = sight.gameObject.transform;
			Vector3 toObject = t.position - myPosition;
			float distance = toObject.magnitude;
			bool inLight = distance <= NearRange || Vector3.Angle(lightDirection, Flat(toObject)) <= ViewAngle * 0.5f;
			if (inLight && _cy.LOS.HasLOSSimple(t, range))
			{
				// at the edge of range one second counts one, next to the ship three
				sight.Awareness += dt * (1f + 2f * (1f - distance / range));
				sight.lastSeenLocation = t.position;
				sight.lastKnownVelocity = _cy.GetVelocity(t);
			}
			else
				sight.Awareness = Mathf.Max(sight.Awareness - dt * ForgetRate, 0f);

			if (sight.Awareness >= IdentifiedTime)
				sight.visibilityState = VisibilityStates.IDENTIFIED;
			else if (sight.Awareness >= AwareTime)
				sight.visibilityState = VisibilityStates.AWARE;
			else if (sight.Awareness >= CuriousTime)
				sight.visibilityState = VisibilityStates.CURIOUS;
			else
				sight.visibilityState = VisibilityStates.UNAWARE;
		}
	}

	void TurnSearchLight(float dt)
	{
		float angle = SignedAngle(_heading, _targetHeading);
		float step = SweepRate * _headingSpeed * dt;
		if (Mathf.Abs(angle) <= step)
			_heading = _targetHeading;
		else
			_heading = Quaternion.AngleAxis(angle > 0f ? step : -step, Vector3.up) * _heading;
	}

	static float SignedAngle(Vector3 from, Vector3 to)
	{
		return Mathf.Atan2(Vector3.Cross(from, to).y, Vector3.Dot(from, to)) * Mathf.Rad2Deg;
	}

	static Vector3 Flat(Vector3 v)
	{
		v.y = 0f;
		return v.normalized;
	}
}
