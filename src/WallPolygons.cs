/*
 * Keeps an SFPolygon in step with finished tiles on the WALLS layer whose name matches this
 * component's WallTileType, Wall or Fence. Each component registers itself on Game.current in
 * Awake, which is what the static WallInstance and FenceInstance properties return. While useSoup
 * is true, AddWall and RemoveWall only mark the component dirty. SetupWalls then rebuilds an
 * EdgeSoup from all matching tiles, reloads the polygon paths from its edges, and clears dirty.
 */
using UnityEngine;

public class WallPolygons : MonoBehaviour
{
	public enum WallTileTypes
	{
		Wall,
		Fence
	}
	
	
	public WallTileTypes WallTileType;
	public SFPolygon SFPolygonInstance;
	
	public static WallPolygons WallInstance
	{
		get {
			return Game.current.WallPolygons_WallInstance;
		}
	}
	
	public static WallPolygons FenceInstance
	{
		get {
			return Game.current.WallPolygons_FenceInstance;
		}
	}
	
	private string name
	{
		get {
			return WallTileType.ToString();
		}
	}
	
	private bool useSoup = true;
	public EdgeSoup soup;
	
	public static void ResetAll()
	{
		// Both components must have run Awake first, since this goes through the registered
		// instances.
		WallInstance.SetupWalls();
		FenceInstance.SetupWalls();
	}
	
	public static void UnsetAll()
	{
		WallInstance.SFPolygonInstance.ClearPaths();
		FenceInstance.SFPolygonInstance.ClearPaths();
	}
	
	
	private void Awake()
	{
		if(WallTileType == WallTileTypes.Fence)
			Game.current.WallPolygons_FenceInstance = this;
		else
			Game.current.WallPolygons_WallInstance = this;
		
		soup = new EdgeSoup(WallTileType == WallTileTypes.Fence);
	}
	
	private bool dirty = true;
	
	/// <summary>
	/// Does nothing unless dirty. While useSoup is true it rebuilds through RegenerateSoup;
	/// otherwise it passes every WALLS tile to AddWall, which filters by name.
	/// </summary>
	public void SetupWalls()
	{
		if(dirty)
		{
			if(useSoup)
			{
				RegenerateSoup();
			} else {
				for(int i = 0; i < Game.current.size_y; i++)
				{
					for(int j = 0; j < Game.current.size_x; j++)
					{
						GameTile _tile = Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt(j, i);
						if(_tile != null)
						{
							AddWall(_tile);
						}
					}
				}
			}
		}
	}
	
	
	private WallPolygons CorrectInstance()
	{
		if(WallTileType == WallTileTypes.Fence)
		{
			return FenceInstance;
		}
		return WallInstance;
	}
	
	public void AddWall(GameTile tile)
	{
		// A tile named for the other type, e.g. a Fence tile sent to the Wall instance, is
		// ignored.
		if(tile == null || tile.name != WallTileType.ToString())
		{
			return;
		}
		
		if(useSoup)
		{
			dirty = true;
			return;
		}
		
		SFPolygonInstance.AddPath(tile.bounding_vertices());
	}
	
	public void RemoveWall(GameTile tile)
	{
		if(tile == null || tile.name != WallTileType.ToString())
		{
			return;
		}
		if(useSoup)
		{
			dirty = true;
			return;
		}
		
		int idx = 0;
		if((idx = SFPolygonInstance.index(tile.bounding_vertices())) >= 0)
		{
			SFPolygonInstance.RemovePath((idx + 1));
		}
	}
	
	private void RegenerateSoup()
	{
		if(dirty)
		{
			soup = new EdgeSoup(WallTileType == WallTileTypes.Fence);	
			foreach(GameTile wall in Game.current.Map().layers[GameMapLayer.WALLS].AllTiles)
			{
				// Only finished tiles of this type enter the soup, so tiles still under
				// construction add no path.
				if(wall.constructionState == GameTile.State.Finished && wall.name == WallTileType.ToString())
				{
					soup.AddPosition(wall.position());
				}
			}
			ReloadSFPolygon();
			dirty = false;
		}
	}
	
	private void ReloadSFPolygon()
	{
		// Paths are cleared first so the polygon holds exactly the soup's edges, each optimized
		// before its points are added.
		SFPolygonInstance.ClearPaths();
		foreach(EdgeSoup.Edge e in soup.edges)
    	{	
    		e.Optimize();
    		SFPolygonInstance.AddPath(e.optimizedPointsArray);
    	}
	}
	
	
}
