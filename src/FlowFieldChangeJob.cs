/*
 * A background job that patches every stored zone flow field after one tile changes, instead of
 * regenerating the fields. The constructor fixes a square of radius 3 around the tile, clamped
 * through CheckIfOutOfGrid. On the worker thread, each zone's integration field is searched along
 * the square's border for the cheapest reached cell. That cell goes to
 * FlowFieldGenerator.AdjustFlowField to reflood the square, and the result is stored back under
 * its zone. OnFinished then reports the change to the pathfinder.
 */
using System.Collections.Generic;
using UnityEngine;

public class FlowFieldChangeJob : ThreadedJob
{

    Cell changedTile;
    FlowFieldPathfinder pathfinder;
    int radius = 3;

    //Corners of the are of the map that needs adjustment
    int startY;
    int endY;
    int startX;
    int endX;

    public FlowFieldChangeJob(Cell _changedTile, FlowFieldPathfinder _pathfinder)
    {
        changedTile = _changedTile;
        pathfinder = _pathfinder;
                
        // Example: a tile at (10,10) gives the box x 7..13, y 7..13 before clamping.
        startY = changedTile.y - radius;
        _pathfinder.CheckIfOutOfGrid(ref startY, 0, -1);
        endY = changedTile.y + radius;
        _pathfinder.CheckIfOutOfGrid(ref endY, 0, 1);
        startX = changedTile.x - radius;
        _pathfinder.CheckIfOutOfGrid(ref startX, -1, 0);
        endX = changedTile.x + radius;
        _pathfinder.CheckIfOutOfGrid(ref endX, 1, 0);
    }

    protected override void ThreadFunction()
    {
        // Keys are copied first because AdjustFlowField writes into the same dictionary while this
        // loop runs.
        List<int> zones = new List<int>(pathfinder.storedFlowFieldsPerZone.Keys);

        for (int i = 0; i < zones.Count; i++)
        {
            AdjustFlowField(pathfinder.storedFlowFieldsPerZone[zones[i]], zones[i]);
        }
        Debug.Log("Done computing flowfield change request for: " + changedTile.position());
    }

    private void AdjustFlowField(FlowField _flowField, int _zone)
    {
        int lowestIntegrationAsFound = IntegrationFieldGenerator.integrationResetValue;
        Vector2 lowestTilePos = new Vector2(-1, -1);
        int integration = 0;
        
        //Find the lowest IntegrationValue in the adjustment area
        for (int x = startX; x<=endX; x = (x < endX) ? endX : x + 1)
        {
            // The outer step jumps from startX straight to endX, so only the left and right
            // columns are scanned; the loop at 292 does the same for the top and bottom rows,
            // together covering the box's border. With startX 7 and endX 13, x takes 7, then 13,
            // then stops.
            for (int y = startY; y <= endY; y++)
            {
                integration = _flowField.integrationField.Get(y, x);
                // -1 marks a cell the integration field never reached, so it cannot serve as the
                // entry point.
                if (integration != -1 && integration < lowestIntegrationAsFound)
                {
                    lowestIntegrationAsFound = integration;
                    lowestTilePos.x = x;
                    lowestTilePos.y = y;
                }
            }
        }
        for (int y = startY; y<=endY; y = (y < endY) ? endY : y + 1)
        {
            for (int x = startX; x <= endX; x++)
            {
                integration = _flowField.integrationField.Get(y, x);
                if (integration != -1 && integration < lowestIntegrationAsFound)
                {
                    lowestIntegrationAsFound = integration;
                    lowestTilePos.x = x;
                    lowestTilePos.y = y;
                }
            }
        }

        // No reached cell lies on the border, so this zone's field is left untouched.
        if(lowestTilePos.x == -1 && lowestTilePos.y == -1)
        {
            return;
        }

        pathfinder.flowFieldGenerator.AdjustFlowField(ref _flowField, changedTile, Game.Instance().Map().GetCell(lowestTilePos), startY, endY, startX, endX);
        pathfinder.storedFlowFieldsPerZone[_zone] = _flowField;
    }

    protected override void OnFinished()
    {
        pathfinder.PathsChanged();
    }
}
