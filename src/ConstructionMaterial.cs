/*
 * Holds one build material's cost, layer, build time, movement and indoor flags and sprites, and
 * looks materials up by name in the game's loaded list.
 */
using UnityEngine;
using System.Collections.Generic;

public class ConstructionMaterial : ScriptableObject
{
	public double cost;
	public int maxStackSize = 20;
	public float WalkBuffSpeed;
	public int ConstructionTime;
	public int layer;
	public bool isIndoors;
	public bool isDriveable;
	public bool isWalkable;
	public bool isUtilities;
	public Sprite Sprite;
	public List<string> BitmaskedSprites = new List<string>();
	
	public ConstructionMaterial(double cost)
	{
		this.cost = cost;
	}
	
	/// <summary>
	/// Refunds half the cost, so a cost of 100 gives 50.
	/// </summary>
	public double refund_amt { get { return cost/2.0; } }
	
	public static ConstructionMaterial Find(string name)
	{
		foreach(ConstructionMaterial cm in Game.current.ConstructionMaterials)
			if (cm.name == name)
				return cm;
		
		// Returns null when no name matches, and logs unless the name is the static-override
		// marker.
		if (name != GameTile.STATIC_OVERRIDE)
			Debug.Log("Cant find mat for: " + name + " || " + Game.current.ConstructionMaterials.Count);
		return null;
	}
	
	public override string ToString()
	{
		return name;
	}
	
	public void SetSpriteForTile(GameTile tile)
	{
		Sprite tmp = GetSpriteForTile(tile);
		
		if (tmp == null)
		{
			Debug.Log("Mat." + name + " can't set sprite for tile.");
		}
		else
		{
			tile.spriteName = tmp.name;	
		}
		
		// The color resets to white even when no sprite is found, and in that case the old sprite
		// name stays.
		tile.color = Color.white;	
	}
	
	public Sprite GetSpriteForTile(GameTile tile)
	{
		// With two or more bitmasked sprites, the tile's bitmask indexes the list; otherwise the
		// single Sprite is used.
		if (BitmaskedSprites.Count > 1)
			return SpriteManager.Get(BitmaskedSprites[tile.bitmask()]);
		else
			return Sprite;
	}
}
