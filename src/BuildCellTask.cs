/*
 * Drives one worker through building a single cell: walk to the supply pile and take one unit,
 * walk to the cell, work for the material's construction time, then place the tile or draw the
 * conveyor there. The position leaves the pile's remainingJobPositions when the task is reserved
 * and goes back on failure. ValidateAgent holds the task back while an earlier project still has
 * work on the same cell.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using System;
using System.Linq;

[System.Serializable]
public class BuildCellTask : ConstructionTask
{
	/// <summary>
	/// Serialized so a saved task keeps the pile it draws its material, project and job positions
	/// from.
	/// </summary>
	[JsonProperty]
	SupplyPile pile;
	[JsonConstructor] private BuildCellTask() {}

	public BuildCellTask(SupplyPile pile, Vector2 position)
	{
		this.pile = pile; this.position = position;
	}

	public override bool isNotExpired()
	{
		return true;
	}
	
	/// <summary>
	/// A cell is built in the order its projects were drawn: the task waits while an earlier
	/// project still has work at its cell, so a wall drawn over a pending floor is not removed
	/// when that floor finishes, and a floor drawn over a pending wall still replaces it.
	/// </summary>
	public override bool ValidateAgent(Agent.BaseAgent agent) {
		// Walks the game's project list up to this pile's project. A cell counts as busy if an
		// earlier project's pile still lists it as unreserved or holds a construction task at it.
		// If the project is not in the list, every listed project is checked.
		return !Game.current.ConstructionProjects.TakeWhile(p => p != pile.project).Any(p => p.SupplyPiles.Any(s =>
			s.remainingJobPositions.Contains(position) || s.tasks.Any(t => (t as ConstructionTask)?.position == position)));
	}

	
	protected override void _Start()
	{
		// Each step ends by calling MoveNext, and only the action at curActionIndex is started
		// here, which need not be the first.
		actions.Add(() => agent.StartCoroutine(GetSupplies()) );
		actions.Add(() => agent.StartCoroutine(GetToPosition()) );
		actions.Add(() => agent.StartCoroutine(BuildCell()) );
		actions[curActionIndex]();
	}
	
	public override void OnReserve()
	{
		pile.remainingJobPositions.Remove(position);
	}
	
	public override void Fail()
	{
		base.Fail();
		// Returning the position lets another task be reserved for this cell. The indicator entry
		// is removed first because Cell_Indicator skips positions already in the map.
		pile.remainingJobPositions.Add(position);
		pile.project.TerrainIndicators.Remove(position);
		Game.current.StartCoroutine(pile.project.Cell_Indicator(position, 0, false));
	}
	
	IEnumerator GetSupplies()
	{
		if (!Game.current.bInstantBuild)
		{
			// MoveTo returning false means no route, so the worker shows a thought bubble and
			// retries every 5 game minutes, then waits until it arrives.
			while (!agent.mm.MoveTo(pile.transform.position))
			{
				agent.ShowThoughtBubble("卡住了！\n请开门");
				yield return Util.WaitForGameMinutes(5);
			}
			while (!agent.mm.isOnLocation) yield return null;
		}
		// Instant build skips the walk but still takes the unit from the pile.
		pile.Decrement();
		MoveNext();
	}
	
	IEnumerator GetToPosition()
	{
		if (Game.current.bInstantBuild)
		{
			yield return null;
			MoveNext();
			yield break;
		}
		while (!agent.mm.MoveTo(position))
		{
			agent.ShowThoughtBubble("卡住了！\n请开门");
			yield return Util.WaitForGameMinutes(5);
		}
		while (!agent.mm.isOnLocation) yield return null;
		
		pile.project.HideTerrainIndicator(position);
		
		MoveNext();
	}
	
	IEnumerator BuildCell()
	{
		float progress = 0;
		
		AkSoundEngine.PostEvent("CON_OBJ_Heavy_Play", agent.gameObject);
		if (!Game.current.bInstantBuild)
		{
			// Progress counts game seconds, so a ConstructionTime of 10 at 0.5 seconds a frame
			// takes 20 frames. Each frame also adds to the project's elapsed time shown in its
			// indicators.
			while (progress < pile.material.ConstructionTime)
			{
				progress += GameTimer.secondsDelta;
				pile.project.ConstructionElapsed(GameTimer.secondsDelta);
					(agent as Agent.Workman).DoWorkAnimation();
				yield return null;
			}
		}
		
		if (pile.material.isUtilities)
		{
			ConveyorNetwork2 c2 = Game.current.c2;
			List<Vector2> tmp = new List<Vector2>();
			tmp.Add(position);
			c2.validateDrawCommand(tmp, true);
			
			// When validation leaves merge positions, they are replaced by this cell alone before
			// drawing.
			if (Game.current.c2.mergePositions.Count > 0)
			{
				Game.current.c2.mergePositions.Clear();
				Game.current.c2.mergePositions.Add(position);
			}
			
			Game.current.c2.ActuallyDraw(true);		
		}
		else
		{
			bool placingOnDoorLocation = Game.current.Map().GetCell(position).IsProperty(Cell.Property.Door) && pile.material.layer >= 2;
			
			GameTile newTile = new GameTile(pile.material.name, (int)position.x, (int)position.y);
			// The tile is skipped only when the cell is a door and the material's layer is 2 or
			// higher.
			if (!placingOnDoorLocation || pile.material.layer < 2) // DO NOT SET TILE FOR DOORS
			{
				Game.current.Map().layers[pile.material.layer].AddTile(newTile);
				newTile.SetState(GameTile.State.Preconstruction);
				newTile.SetState(GameTile.State.Finished);
				newTile.spriteName = pile.material.GetSpriteForTile(newTile).name;
				newTile.Reload();
				newTile.ReloadNeighbors();
				SetCellData(newTile);
			}
			
			// if its a zone thing, dismantle the zone
			if (pile.name == "Wall" || pile.name == "Fence")
			{
				Zone.DemolishVectors(new List<Vector2>(new Vector2[] { position }));	
			}
		}
		
		AkSoundEngine.PostEvent("CON_OBJ_Heavy_Stop", agent.gameObject);		
		(agent as Agent.Workman).KillWorkAnimation();
		
		MoveNext();
	}
	
	public static void SetCellData(GameTile tile)
	{
		Game.current.Map().Set(tile.position(), Cell.Property.Walkable, tile.material.isWalkable);
		Game.current.Map().Set(tile.position(), Cell.Property.Driveable, tile.material.isDriveable);
		Game.current.Map().Set(tile.position(), Cell.Property.Indoors, tile.material.isIndoors);
		int percent = 1;
		// With percent at 1 the speed buff is 1 plus WalkBuffSpeed, so 0.5 gives 1.5. Walls
		// override it to 0.6 below.
		Game.current.Map().Set(tile.position(), Cell.Property.buffSpeed, 1+percent*tile.material.WalkBuffSpeed);
		
		// hardcoded walls
		if (tile.name == "Wall")
		{
			Game.current.Map().Set(tile.position(), Cell.Property.buffSpeed, 0.6f);
			Game.current.Map().Set(tile.position(), Cell.Property.Indoors, false);
		}
		
		// if target cell is within a zone, destroy that zone.
		if (tile.name == "Wall" || tile.name == "Fence")
		{
			Zone z = Zone.FindAt(tile.position());
			if (z != null)
				Zone.DemolishVectors(new List<Vector2>(new Vector2[] { tile.position() }));
		}
		
		// Unlocks the cell on the utilities layer when the material is a utility.
		Game.current.Map().Unlock(tile.position(), tile.material.isUtilities);
		
		
		if (Game.current.Map().activeTool != null) Game.current.Map().activeTool.CacheStaticValidatePosition(tile.position());		
	}
	
	public override void OnDone()
	{
		pile.OnTaskCompleted(this);
		Game.current.Map().SetModified();
		base.OnDone();
	}
}
