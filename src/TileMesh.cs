/*
 * Splits the map into square sectors of tiles, each a MeshSector child created from the
 * FullMeshSector resource and sharing one atlas, and sends per-tile texture updates to the sector
 * that owns the tile. BuildMeshForest must run before SetTexture or MeshIndexForPosition. It sets
 * the sector size and fills mesh_sectors in the same row-major order that MeshIndexForPosition
 * computes. Commit mode and the sorting layer are applied to every sector at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;


public class TileMesh : MonoBehaviour
{

	public Texture2D atlas;

	public int sectorSize;
	public int nSectorsX, nSectorsY, nSectors;
	private int size_x, size_y;
	public int maxTextureResolution = 2048;
	private int tileResolution;
	private float tileSize;

	/// <summary>
	/// NonSerialized keeps Unity from saving the list, which is filled only by BuildMeshForest.
	/// </summary>
	[System.NonSerialized]
	public List<MeshSector> mesh_sectors = new List<MeshSector>();

	public bool initialized = false;

	public void SetSortingLayer(string name = "Default", int order = 0)
	{
		// Before the forest is built there are no renderers to update, so the call does nothing.
		if (!this.initialized)
		{
			return;
		}
		foreach (MeshSector mesh_sector in this.mesh_sectors)
		{
			mesh_sector.mesh_renderer.sortingLayerName = name;
			mesh_sector.mesh_renderer.sortingOrder = order;
		}
	}
	public void DisableCommitMode()
	{
		foreach (MeshSector mesh_sector in this.mesh_sectors)
		{
			mesh_sector.commit_enabled = false;
		}
	}
	public void EnableCommitMode()
	{
		// Re-enabling also calls Commit on each sector right away.
		foreach (MeshSector mesh_sector in this.mesh_sectors)
		{
			mesh_sector.commit_enabled = true;
			mesh_sector.Commit();
		}
	}
	public void BuildMeshForest(Color color, Material material, bool addColliders = false)
	{
		this.initialized = true;
		this.size_x = Game.current.size_x;
		this.size_y = Game.current.size_y;
		this.tileSize = Game.current.tileSize;
		this.tileResolution = 64;
		// 2048 / 64 gives 32 tiles per sector side.
		this.sectorSize = this.maxTextureResolution / this.tileResolution;
		
		// Rounds up so a partial last row or column still gets a sector; a map 100 tiles wide
		// gives 4 columns.
		this.nSectorsX = (int)Mathf.Ceil((float)this.size_x / (float)this.sectorSize);
		this.nSectorsY = (int)Mathf.Ceil((float)this.size_y / (float)this.sectorSize);
		this.nSectors = this.nSectorsX * this.nSectorsY;
		for (int i = 0; i < this.nSectorsY; i++)
		{
			for (int j = 0; j < this.nSectorsX; j++)
			{
				// Edge sectors shrink to the tiles left over: for column 3 of that map, min(32,
				// 100 - 96) = 4.
				int num = Mathf.Min(this.sectorSize, this.size_x - j * this.sectorSize);
				int height = Mathf.Min(this.sectorSize, this.size_y - i * this.sectorSize);
				// The world offset is the sector index times tiles per sector times tileSize; z is
				// kept from this object.
				Vector3 position = new Vector3((float)(j * (this.sectorSize * this.tileSize)), (float)(i * (this.sectorSize * this.tileSize)), base.transform.position.z);
				GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("FullMeshSector"), position, Quaternion.identity);
				gameObject.transform.SetParent(base.transform);
				gameObject.transform.localRotation = Quaternion.Euler(new Vector3(0f, 0f, 0f));
				MeshSector component = gameObject.GetComponent<MeshSector>();
				component.SetAtlas(this.atlas);
				component.parent = this;
				component.BuildMesh(num, height, color, material);
				if (addColliders)
				{
					// The collider uses the sector's own mesh.
					gameObject.AddComponent<MeshCollider>().sharedMesh = component.mesh;
				}
				this.mesh_sectors.Add(component);
			}
		}
	}
	public void SetTexture(Vector2 position, Sprite sprite, Color color)
	{
		int index = this.MeshIndexForPosition((int)position.x, (int)position.y);
		this.mesh_sectors[index].SetUVCoords(position, sprite, color);
	}
	public void SetTexture(GameTile tile)
	{
		if (atlas != null)
		{
			int index = this.MeshIndexForPosition(tile.x, tile.y);
			this.mesh_sectors[index].SetUVCoords(tile);
		}
		else
		{
			Debug.Log("我们就不应该来这里！！！！");
		}
	}
	/// <summary>
	/// Integer division picks the sector column and row: with 32-tile sectors and 4 columns, tile
	/// (70, 40) falls in column 2, row 1, giving index 6.
	/// </summary>
	public int MeshIndexForPosition(int x, int y)
	{
		int num = x / this.sectorSize;
		int num2 = y / this.sectorSize;
		return num2 * this.nSectorsX + num;
	}
}
