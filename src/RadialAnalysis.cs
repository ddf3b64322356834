/*
 * Samples sixteen directions around a point to find open distances and cover spots for ships.
 * Static tables fix the directions once, and each instance keeps the last radial center, distances
 * and positions plus reusable lists for cover work. CalcRadialCover fans rays across a facing,
 * while CalcRadialHiding rings a point and, if it finds little cover, falls back to
 * CalcRadialPositions, overwriting the stored radials.
 */
using UnityEngine;
using System.Collections.Generic;

public class RadialAnalysis 
{
	public const int NumRadials = 16;
	/// <summary>
	/// Unit directions 22.5 degrees apart round the full circle, index 0 along forward.
	/// </summary>
	private static Vector3[] _radialOffsets360;
	/// <summary>
	/// Yaw rotations from -60 degrees at index 0 to +52.5 at index 15 in 7.5 degree steps.
	/// </summary>
	private static Quaternion[] _radialAngles120;
	
	static RadialAnalysis()
	{
		_radialOffsets360 = new Vector3[NumRadials];
		_radialAngles120 = new Quaternion[NumRadials];
		
		float rot = 22.5f;
		for (int i = 0; i < NumRadials; i++) 
		{
			_radialOffsets360[i] = Quaternion.Euler(0f, rot * i, 0f) * Vector3.forward;
		}
		
		rot = 7.5f;
		for (int i = 0; i < NumRadials; i++) 
		{
			_radialAngles120[i] = Quaternion.Euler(0f, rot * (i - 8), 0f );
		}
	}
	
	public static Vector3[] RadialOffsets360
	{
		get { return _radialOffsets360; }
	}
	
	private Vector3 _radialCenter = Vector3.zero;
	public Vector3 RadialCenter
	{
		get { return _radialCenter; }
		set { _radialCenter = value; }
	}
	
	private float[] _radialDistances = new float[NumRadials];
	public float[] RadialDistances
	{
		get { return _radialDistances; }
	}
	
	private Vector3[] _radialPositions = new Vector3[NumRadials];
	public Vector3[] RadialPositions
	{
		get { return _radialPositions; }
	}
	
	// various scratch items for members
	private List<Vector3> _coverPositions;
	public List<Vector3> CoverPositions
	{
		get { return _coverPositions; }
	}
	
	private List<Collider> _currentHits;
	private List<Collider> _previousHits;
	private List<Collider> _swapHitsTemp;
	private List<CoverPointSet> _cpSets;
	
	/// <summary>
	/// Minimum run of adjacent cover points CalcRadialCover accepts as one spot.
	/// </summary>
	private int _shipSize;
	public bool _background;
	
	
	public RadialAnalysis(int shipsize, bool background)
	{
		_shipSize = shipsize;
		_background = background;
	}
	
	public void ClearRadials()
	{
		_radialCenter = Vector3.zero;
		for (int i = 0; i < NumRadials; i++) 
		{
			_radialDistances[i] = 0f;
			_radialPositions[i] = Vector3.zero;
		}
	}
	
	public void ClearCover()
	{
		if (_coverPositions != null) 
		{
			_coverPositions.Clear();
		}
	}
	
	public void CalcRadialPositions(Vector3 center, float range, float offset)
	{
		_radialCenter = center;
		
		if (range <= 0)
		{
			range = 0.1f;
		}
		
		RaycastHit hit;
		bool hitValid;
		
		for (int i = 0; i < NumRadials; i++) 
		{
			// Background mode skips physics and places every radial at full range, ignoring
			// offset.
			if (_background)
			{
				_radialDistances[i] = range;
				_radialPositions[i] = center + (_radialOffsets360[i] * range);
			} 
			else 
			{
				hitValid = Physics.Raycast(center, _radialOffsets360[i], out hit, range, CYTagsManager.LOSSimpleMask.value);
				// Hit distance, or full range on a miss, less offset; e.g. range 30, hit at 12,
				// offset 2 gives 10, while a non-positive result leaves a zero position.
				_radialDistances[i] = (hitValid ? hit.distance : range) - offset;
				if (_radialDistances[i] > 0f)
				{
					_radialPositions[i] = center + (_radialOffsets360[i] * _radialDistances[i]);
				} 
				else 
				{
					_radialPositions[i] = Vector3.zero;
				}
			}
		}
	}
	
	public Vector3 ScaleRadialPosition(int i, float scale, Vector3 radial)
	{
		// Clamps radial to length scale along direction i and returns an offset from the center,
		// not a world point.
		if (radial.magnitude > scale)
		{
			return _radialOffsets360[i] * scale;
		}
		return radial;
	}
	
	public int GetClosestRadialIndex(Vector3 position)
	{
		// A zero center counts as unset, giving -1 before CalcRadialPositions or after
		// ClearRadials.
		if (_radialCenter != Vector3.zero) 
		{
			return GetClosestRadialIndex(position, _radialCenter);
		} 
		return -1;
	}
	
	public int GetClosestRadialIndex(Vector3 position, Vector3 center)
	{
		Vector3 dir = position - center;
		float closest = float.MaxValue;
		int closestIndex = -1;
		
		for (int i = 0; i < NumRadials; i++)
		{
			float test = Vector3Extensions.Angle(dir, _radialOffsets360[i]);
			if (test < closest) 
			{
				closest = test;
				closestIndex = i;
			}
		}
		
		return closestIndex;
	}
	
	public static int RadialMod(int i)
	{
		return MathExtensions.Mod(i, NumRadials);
	}
	
	public static int RadialDiff(int i, int j)
	{
		// Steps between two indices the short way round; e.g. 1 and 15 differ by 14, which is at
		// least 8, so the result is 2.
		int diff = Mathf.Abs(i - j);
		if (diff >= NumRadials / 2)
		{
			return NumRadials - diff;
		} 
		return diff;
	}
	
	public static int RadialDiff(int i, int j, out bool clockwise)
	{
		int diff = i - j;
		int absdiff = Mathf.Abs(diff);
		int abstest = (absdiff < (NumRadials / 2)) ? absdiff : NumRadials - absdiff;
		// Without a wrap clockwise is true when i is below j, with a wrap when i is above j; e.g.
		// i=3, j=5 gives true, and i=1, j=15 gives false.
		if (absdiff == abstest)
		{
			clockwise = diff < 0;
		}
		else 
		{
			clockwise = diff > 0;
		} 
		return abstest;
	}
	
	public void CalcRadialCover(Vector3 center, Vector3 direction, float range, float offset) 
	{
		if (range <= 0f) 
		{
			range = 0.1f;
		} 
		
		// Lists are made on first use and cleared on later calls, so CoverPositions only holds the
		// latest call's result.
		if (_coverPositions == null || _cpSets == null)
		{
			// Prime the pump, pre-recycle
			_coverPositions = new List<Vector3>();
			_currentHits = new List<Collider>();
			_previousHits = new List<Collider>();
			_cpSets = new List<CoverPointSet>();
		} 
		else 
		{
			// Start anew
			_coverPositions.Clear();
			_currentHits.Clear();
			_previousHits.Clear();
			if (_cpSets != null) 
			{
				CoverPointSet.Recycle(_cpSets);
			}
		}
		
		// 16 offset directions (7.5 degrees apart)
		for (int i = 0; i < NumRadials; i++)
		{
			// Rays start range out along each fanned axis and cast back toward the center, so hits
			// lie on obstacle faces turned away from it, and offset pushes each point further out.
			Vector3 axis = (_radialAngles120[i] * direction).normalized;
			Vector3 start = center + (axis * range);
			RaycastHit[] hits = Physics.RaycastAll(start, -axis, range, CYTagsManager.LOSSimpleMask.value); // OK per tick
			
			for (int j = 0; j < hits.Length; j++) 
			{
				Vector3 pos = hits[j].point + (axis * offset);
				Vector3 above = new Vector3(pos.x, 200f, pos.z); 
				// Points with geometry above them, found by a ray dropped from height 200, are
				// rejected.
				if (!Physics.Raycast(above, (pos - above), 200f, CYTagsManager.LOSSimpleMask.value))
				{
					_currentHits.Add(hits[j].collider);
					// Points group by collider: a new collider opens a set, one missed by the
					// previous radial or over 10 units from its last point starts a new run,
					// otherwise the run grows.
					CoverPointSet cps = _cpSets.Find(p => p.Col == hits[j].collider);
					if (cps == null) 
					{
						// add new set for this collider
						_cpSets.Add(CoverPointSet.NewCPSet(hits[j].collider, pos));
					} 
					else if (!_previousHits.Contains(hits[j].collider) || Vector3Extensions.Distance(pos, cps.LastPos) > 10f) 
					{
						// previous radial didn't hit this collider -or- its too far away, start new set
						cps.AddSet(pos);
					} 
					else 
					{
						// add to current set of positions
						cps.AddPos(pos);
					}
					
					if (!_currentHits.Contains(hits[j].collider)) 
					{
						_currentHits.Add(hits[j].collider);
					}
				}
			}
			// stash and clear
			_swapHitsTemp = _previousHits;
			_previousHits = _currentHits;
			_currentHits = _swapHitsTemp;
			_currentHits.Clear();
		}
		
		// Analyze sets: add positions large enough for ship
		for (int i = 0; i < _cpSets.Count; i++) 
		{
			for (int j = 0; j < _cpSets[i].Sets.Count; j++) 
			{
				// A run needs at least ship size points and gives its middle one; e.g. 5 points
				// with size 3 gives index 2.
				if (_cpSets[i].Sets[j].Count >= _shipSize)
				{
					int index = _cpSets[i].Sets[j].Count / 2;
					_coverPositions.Add(_cpSets[i].Sets[j][index]);
				}
			}
		}
	}
	
	public void CalcRadialHiding(Vector3 center, float range, float offset, bool noRadials = false) 
	{
		if (range <= 0f) 
		{
			range = 0.1f;
		} 
		
		if (_coverPositions == null || _cpSets == null)
		{
			// Prime the pump, pre-recycle
			_coverPositions = new List<Vector3>();
			_currentHits = new List<Collider>();
			_previousHits = new List<Collider>();
			_cpSets = new List<CoverPointSet>();
		} 
		else 
		{
			// Start anew
			_coverPositions.Clear();
			_currentHits.Clear();
			_previousHits.Clear();
			if (_cpSets != null) 
			{
				CoverPointSet.Recycle(_cpSets);
			}
		}	
		
		bool[] anyHits = new bool[NumRadials]; // need some record of which radials hit, to see if there is enough distance on radials for additional calcs
		
		for (int i = 0; i < NumRadials; i++)
		{
			bool anyHit = false;
			// Rays ring the full circle here, and later every kept point is added, not just run
			// midpoints.
			Vector3 start = center + (_radialOffsets360[i] * range);
			RaycastHit[] hits = Physics.RaycastAll(start, (center - start), range, CYTagsManager.LOSSimpleMask.value); // OK per tick
			
			for (int j = 0; j < hits.Length; j++) 
			{
				Vector3 pos = hits[j].point + (_radialOffsets360[i] * offset);
				Vector3 above = new Vector3(pos.x, 200f, pos.z); 
				if (!Physics.Raycast(above, (pos - above), 200f, CYTagsManager.LOSSimpleMask.value))
				{
					_currentHits.Add(hits[j].collider);
					anyHit = true;
					// add to sets
					CoverPointSet cps = _cpSets.Find(p => p.Col == hits[j].collider);
					if (cps == null) 
					{
						// add new set
						_cpSets.Add(CoverPointSet.NewCPSet(hits[j].collider, pos));
					} // add new set to existing list
					else if (!_previousHits.Contains(hits[j].collider) || Vector3Extensions.Distance(pos, cps.LastPos) > 10f) 
					{
						cps.AddSet(pos);
					} // add to existing recent set
					else 
					{
						cps.AddPos(pos);
					}
					
					if (!_currentHits.Contains(hits[j].collider)) 
					{
						_currentHits.Add(hits[j].collider);
					}
				}
			}
			
			anyHits[i] = anyHit;
			
			// stash collider records and clear
			_swapHitsTemp = _previousHits;
			_previousHits = _currentHits;
			_currentHits = _swapHitsTemp;
			_currentHits.Clear();
		}
		
		// Add back all cover positions
		for (int i = 0; i < _cpSets.Count; i++) 
		{
			for (int j = 0; j < _cpSets[i].Sets.Count; j++) 
			{
				for (int k = 0; k < _cpSets[i].Sets[j].Count; k++) 
				{
					_coverPositions.Add(_cpSets[i].Sets[j][k]);
				}
			}
		}
		
		// Six or more points, or noRadials, end the call before the stored radials are replaced.
		if (noRadials || _coverPositions.Count >= 6) 
		{
			// already got some cover, or ...
			return;
		}
		
		// Hide on radials if there is enough distance between radials to offer cover
		CalcRadialPositions(center, range, offset);
		
		// A radial misses when it hit cover, is blocked, or is shorter than 0.75 of range minus 4;
		// e.g. range 20 needs 12.
		float minPosDist = range - 4f;
		int missHits = 0;
		for (int i = 0; i < NumRadials; i++)
		{
			if (anyHits[i] || _radialPositions[i] == Vector3.zero || RadialDistances[i] < minPosDist * .75) 
			{
				missHits++;
			}
		}
		
		int spacing = 2;
		
		// More than two misses relaxes the needed length to 0.75 of range and the gap to one
		// radial; e.g. range 20 drops from 16 to 15.
		if (missHits > 2)
		{
			minPosDist = range * .75f;
			spacing = 1;
		}
		
		// skip counts good radials to pass before the next pick, and a bad radial resets it; with
		// all radials good, spacing 2 picks 1, 4, 7, 10, 13 and spacing 1 the odd indices, with no
		// wrap from 15 to 0.
		int skip = 1;
		for (int i = 0; i < NumRadials; i++)
		{
			if (anyHits[i] || _radialPositions[i] == Vector3.zero || RadialDistances[i] < minPosDist) 
			{
				skip = 0;
			}
			else if (skip == 0)
			{
				_coverPositions.Add(_radialPositions[i]);
				skip = spacing;
			} 
			else 
			{
				skip--;
			}
		}
	}
}
