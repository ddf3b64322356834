/*
 * Declares the ship's sensors: the in-range sight list, an on/off switch, clearing, and heading.
 */
using UnityEngine;
using System.Collections.Generic;

// The ship's sensors (CYSensorsManager).
public interface IShipSensors
{
	List<SightReference> InRangeList { get; }
	void ToggleSensorsManager(bool on);
	void ClearSensors();
	void SetSensorsHeading(Vector3 heading, bool reset = false);
}
