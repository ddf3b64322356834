using UnityEngine;
using System;
using System.Collections.Generic;

namespace Valrinix {
	// Path searches on the navigation graph. Paths start with the start point and reach the callback
	// on a later frame; error is true when there is no path.
	public interface IPathFinder
	{
		void Initialize();
		Vector3 GetNearestWalkable(Vector3 position);
		Vector3 GetNearestNodeOnGraph(Vector3 position, ref int graph);
		Vector3 GetNearestNodeOnGraph(Vector3 position, ref int graph, out int x, out int z);
		void StartPathCalc(Vector3 start, Vector3 end, Action<List<Vector3>, bool> callback);
		void StartAwayPathCalc(Vector3 start, Vector3 avoid, int cost, Action<List<Vector3>, bool> callback);
	}
}
