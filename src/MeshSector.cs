/*
 * Keeps a per-sector copy of a mesh's UVs and vertex colors, writes four entries per tile into
 * that copy, and pushes the copy to the Mesh on Commit. BuildMesh must run first, because it
 * fetches the mesh and fills the cached arrays that the SetUVCoords overloads overwrite. Each
 * SetUVCoords call marks the sector dirty. When commit_enabled is off, callers can batch many tile
 * updates and then call Commit once.
 */
using UnityEngine;

/// <summary>
/// Data structures for the sector mesh system.
/// </summary>
public class MeshSector : MonoBehaviour {
		private bool usingAtlas;
		private Vector2[] meshuvs;
		private Color[] meshColors;
	public TileMesh parent;
		public Mesh mesh;
	public Texture2D texture;
		public MeshRenderer mesh_renderer;

		public bool commit_enabled = true;
		private bool requiresCommit = true;

		/// <summary>
		/// A null atlas is ignored, so the previous texture and flag stay as they were.
		/// </summary>
		public void SetAtlas(Texture2D atlas){
				if(atlas != null){
						texture = atlas;
						usingAtlas = true;
				}
		}
		
		public void BuildMesh(int mesh_width, int mesh_height, Color color, Material material){
				MeshFilter m = gameObject.GetComponent<MeshFilter>();
				// MeshFilter.mesh hands back this filter's own mesh instance, so edits here do not
				// reach other objects sharing the asset.
				mesh = m.mesh;
				mesh_renderer = GetComponent<MeshRenderer>();
				mesh_renderer.sharedMaterial = material;

				if (usingAtlas) {
						mesh_renderer.sharedMaterial.mainTexture = texture;
				} else {
						mesh_renderer.sharedMaterial.mainTexture = texture;
				}

				m.mesh = mesh;
				// Unity returns copies of uv and colors, so writes to these caches only show once
				// Commit assigns them back.
				meshuvs = mesh.uv;
				meshColors = mesh.colors;
		}

		/// <summary>
		/// Writes straight to the filter's mesh, outside Commit and the dirty flag. The cached UVs
		/// are left untouched.
		/// </summary>
		public void ClearColors(){
				Color[] colors = new Color[mesh.vertexCount];
				for (int i = 0; i < mesh.vertexCount; ++i) {
						colors[i] = Color.clear;
				}
				meshColors = colors;
				GetComponent<MeshFilter>().mesh.colors = colors;
				Debug.Log("Set all colors to clear");
		}


		public void SetUVCoords(Vector2 position, Sprite sprite, Color color = default(Color)){
				// Wraps map coordinates into this sector's local grid. For example, with a
				// sectorSize of 32, x 70 becomes 6.
				int x = (int)position.x % parent.sectorSize;
				int y = (int)position.y % parent.sectorSize;
			
				// Each tile owns four consecutive vertices, laid out row by row 32 tiles wide.
				// Local (3,2) gives (2*32+3)*4 = 268, so it uses entries 268 to 271.
				int mesh_index = (y * 32 + x) * 4;
				int uv_index = 0;

				if(sprite == null){
						// A null sprite falls back to the "Nothing" sprite, so the quad is still
						// overwritten.
						sprite = SpriteManager.Get("Nothing");
				}

				Rect rect = sprite.textureRect;
				Vector2[] sprite_uvs = sprite.uv;
				Vector2[] texCoords = new Vector2[4];
			
				// Bottom Left, Top Left, Top Right, Bottom Right
				Vector2 spriteSheetSize = new Vector2(sprite.texture.width, sprite.texture.height);
				// Dividing pixel corners by the sheet size gives normalized UVs. For example, a
				// rect starting at x 64 on a 256-wide sheet gives u 0.25.
				texCoords[0] = rect.bottomLeft().Divide(spriteSheetSize);
				texCoords[1] = rect.topLeft().Divide(spriteSheetSize);
				texCoords[2] = rect.topRight().Divide(spriteSheetSize);
				texCoords[3] = rect.bottomRight().Divide(spriteSheetSize);

				sprite_uvs = texCoords;

				// Assemble our UVs
				meshuvs[mesh_index] 	= sprite_uvs[(0 + uv_index) % 4];
				meshuvs[mesh_index + 1] = sprite_uvs[(1 + uv_index) % 4];
				meshuvs[mesh_index + 2] = sprite_uvs[(2 + uv_index) % 4];
				meshuvs[mesh_index + 3] = sprite_uvs[(3 + uv_index) % 4];

				// When color is omitted, it is default(Color), which is fully transparent black.
				meshColors[mesh_index] = color;
				meshColors[mesh_index + 1] = color;
				meshColors[mesh_index + 2] = color;
				meshColors[mesh_index + 3] = color;

				requiresCommit = true;

				// With commit_enabled off, the change stays pending until Commit is called.
				if(commit_enabled){
						Commit();
				}
		}

		public void SetUVCoords(GameTile tile){
				int x = tile.x % parent.sectorSize;
				int y = tile.y % parent.sectorSize;

		        int mesh_index = (y * 32 + x) * 4;
				int uv_index = 0;

				Sprite s;
				if(tile.spriteName != null){
						s = SpriteManager.Get(tile.spriteName);
						// An unknown sprite name aborts before any array is touched or the sector
						// is marked dirty.
						if(s == null){
								Debug.Log("<b>Sprite not found:</b> " + tile.spriteName);
								return;
						}
				}else{
						s = SpriteManager.Get("Nothing");
				}


				Rect rect = s.textureRect;
				Vector2[] sprite_uvs = s.uv;
				Vector2[] texCoords = new Vector2[4];

				// Bottom Left, Top Left, Top Right, Bottom Right
				Vector2 spriteSheetSize = new Vector2(s.texture.width, s.texture.height);
				texCoords[0] = rect.bottomLeft().Divide(spriteSheetSize);
				texCoords[1] = rect.topLeft().Divide(spriteSheetSize);
				texCoords[2] = rect.topRight().Divide(spriteSheetSize);
				texCoords[3] = rect.bottomRight().Divide(spriteSheetSize);
				
				sprite_uvs = texCoords;
				
				// Assemble our UVs
				meshuvs[mesh_index]     = sprite_uvs[(0 + uv_index) % 4];
				meshuvs[mesh_index + 1] = sprite_uvs[(1 + uv_index) % 4];
				meshuvs[mesh_index + 2] = sprite_uvs[(2 + uv_index) % 4];
				meshuvs[mesh_index + 3] = sprite_uvs[(3 + uv_index) % 4];
				
				// With fewer than four vertex colors, a sprite tile whose color is clear or white
				// is drawn white so the sprite stays visible. Any other case uses tile.color, even
				// clear.
				if(tile.vertex_colors == null || tile.vertex_colors.Length < 4){
						if(tile.spriteName != null && (tile.color == Color.clear || tile.color == Color.white)){
								meshColors[mesh_index] = Color.white;
								meshColors[mesh_index + 1] = Color.white;
								meshColors[mesh_index + 2] = Color.white;
								meshColors[mesh_index + 3] = Color.white;
						}else{
								meshColors[mesh_index] = tile.color;
								meshColors[mesh_index + 1] = tile.color;
								meshColors[mesh_index + 2] = tile.color;
								meshColors[mesh_index + 3] = tile.color;
						}
				}else{
						meshColors[mesh_index] = tile.vertex_colors[0];
						meshColors[mesh_index + 1] = tile.vertex_colors[1];
						meshColors[mesh_index + 2] = tile.vertex_colors[2];
						meshColors[mesh_index + 3] = tile.vertex_colors[3];
				}
				
				requiresCommit = true;

				if(commit_enabled){
						Commit();
				}
		}

		/// <summary>
		/// Skipping when nothing changed avoids reassigning both arrays to the mesh.
		/// </summary>
		public void Commit(){
				if(requiresCommit){
						mesh.uv = meshuvs;
						mesh.colors = meshColors;
						requiresCommit = false;
				}
		}
}
