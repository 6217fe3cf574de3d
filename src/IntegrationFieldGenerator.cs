/*
 * Builds integration fields, the cost of reaching each cell from a set of destination cells, by
 * flooding outward over walkable neighbours. Costs are written into each Cell's integrationValue
 * during the search, and a cell is only ever lowered from what it already holds, which Reset
 * returns to integrationResetValue. The open list is worked first-in first-out, and a cell is
 * queued again whenever a cheaper cost reaches it, so values settle at the minimum sum of
 * special_cost along any path. The closed list is copied into an IntegrationField and handed to
 * FlowFieldGenerator.IntegrationFieldDone before the reset.
 */
using System.Collections.Generic;
using UnityEngine;
using CooperativeAstar;
using UnityEngine.Profiling;

public class IntegrationFieldGenerator
{
    List<Cell> openSearchList = new List<Cell>();
    List<Cell> closedSearchList = new List<Cell>();
    List<Cell> neighbours = new List<Cell>();

    int newIntegrationValue;
    /// <summary>
    /// Cost for unreached cells; any real path cost compares below it.
    /// </summary>
    public static int integrationResetValue = 2000000000;

    string modifier;

    /// <summary>
    /// Destinations start at cost 0 and seed the open list, which must already be empty; Reset
    /// leaves it so after each run.
    /// </summary>
    private void Setup(List<Cell> _destinations)
    {
        newIntegrationValue = 0;

        for (int i = 0; i < _destinations.Count; i++)
        {
            _destinations[i].integrationValue = 0;
            openSearchList.Add(_destinations[i]);
        }
    }

    /// <summary>
    /// Marks the area's cells so the area searches can tell them apart; ResetArea clears both the
    /// marks and their costs.
    /// </summary>
    private void SetupArea(List<Cell> _areaTiles)
    {
        for(int i = 0; i < _areaTiles.Count; i++)
        {
            _areaTiles[i].areaTile = true;
        }
    }

    private void ResetArea(List<Cell> _areaTiles)
    {
        for(int i = 0; i < _areaTiles.Count; i++)
        {
            _areaTiles[i].areaTile = false;
            _areaTiles[i].integrationValue = integrationResetValue;
        }
    }

    /// <summary>
    /// Every cell given a cost also passes through the closed list, because the loops run until the
    /// open list empties, so this restores all of them.
    /// </summary>
    private void Reset()
    {
        for (int i = 0; i < closedSearchList.Count; i++)
        {
            closedSearchList[i].integrationValue = integrationResetValue;
        }

        openSearchList.Clear();
        closedSearchList.Clear();
        neighbours.Clear();
    }

    public void GenerateIntegrationField(List<Cell> _destinations, FlowFieldGenerator _flowFieldGenerator, string modifier)
    {
        this.modifier = modifier;

        Setup(_destinations);

        // Example with unit costs: destination D holds 0, and its neighbour N gets 1 and is
        // queued. If a later route offers N less, N is lowered and queued again, so a cell can
        // appear in closedSearchList more than once. The IntegrationField copy then just writes
        // the same final value twice.
        while (openSearchList.Count > 0)
        {
            neighbours = openSearchList[0].neighbors(false);
            
            for (byte i = 0; i < neighbours.Count; i++)
            {
                if (neighbours[i].IsProperty(Cell.Property.Walkable, modifier))
                {
                    newIntegrationValue = openSearchList[0].integrationValue + neighbours[i].special_cost(modifier);
                    
                    if (newIntegrationValue < neighbours[i].integrationValue)
                    {
                        neighbours[i].integrationValue = newIntegrationValue;
                        openSearchList.Add(neighbours[i]);
                    }
                }
            }

            closedSearchList.Add(openSearchList[0]);
            openSearchList.RemoveAt(0);
        }

        _flowFieldGenerator.IntegrationFieldDone(new IntegrationField(closedSearchList), closedSearchList, _destinations);

        Reset();
    }

    public void GenerateIntegrationFieldNEW(List<Cell> _destinations, FlowFieldGenerator _flowFieldGenerator, string modifier = null)
    {
        this.modifier = modifier;

        Setup(_destinations);

        while (openSearchList.Count > 0)
        {
            neighbours = openSearchList[0].neighbors(false);

            for (byte i = 0; i < neighbours.Count; i++)
            {
                if (neighbours[i].IsProperty(Cell.Property.Walkable, modifier))
                {
                    // Walkway cells are entered only through an entrance, and only from the side
                    // CheckIfRightSideOfEntree accepts; ordinary cells pass freely.
                    if (!neighbours[i]._walkway || (neighbours[i]._walkwayEntree && FlowFieldPathfinder.Instance.CheckIfRightSideOfEntree(openSearchList[0], neighbours[i])))
                    {
                        newIntegrationValue = openSearchList[0].integrationValue + neighbours[i].special_cost(modifier);

                        if (newIntegrationValue < neighbours[i].integrationValue)
                        {
                            neighbours[i].integrationValue = newIntegrationValue;
                            openSearchList.Add(neighbours[i]);
                        }
                    }
                }
            }

            closedSearchList.Add(openSearchList[0]);
            openSearchList.RemoveAt(0);
        }

        _flowFieldGenerator.IntegrationFieldDone(new IntegrationField(closedSearchList), closedSearchList, _destinations);

        Reset();
    }

    public void GenerateAreaIntegrationField(List<Cell> _destinations, List<Cell> _areaTiles, FlowFieldGenerator _flowFieldGenerator, bool _areaBorder)
    {
        Setup(_destinations);
        SetupArea(_areaTiles);

        // Border mode gives area cells a cost but never expands from them, so the flood stops at
        // the area's edge. All mode only ever enters area cells.
        if (_areaBorder) GenerateAreaIntegrationFieldBorder(_destinations, _areaTiles, _flowFieldGenerator);
        else GenerateAreaIntegrationFieldAll(_destinations, _areaTiles, _flowFieldGenerator);

        _flowFieldGenerator.IntegrationFieldDone(new IntegrationField(closedSearchList), closedSearchList, _destinations);

        ResetArea(_areaTiles);
        Reset();
    }

    private void GenerateAreaIntegrationFieldBorder(List<Cell> _destinations, List<Cell> _areaTiles, FlowFieldGenerator _flowFieldGenerator)
    {
        while (openSearchList.Count > 0)
        {
            neighbours = openSearchList[0].neighbors(false);

            for (byte i = 0; i < neighbours.Count; i++)
            {
                if (neighbours[i].IsProperty(Cell.Property.Walkable, modifier))
                {
                    if (!neighbours[i]._walkway || (neighbours[i]._walkwayEntree && FlowFieldPathfinder.Instance.CheckIfRightSideOfEntree(openSearchList[0], neighbours[i])))
                    {
                        newIntegrationValue = openSearchList[0].integrationValue + neighbours[i].special_cost(modifier);

                        if (newIntegrationValue < neighbours[i].integrationValue)
                        {
                            // An area cell keeps its new cost but is not queued, which is what
                            // ends the flood at the area.
                            neighbours[i].integrationValue = newIntegrationValue;

                            //Keep searching
                            if (!neighbours[i].areaTile)
                            {
                                openSearchList.Add(neighbours[i]);
                            }
                        }
                    }
                }
            }

            closedSearchList.Add(openSearchList[0]);
            openSearchList.RemoveAt(0);
        }
    }
        
    private void GenerateAreaIntegrationFieldAll(List<Cell> _destinations, List<Cell> _areaTiles, FlowFieldGenerator _flowFieldGenerator)
    {
        while (openSearchList.Count > 0)
        {
            neighbours = openSearchList[0].neighbors(false);

            for (byte i = 0; i < neighbours.Count; i++)
            {
                if (neighbours[i].areaTile && neighbours[i].IsProperty(Cell.Property.Walkable, modifier))
                {
                    if (!neighbours[i]._walkway || (neighbours[i]._walkwayEntree && FlowFieldPathfinder.Instance.CheckIfRightSideOfEntree(openSearchList[0], neighbours[i])))
                    {
                        newIntegrationValue = openSearchList[0].integrationValue + neighbours[i].special_cost(modifier);

                        if (newIntegrationValue < neighbours[i].integrationValue)
                        {
                            neighbours[i].integrationValue = newIntegrationValue;
                            openSearchList.Add(neighbours[i]);
                        }
                    }
                }
            }

            closedSearchList.Add(openSearchList[0]);
            openSearchList.RemoveAt(0);
        }
    }

    /// <summary>
    /// Repairs a stored field after changedTile was built on, reading and writing the field's own
    /// array rather than cell values. changedTile is set to the sentinel first, then the flood
    /// restarts from lowestTilePos and stays inside startX..endX and startY..endY. A neighbour
    /// takes the new cost when it is less than or equal to the stored one and is then queued.
    /// Example: entry value 5 and step cost 1 turn a stored 8 into 6.
    /// </summary>
    public void AdjustIntegrationField(ref FlowField _flowField, Cell changedTile, Cell lowestTilePos, int startY, int endY, int startX, int endX, FlowFieldGenerator _flowFieldGenerator)
    {
        //Tile that has been builten on becomes infinitely high value, effectively being ignored
        _flowField.integrationField.Set(changedTile.y, changedTile.x, integrationResetValue);
        changedTile.integrationValue = integrationResetValue;

        openSearchList.Add(lowestTilePos);
        
        while (openSearchList.Count > 0)
        {
            neighbours = openSearchList[0].neighbors(false);
            
            /* For each neighbour we check:
            *   3 If new integration value is lower than previous integration value, and lower than or equal to IntegrationResetValue.
            *   1 If the neighbour is walkable.
            *   2 If the neighbour is inside the size of the area that needs adjustment.
            *   If 1 and 2 is true, replace set the neighbours integration value to 3, and re-check the neighbours.            
            */
            for (byte i = 0; i < neighbours.Count; i++)
            {
                if (neighbours[i].x <= endX && neighbours[i].x >= startX && neighbours[i].y <= endY && neighbours[i].y >= startY && neighbours[i].IsProperty(Cell.Property.Walkable, modifier))
                {
                    newIntegrationValue = _flowField.integrationField.Get(openSearchList[0].y, openSearchList[0].x) + neighbours[i].special_cost(modifier);

                    if(newIntegrationValue <= _flowField.integrationField.Get(neighbours[i].y, neighbours[i].x))
                    {
                        _flowField.integrationField.Set(neighbours[i].y, neighbours[i].x, newIntegrationValue);
                        openSearchList.Add(neighbours[i]);
                    }
                }
            }

            closedSearchList.Add(openSearchList[0]);
            openSearchList.RemoveAt(0);
        }

        _flowFieldGenerator.IntegrationFieldAdjusted(ref _flowField, closedSearchList);

        Reset();
    }
}
