/*
 * Draws tile-sized sprite markers over construction sites and registers each marker in two
 * position-keyed maps held by the current game, one for the ground and one for the underground
 * layer. Each use starts with OnSpawn, is set up by DoFootprintCell, DoFootprint or DoStatusArea,
 * and ends with OnPool, which unregisters its tiles, stops its coroutines and destroys its child
 * sprites. In the footprint modes the first plane stays as an outline, and the second appears
 * after an optional delay, fades and removes itself. Visibility follows the underground toggle
 * through a listener, and a right-click opens a menu that can cancel the attached project.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ConstructionIndicator : MonoBehaviour {
	/// <summary>
	/// Child sprite objects built by CreatePlanes; index 0 is the lasting marker and index 1, when
	/// present, is the flash plane that removes itself after fading.
	/// </summary>
	List<GameObject> planes = new List<GameObject> ();
    private bool visible = true;
    public Sprite solidWhiteSprite;
    public Sprite squareSprite;
	
	/// <summary>
	/// Full width and height of the status area; DoStatusAreaUpdate scales the fill against it.
	/// </summary>
	private Vector2 maxSize;
	private GameObject selectionPlane = null;
	private ContextMenuItem cancelJobItem;


	public ConstructionProject project;

	/// <summary>
	/// Positions this indicator registered in the lookup maps, so OnPool can unregister exactly
	/// those.
	/// </summary>
	private List<Vector2> coveredTiles = new List<Vector2> ();
	private Arrow arrow;

    private bool contextMenuUp = false;
    /// <summary>
    /// Coroutines run on Game.current rather than on this object, so they keep going when this
    /// object is deactivated; they are tracked here so OnPool can stop them.
    /// </summary>
    private List<Coroutine> routines = new List<Coroutine> ();

    private UndergroundLayerDelegate undergroundToggleListener;

    /// <summary>
    /// Running tallies, raised in OnSpawn and OnPool respectively.
    /// </summary>
    public static int n_disabled = 0;
    public static int n_enabled = 0;


    /// <summary>
    /// Stored on the current game, so each game has its own registry; maps a ground tile position
    /// to the indicator covering it.
    /// </summary>
    private static Dictionary<Vector2, ConstructionIndicator> activeIndicators {
        get {
            return Game.current.ConstructionIndicators_activeIndicators;
        }
    }

    private static Dictionary<Vector2, ConstructionIndicator> undergroundIndicators {
        get {
            return Game.current.ConstructionIndicators_undergroundIndicators;
        }
    }

    /// <summary>
    /// Returns the indicator registered at the position on the chosen layer, or null when there is
    /// none.
    /// </summary>
    public static ConstructionIndicator GetIndicatorAt (Vector2 position, bool underground = false) {
        Dictionary<Vector2, ConstructionIndicator> indicators;
        if (underground) {
            indicators = undergroundIndicators;
        } else {
            indicators = activeIndicators;
        }
        if (indicators.ContainsKey (position)) {
            return indicators [position];
        }
        return null;
    }

	public void OnSpawn () {
        n_enabled++;
        Game.current.objects.Add(gameObject);
	}

	/// <summary>
	/// All cleanup is skipped while Game.isQuitting is set.
	/// </summary>
	public void OnPool () {
		if (Game.isQuitting)
			return;
        
        Game.current.objects.Remove(gameObject);
        
        // Removes each covered tile from both maps, whichever layer it was registered on, when it still points to this indicator.
        foreach (var pos in coveredTiles) {
            if (activeIndicators.ContainsKey (pos) && activeIndicators [pos] == this) {
                activeIndicators.Remove (pos);
            }
            if (undergroundIndicators.ContainsKey (pos) && undergroundIndicators [pos] == this) {
                undergroundIndicators.Remove (pos);
            }
        }

		// Leaving status mode makes later DoStatusAreaUpdate calls do nothing until DoStatusArea
		// runs again.
		isStatusMode = false;

        foreach (var r in routines) {
            if (r != null) {
                Game.current.StopCoroutine (r);
            }
        }
        routines.Clear ();

        project = null;

		CursorManager.SetDefault ();

		RemoveAllChildren ();
		visible = true;

		if (arrow != null) {
			Destroy (arrow.gameObject);
		}

        // Unsubscribing stops the toggle from calling SetVisible on this indicator after it is
        // reused.
        if (undergroundToggleListener != null) {
            UndergroundLayer.onToggle -= undergroundToggleListener;
            undergroundToggleListener = null;
        }

        n_disabled++;

        if (contextMenuUp) {
            ContextMenuGame.Instance.Hide ();
        }
	}

	

	/// <summary>
	/// Activates or deactivates the whole object; hiding also closes a menu this indicator opened
	/// and resets the cursor set on mouse enter.
	/// </summary>
	private void SetVisible (bool enabled) {
		gameObject.SetActive (enabled);
		if (!enabled && contextMenuUp) {
			contextMenuUp = false;
			ContextMenuGame.Instance.Hide ();
		}
		if (!enabled) {
			CursorManager.Set ("default");
		}
	}

	/// <summary>
	/// Tints every plane green when enabled, otherwise restores the white at 0.8 alpha used for
	/// footprints.
	/// </summary>
	public void Highlight (bool enabled) {
		if (enabled) {
			foreach (var plane in planes) {
				SpriteRenderer renderer = plane.GetComponent<SpriteRenderer> ();
				renderer.color = Color.green;
			}
		} else {
			foreach (var plane in planes) {
				SpriteRenderer renderer = plane.GetComponent<SpriteRenderer> ();
				renderer.color = new Color (1f, 1f, 1f, 0.8f);
			}
		}
	}

	void OnMouseEnter () {
		if (project != null)
			CursorManager.Set ("pointer");
	}

	/// <summary>
	/// On right-click, builds a one-item menu whose action cancels the project; closing the menu
	/// calls Deselect. The item's text and enabled state are reapplied on every frame the mouse
	/// stays over.
	/// </summary>
	void OnMouseOver () {
		if (project != null && visible == true) {
			if (Input.GetMouseButtonDown (1)) {
				System.Action cancelFunc = CancelProject;

                List<ContextMenuItem> items = new List<ContextMenuItem> ();
                if (project != null) {
                    items.Add (cancelJobItem = new ContextMenuItem ("取消项目", cancelFunc, true));
                }

                contextMenuUp = true;

                ContextMenuGame.Instance.Show (items, null, () => {
                    Deselect ();
                });
			}

			if (cancelJobItem != null) {
				cancelJobItem.SetText ("取消项目");
				cancelJobItem.SetEnabled (true, false);
			}
		}
	}
	void OnMouseExit () {
		if (project != null) {
			CursorManager.SetDefault ();
		}
	}

	/// <summary>
	/// Clears the menu flag; selectionPlane is removed only if one was set.
	/// </summary>
	void Deselect () {
        contextMenuUp = false;
		if (selectionPlane != null) {
			RemovePlane (selectionPlane);
			selectionPlane = null;
			cancelJobItem = null;
		}
	}

	void CancelProject () {
		if (project != null) {
			project.Cancel ();
		}
		CursorManager.SetDefault ();
	}

	/// <summary>
	/// Resets the first plane's scale before reading its bounds, so the new scale fits the sprite
	/// to one tile instead of compounding the old scale; a sprite 2 units wide with tileSize 1 gets
	/// an x scale of 0.5.
	/// </summary>
	public void SetSprite (Sprite sprite) {
		if (planes.Count > 0) {
			planes [0].transform.localScale = new Vector3 (1, 1, 1);
			SpriteRenderer renderer = planes [0].GetComponent<SpriteRenderer> ();
			renderer.sprite = sprite;
			float xScale = 1f * Game.current.tileSize / renderer.bounds.size.x;
			float yScale = 1f * Game.current.tileSize / renderer.bounds.size.y;
			planes [0].transform.localScale = new Vector3 (xScale, yScale, 1f);
		}
	}

	// Individual Cells
	public void DoFootprintCell (ConstructionProject project, Vector2 position, float delay = 0f, bool isUnderground = false) {
		// Builds a 1x1 indicator; plane 0 gets the square outline and plane 1 stays solid white at
		// 0.8 alpha for the flash.
		CreatePlanes (2);
		planes [0].GetComponent<SpriteRenderer>().sprite = squareSprite;
		planes [1].GetComponent<SpriteRenderer>().color = new Color (1f, 1f, 1f, 0.8f);

		coveredTiles.Clear ();
		coveredTiles.Add (position);

		transform.position = position;

		GetComponent<BoxCollider2D> ().size = Vector2.one;

		this.project = project;

        // Underground cells sort above entities and show only while the underground view is on;
        // ground cells show only while it is off.
        if (isUnderground) {
            SetSorting ("AboveEntities", 200);
            _VisibleUnderground ();
            undergroundIndicators [position] = this;
        } else {
            _VisibleGround ();
            activeIndicators [position] = this;
        }
        
        // When visibility left the object inactive, the flash plane is removed at once instead of
        // animated.
        if (!this.gameObject.activeSelf) {
            RemovePlane (planes [1]);
        } else {
            // Both planes appear after the delay; once plane 1 is shown it fades out and then
            // removes itself.
            routines.Add(Game.current.StartCoroutine (Show (planes [0], delay)));
            routines.Add(Game.current.StartCoroutine (Show (planes [1], delay, () => {
                routines.Add (Game.current.StartCoroutine (FadeOut (planes [1], () => {
                    RemovePlane (planes[1]);
                })));
            })));
        }
	}

	public void DoFootprint (ConstructionProject project, Rect rect, float delay = 0f) {
		// CreatePlanes scales this transform to the rect size so the planes stretch over the whole
		// area; a 3x2 rect gives a localScale of (3, 2, 1).
		CreatePlanes (2, (int) rect.size.x, (int) rect.size.y);
		this.project = project;						  
		planes [0].GetComponent<SpriteRenderer>().sprite = squareSprite;
        planes [1].GetComponent<SpriteRenderer>().color = new Color (1f, 1f, 1f, 0.8f);
		
		// Planes sit at local (0.5, 0.5), so with the transform at rect.min and scaled by 3 in x
		// they land at 1.5, the middle of the area.
		transform.position = rect.min;

		GetComponent<BoxCollider2D> ().size = Vector2.one;

		coveredTiles.Clear ();

		// Every tile of the rect points to this indicator in the ground map, replacing any earlier
		// entry there.
		foreach (Vector2 position in Util.RectToVector2 (rect)) {
			activeIndicators[position] = this;
			coveredTiles.Add (position);
		}

        _VisibleGround ();

        if (!this.gameObject.activeSelf) {
            RemovePlane (planes [1]);
        } else {
            routines.Add(Game.current.StartCoroutine (Show (planes [0], delay)));
            routines.Add(Game.current.StartCoroutine (Show (planes [1], delay, () => {
                routines.Add (Game.current.StartCoroutine (FadeOut (planes [1], () => {
                    // The count check covers the plane list having been cleared before the fade
                    // finished.
                    if (planes != null && planes.Count >= 2)
                        RemovePlane (planes[1]);
                })));
            })));
        }


	}

	private bool isStatusMode = false;
	/// <summary>
	/// Uses one green plane and no project, so the mouse handlers, which all test project, do
	/// nothing.
	/// </summary>
	public void DoStatusArea (Rect rect, float percent = 0f) {
		isStatusMode = true;

		this.project = null;
		CreatePlanes (1);
		planes [0].GetComponent<SpriteRenderer>().color = new Color (0f, 1f, 0f, 0.8f);
		transform.position = rect.min;
		maxSize = rect.size;
		DoStatusAreaUpdate (percent);

	}

	public void DoStatusAreaUpdate (float percent) {
		if (isStatusMode) {
			if (float.IsNaN (percent)) {
				percent = 0f;
			}
			
			// Width stays full and height is the percent of the full height, clamped to [0,
			// maxSize.y]; with maxSize (4, 2) and percent 0.25 the scale is (4, 0.5, 1). NaN is
			// treated as 0.
			transform.localScale = new Vector3 (maxSize.x, Mathf.Clamp (percent * maxSize.y, 0f, 1f * maxSize.y), 1f);
		}
	}

	/// <summary>
	/// Both helpers set visibility from the current toggle state and subscribe a listener stored in
	/// undergroundToggleListener so OnPool can remove it.
	/// </summary>
	private void _VisibleUnderground () {
        SetVisible (UndergroundLayer.isActive);
		UndergroundLayer.onToggle += undergroundToggleListener = (enabled) => {
			SetVisible (enabled);
		};
	}
	private void _VisibleGround () {
        SetVisible (!UndergroundLayer.isActive);
		UndergroundLayer.onToggle += undergroundToggleListener = (enabled) => {
			SetVisible (!enabled);
		};
	}

	/// <summary>
	/// With a positive delay, hides the renderer, waits that many real-time seconds, then shows it;
	/// with no delay it shows at once. The callback runs after showing.
	/// </summary>
	System.Collections.IEnumerator Show (GameObject plane, float delay = 0f, System.Action func = null) {
		if (delay > 0f) {
			plane.GetComponent<SpriteRenderer>().enabled = false;
			yield return Util.WaitForRealSeconds (delay);
		}
        plane.GetComponent<SpriteRenderer>().enabled = true;
        if (func != null) {
            func ();
        }
    }

	/// <summary>
	/// Lowers alpha by 0.02 per frame from 1, about 50 frames, stopping early if the renderer is
	/// destroyed; when Game.isLoaded is false the color is cleared at once. The callback runs after
	/// either path.
	/// </summary>
	System.Collections.IEnumerator FadeOut (GameObject plane, System.Action func = null) {
		SpriteRenderer renderer = plane.GetComponent<SpriteRenderer> ();
		Color color = renderer.color;
        if (Game.isLoaded) {
            for (float alpha = 1f; alpha > 0; alpha -= 0.02f) {
                color.a = Mathf.Clamp01 (alpha);
                if (renderer == null) {
                    break;
                }
                renderer.color = color;
                yield return null;
            }
        } else {
            renderer.color = Color.clear;
        }
        if (func != null) {
            func ();
        }

	}

    /// <summary>
    /// Drops the plane from the list and destroys it; planes after it shift down one index.
    /// </summary>
    void RemovePlane (GameObject plane) {
        planes.Remove(plane);
        Destroy(plane.gameObject);
    }

	void RemoveAllChildren () {
		foreach (var plane in planes)
			Destroy (plane.gameObject);
		planes.Clear ();
	}

    void SetSorting (string layerName, int order) {
        foreach (var plane in planes) {
            var renderer = plane.GetComponent<SpriteRenderer> ();
            renderer.sortingOrder = order;
            renderer.sortingLayerName = layerName;
        }
    }

	/// <summary>
	/// Shared by all indicators and only read here, so every plane starts at order 1 until
	/// SetSorting overrides it.
	/// </summary>
	static int sortingOrder = 1;
	/// <summary>
	/// Destroys existing planes, builds n children each sized to one tile at unit parent scale,
	/// then scales the parent to width by height. Returns the last plane, or null when n is 0.
	/// </summary>
	GameObject CreatePlanes (int n = 1, int width = 1, int height = 1) {
		RemoveAllChildren ();

		// Renderer bounds are in world space and the planes are parented before they are read, so
		// the parent scale must be one for the tile fit to be right.
		transform.localScale = Vector3.one;

		for (int i = 0; i < n; i++) {
			GameObject renderObject = new GameObject ();
			renderObject.name = "飞机" + sortingOrder;
			renderObject.transform.parent = transform;
			SpriteRenderer renderer = renderObject.AddComponent<SpriteRenderer> ();
			renderer.sprite = solidWhiteSprite;
			renderer.sortingOrder = sortingOrder;
            renderer.material = Game.current.Map().IndoorMaterial;

			float xScale = 1f * Game.current.tileSize / renderer.bounds.size.x;
			float yScale = 1f * Game.current.tileSize / renderer.bounds.size.y;

			renderObject.transform.localScale = new Vector3 (xScale, yScale, 1f);
			renderObject.transform.localPosition = new Vector3 (0.5f, 0.5f, -0.5f);
			planes.Add (renderObject);
		}
		Vector3 scale = transform.localScale;
		scale.x = width;
		scale.y = height;
		transform.localScale = scale;

		return (planes.Count > 0) ? planes [planes.Count - 1] : null;
	}
}
