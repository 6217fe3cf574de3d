/*
 * Runs a flow-field request for one zone as a ThreadedJob. The result is stored in the
 * pathfinder's per-zone dictionary, and OnFinished tells the pathfinder which zone is done.
 */
using System.Collections.Generic;

public class SearchPathJob : ThreadedJob
{
	public int zoneIndex;
	private List<Cell> destinations;
	private FlowFieldPathfinder pathfinder;
	private string modifier;

	public SearchPathJob(List<Cell> _destinations, int _zoneIndex, FlowFieldPathfinder _pathfinder, string _modifier = null, string _tag = null) {
		destinations = _destinations;
		zoneIndex = _zoneIndex;
		pathfinder = _pathfinder;
		modifier = _modifier;
		tagName = _tag;
	}
	
	protected override void ThreadFunction() {
		pathfinder.flowFieldGenerator.GenerateFlowFieldRequest(destinations, modifier);

		// An existing entry is overwritten and a missing one added, so each zone keeps only its
		// latest field.
		if (pathfinder.storedFlowFieldsPerZone.ContainsKey(zoneIndex)) {
			// Reads GetFlowField right after the request, so it takes whatever field the generator
			// holds at that point.
			pathfinder.storedFlowFieldsPerZone[zoneIndex] = pathfinder.flowFieldGenerator.GetFlowField();
		} else {
			pathfinder.storedFlowFieldsPerZone.Add(zoneIndex, pathfinder.flowFieldGenerator.GetFlowField());
		}
	}

	protected override void OnFinished() 
	{
		pathfinder.PathFinished(zoneIndex);
	}
}
