/*
 * Walks a passenger either to a randomly sampled spot near an anchor or in slow drifts around the
 * anchor while facing obj; _Start picks the mode from obj. WanderArea gets a target from
 * MonteCarloTarget, which fills the shared target, target_grid and target_cell fields, then sends
 * it to the movement component and polls for arrival. CheckInterrupt is polled while sampling and
 * walking, and status records the current phase for ToString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
[JsonObject(IsReference = true)]
public class WanderTask : PassengerTask
{
	public Vector2? anchor = null;
	public float maxDistance = 5;
	
	[JsonIgnore]
	public Func<bool> interrupt_condition;

	[JsonIgnore]
	public Action interrupt_action;
	[JsonIgnore]
	public string status = null;
	public bool isInterrupted;

	public bool avoidObjects = true;
	public bool sameSectorOnly = true;
	public bool indoorsOnly = true;
	public bool avoidRoads = false;
	public bool avoidQueues = false;

	private Vector2 target;
	private Vector2 target_grid;
	private Cell target_cell;

	public SmartObject obj = null;
	

	[JsonConstructor]
	
	protected WanderTask() { }
	public WanderTask(Agent.Passenger _agent)
	{
		agent = _agent;
	}


	private Vector2 anchorPosition
	{
		get
		{
			// With no anchor, each sample is centred on wherever the agent stands when it is read.
			return anchor == null ? (Vector2)agent.transform.position : (Vector2)anchor;
		}
	}

	protected override void _Start()
	{
		// Overwrites any preset value, so this filter follows the agent's starting cell.
		indoorsOnly = Game.current.Map().GetCell(Game.current.WorldToGameCoords(agent.transform.position)).IsProperty(Cell.Property.Indoors);
		if (obj != null)
		{
			actions.Add(() => { Async(WanderAtPosition()); });
		}
		else
		{
			actions.Add(() => { Async(WanderArea()); });
		}

		actions[curActionIndex]();
	}



	public override string ToString()
	{
		return "Wander [" + status + "]";
	}

	public override void OnDone()
	{
		base.OnDone();
		agent.isWandering = false;
	}

	public IEnumerator WanderArea()
	{
		agent.isWandering = true;
		bool pathExists;
		do
		{
			yield return MonteCarloTarget();
			pathExists = agent.mm.MoveTo(target);
			if (!pathExists)
			{
				status = "invalid path " + target;
				// If there is no path, waits five game minutes and then samples a fresh target.
				yield return Util.WaitForGameMinutes(5);
			}
		} while (!pathExists);

		status = "move to " + target;
		while (!agent.mm.isOnLocation)
		{
			if (CheckInterrupt())
			{
				yield break;
			}
			yield return null;
		}
		if (anchor != null)
		{
			// Faces the anchor on 80% of arrivals.
			if (RandomInstance.rand.NextDouble() < 0.8)
			{
				agent.LookAt((Vector2)anchor);
			}
		}
		status = "done";
		agent.isWandering = false;
		MoveNext();
	}

	private bool CheckInterrupt()
	{
		// A null condition means the task is never interrupted.
		if (interrupt_condition != null && interrupt_condition())
		{
			isInterrupted = true;
			agent.mm.StopImmediate();
			if (interrupt_action != null)
			{
				interrupt_action();
			}
			status = "INTERUPT: " + status;
			return true;
		}
		return false;
	}

	private IEnumerator MonteCarloTarget()
	{
		int mc_iter = 0;
		// The nested loops act as one rejection filter: any failed test, inner or outer, goes back
		// to the innermost loop and draws a new point, so a target is kept only when every test
		// passes on the same draw.
		do
		{
			do
			{
				do
				{
					do
					{
						do
						{
							do
							{
								mc_iter++;
								Vector2 p = UnityEngine.Random.insideUnitCircle;
								Vector2 v = p.normalized;
								// v has length one, so the target lies between 0 and maxDistance
								// from the anchor; for example, maxDistance 5 and a draw of 2.5
								// puts it 2.5 units away in a random direction.
								target = anchorPosition + UnityEngine.Random.Range(0, maxDistance) * (1.0f / v.magnitude) * v;
								status = "MonteCarlo " + target.ToString();

								target_grid = Game.current.WorldToGameCoords(target);
								target_cell = Game.current.Map().GetCell(target_grid);
								if (CheckInterrupt())
								{
									yield break;
								}
								// Check for infinite loop
								if (mc_iter > 10000)
								{
									// Uses the anchor itself, skipping every filter.
									target = anchorPosition;
									yield break;
								}
								// Each sample waits a frame, so a long search spreads over many
								// frames.
								yield return null;
							} while (target_cell == null || target_cell.GetPropertyRaw(Cell.Property.Walkable) > 0);
						} while (avoidObjects && Game.current.Map().FindObjectAt(target_grid) != null);
					} while (avoidRoads && target_cell.GetProperty(Cell.Property.Driveable));
				} while (target_cell.secureArea != agent.InSecureArea());
			} while (sameSectorOnly && Sector.At(Game.current.WorldToGameCoords(agent.transform.position)) != null && Sector.At(target_grid) != Sector.At(Game.current.WorldToGameCoords(agent.transform.position)));
		} while (indoorsOnly && target_cell.GetPropertyRaw(Cell.Property.Indoors) != 0);
	}

	public IEnumerator WanderAtPosition()
	{
		agent.isWandering = true;
		agent.OnMovement(obj.transform.position - agent.transform.position);
		// Take a quick peek at the thing first.
		yield return  Util.WaitForGameSeconds(UnityEngine.Random.Range(30, 200));
		float t_start = GameTimer.Second;
		// Casting the nullable anchor requires it to be set in this mode; lastOrigin detects later
		// anchor moves.
		Vector2 lastOrigin = (Vector2)anchor;
		bool originChanged = false;
		// This loop has no exit, so this coroutine never calls MoveNext itself.
		while (true) {
			// While the anchor is unchanged, half the passes only idle for 30 to 180 game seconds.
			if (!originChanged && RandomInstance.rand.NextDouble() < 0.5)
			{
				yield return Util.WaitForGameSeconds(UnityEngine.Random.Range(30, 180));
				continue;
			}
			// Offsets are up to a quarter of maxDistance on each axis: maxDistance 5 gives at most
			// plus or minus 1.25.
			Vector2 target = (Vector2) anchor + new Vector2(0.25f * UnityEngine.Random.Range(-maxDistance, maxDistance), 0.25f * UnityEngine.Random.Range(-maxDistance, maxDistance));
			// Speed is tiles per second
			float speed = UnityEngine.Random.Range(0.005f, 0.15f);
			// Distance a person can turn in between locations moving toward
			float maxDelta = UnityEngine.Random.Range(0.25f, 2.5f);
			if (lastOrigin != (Vector2)anchor)
			{
				// After the anchor moves, the step limit rises to 10 so the agent can head for the
				// new anchor.
				maxDelta = 10;
				lastOrigin = (Vector2)anchor;
				originChanged = false;
			}
			target = Vector2.MoveTowards(agent.transform.position, target, maxDelta);
			agent.OnMovement(target - (Vector2)agent.transform.position);

			// Tiles covered by queue geometry count as obstructions and are compared in game
			// coordinates.
			List<Vector2> geoSpots = new List<Vector2>();
			foreach (var mySmartGeometry in Game.current.smartQueueGeometry)
			{
				geoSpots.AddRange(mySmartGeometry.CoveredGameTiles());
			}
			while (Vector2.Distance(agent.transform.position, target) > 0.1f)
			{
				// Each frame advances speed times the tick, never past the target.
				Vector2 newPosition = Vector2.MoveTowards(agent.transform.position, target, speed * GameTimer.tick);
				Vector2 newPositionGame = Game.current.WorldToGameCoords(newPosition);
				// if we are changing anchor, stop and head to new anchor
				if (lastOrigin != (Vector2)anchor) {
					originChanged = true;
					break;
				}
				// bail if we hit an obstruction
				if (!Game.current.Map().IsProperty(Cell.Property.Walkable, newPosition) || Game.current.Map().FindObjectAt(newPositionGame) != null || geoSpots.Contains(newPositionGame))
				{
					break;
				}

				// move
				agent.transform.position = newPosition;
				yield return null;
			}
			// After an anchor change, the pause is skipped so the next pass moves at once.
			if (!originChanged)
			{
				// maybe turn  toward the object
				if (RandomInstance.rand.NextDouble() < 0.5)
				{
					agent.OnMovement(obj.transform.position - agent.transform.position);
				}

				yield return Util.WaitForGameSeconds(UnityEngine.Random.Range(60, 300));
			}
		}




	}

}
