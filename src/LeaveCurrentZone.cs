/*
 * Passenger task with one action that moves the agent off where it stands. Inside a zone, it walks
 * to the nearest border cell that is walkable, indoors and on the agent's own side of the secure
 * area. Outside any zone but on a placeable cell, it steps to the first walkable, non-placeable
 * neighbour. It then waits for arrival and calls MoveNext.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
[JsonObject(IsReference = true)]
public class LeaveCurrentZone : PassengerTask
{
    [JsonConstructor]
    private LeaveCurrentZone() { }

    public LeaveCurrentZone(Agent.Passenger _agent)
    {
        agent = _agent;
    }

    protected override void _Start()
    {
        actions.Add(() => { Async(Leave()); });
        actions[curActionIndex]();
    }

    IEnumerator Leave()
    {
        agent.needs.Find<Needs.Boredom>((Needs.Boredom need) => { need.OnDoingNothing(); });

        // Zone lookup works in game coordinates, so the world position is converted first.
        Vector2 me = Game.current.WorldToGameCoords(agent.transform.position);
        Zone currentZone = Zone.FindAt(me);
        if (currentZone != null)
        {
            Vector2 target = me;
            float bestDistance = Mathf.Infinity;
            // Strict less-than keeps the first of several equally near border cells.
            foreach (Vector2 pos in currentZone.GetBorderV2())
            {
                // Secure must equal InSecureArea(), so the chosen exit stays on the agent's side
                // of the secure boundary.
                if (
                    Game.current.Map().IsProperty(Cell.Property.Walkable, pos)
                    && Game.current.Map().IsProperty(Cell.Property.Secure, pos) == agent.InSecureArea()
                    && Game.current.Map().IsProperty(Cell.Property.Indoors, pos)
                )
                {
                    float d = Vector2.Distance(pos, me);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        target = pos;
                    }
                }
            }
            // If no border cell qualified, target still equals me and no move is issued.
            if (target != me)
            {
                agent.mm.MoveTo(target);
                while (!agent.mm.isOnLocation)
                {
                    yield return null;
                }
            }
        }
        else
        {
            

            if (GameMap.isPlaceable(agent.mm.Position()))
            {
                foreach (Cell c in Game.current.Map().GetCell(agent.mm.Position()).neighbors(true))
                {
                    if (!GameMap.isPlaceable(c.position()) && Game.current.Map().IsProperty(Cell.Property.Walkable, c.position()))
                    {
                        agent.mm.MoveTo(c.position());
                        break;
                    }
                }
            }
            // When no neighbour matched, no MoveTo is issued and this loop ends only once
            // isOnLocation is already true.
            while (!agent.mm.isOnLocation)
            {
                yield return null;
            }
        }
        MoveNext();
    }
}
