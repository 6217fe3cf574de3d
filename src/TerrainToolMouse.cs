/*
 * Each frame, while the map is in draw mode and the pointer is off the UI or a drag is in
 * progress, mouse input drives both the active tool and the placement indicator. A left press
 * starts a drag, and holding resizes the tool to the drag rectangle. Release validates again, then
 * places or rejects the tool, and a right click cancels. Without a drag, hovering moves a 1×1 tool
 * and recolors the indicator. Every other frame hides and resets the indicator.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Control structure for mouse events.  Determines if clicking is allowed and
/// assigns tools.
/// </summary>
public class TerrainToolMouse : MonoBehaviour {
		[HideInInspector]
		public int tile_x, tile_y;
		private Rect validatedRect;
		private Vector2 validatedPosition;
		private PlacementValidator validator;

		private TerrainTools.TerrainTool tool;
		private PlacementIndicator indicator;

	public Color validColor = new Color(0f, 1f, 0f, 0.5f);
	public Color invalidColor = new Color(1f, 0f, 0f, 0.5f);

		private void Awake(){
				// Game.current must already hold the indicator when this component wakes.
				indicator = Game.current._PlacementIndicator;
		}

		private void OnDisable(){
				ResetIndicator();
		}

		/// <summary>
		/// Assigns currently selected tool
		/// </summary>
		/// <param name="tool">current tool caller is loaning us, or a null argument to deselect it entirely</param>
		public void OnSelectTool(TerrainTools.TerrainTool tool){
				if(tool != null){
						indicator.OnlyStraightLines = tool.OnlyStraightLines;

						// Grid prevalidation runs across frames as a coroutine hosted by this
						// component.
						StartCoroutine(tool.PrevalidateGrid());
				}
		}
		
		/// <summary>
		/// Monitor mouse actions in game space.
		/// </summary>
		void Update () {
			var gamePos = Camera.main.GamePosition();

			if(Game.current.Map().IsDrawMode()){
				// An active drag continues even when the pointer passes over UI.
				if(!EventSystem.current.IsPointerOverGameObject() || indicator.dragging){
						indicator.enabled = true;
						tool = Game.current.Map().activeTool;

						if(Input.GetMouseButtonDown(0)){
								indicator.SetDragStart(gamePos);
								tool.x = (int)gamePos.x;
								tool.y = (int)gamePos.y;
						}

						if(indicator.dragging && Input.GetMouseButton(0)){
								indicator.SetDragEnd(gamePos);
								var dragRect = indicator.GetDragRect();
								tool.SetSize((int)dragRect.size.x, (int)dragRect.size.y);
								tool.SetPosition((int)dragRect.position.x, (int)dragRect.position.y);

								// Validation and recoloring run only when the rectangle changes.
								// validator keeps that last result for the error list below.
								if(validatedRect != dragRect){
										validatedRect = dragRect;

										if(tool.ValidatePlacement(out validator)){
												indicator.SetColor(validColor);
										}else{
												indicator.SetColor(invalidColor);
										}
								}

								if(tool is TerrainTools.ZoneTool){
										indicator.ArbitraryText = tool.name;
								}else{
										// Shows the absolute cost in the current culture's
										// currency format with no decimals.
										indicator.ArbitraryText = tool.name + "\nCost: " + System.Math.Abs(tool.ExpectedCost()).ToString("C0");
										foreach(var error in tool.getUniqueErrors(indicator.CoveredGameCoords())){
												indicator.ArbitraryText += "\n<color=red><size=16>" + error + "</size></color>";
										}
								}

								if(validator != null){
										foreach(var error in validator.errors){
												indicator.ArbitraryText += "\n<color=red><size=16>" + error + "</size></color>";
										}
								}
						}

						if(indicator.dragging && Input.GetMouseButtonDown(1)){
								ResetIndicator();
						}

						// Release validates once more instead of trusting the last indicator
						// color.
						if(indicator.dragging && Input.GetMouseButtonUp(0)){
								PlacementValidator unusedValidator;
								if(tool.ValidatePlacement(out unusedValidator)){
										tool.OnValidPlacement();
										tool.Draw(false);
								}else{
										tool.OnInvalidPlacement();
								}

								ResetIndicator();
						}

						// Hover validation runs only when the game position has moved since the
						// last check.
						if(!indicator.dragging && validatedPosition != gamePos){
								validatedPosition = gamePos;
								tool.SetSize(1, 1);
								tool.SetPosition(tool.x, tool.y);
								tool.x = (int)gamePos.x;
								tool.y = (int)gamePos.y;
								PlacementValidator unusedValidator;
								if(tool.ValidatePlacement(out unusedValidator)){
										indicator.SetColor(validColor);
								}else{
										indicator.SetColor(invalidColor);
								}
						}
						
						// Returning here skips the reset below, which runs only when this frame's
						// conditions fail.
						return;
					}
				}

				ResetIndicator();
		}

		/// <summary>
		/// Resets the cursor.
		/// </summary>
		private void ResetIndicator(){
				// Guards against an indicator that was never assigned, since OnDisable also calls
				// this.
				if(indicator != null){
						indicator.Reset();
						indicator.SetColor(validColor);
						indicator.SetSize(Vector2.one);
						indicator.enabled = false;
				}
		}
}
