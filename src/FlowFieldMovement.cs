/*
 * Supports crowd movement on the tile map: it owns the root sound quad tree and gives agents
 * steering checks. Start must run first, since it builds the quad tree, subscribes to map changes
 * and launches the stuck-agent coroutine. Each frame, Update then sends crowd-size sound values,
 * rebuilds the shared agentTree and refills the sound quad tree, in that order. Separation,
 * NearbyPlaceables, NearbyWalls and CheckIfMovementLegit are called from outside with an agent's
 * data and read the map through Game.current. CheckIfMovementLegit leaves its results in public
 * fields, so those describe only the last agent checked.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class FlowFieldMovement: MonoBehaviour {

	//- Visuals
	public static bool DO_VISUAL_DEBUG = true;

	/// <summary>
	/// Root of the sound quad tree, covering the whole map; it is built once in Start, then cleared
	/// and refilled with passengers every frame.
	/// </summary>
	public QuadTree quadTree;
	List<QuadTree> openQuadTreeList;

	protected Game _game;

	//- Agent miscellaneous separation settings
	public static int maxNeighbourCount = 5;

	private int count;

	//- Movement check state
	public bool capXMovement;
	public bool capYMovement;
	public int xDir;
	public int yDir;
	public Cell destination;
	public Cell WorkedFrom;
	public Vector3 movement;


	//-- private
	private int maxAmountOfTrees = 1;
	private Rect searchQuad = new Rect(0,0,0,0);


	//### Public methods

	//- Initialization
	void Start( ) {

		_game = Game.Instance ();

		//- Setup the quad trees
		quadTree = new QuadTree( 0, new Rect( 0, 0, _game.size_x, _game.size_y ), _game.Map().pathfinderFlow );
		quadTree.Setup( );
		openQuadTreeList = new List<QuadTree>( maxAmountOfTrees );

		//- Re-evaluate the crowd sounds when the map changes
		Game.current.Map( ).onModified.Add( ( ) => { OnMapModified( ); } );

		// leave me at the end, so that everything else is initialized

		//- Unstuckability
		StartCoroutine( CheckStuckAgents() );
	}

	public void OnMapModified() {
		StartCoroutine( quadTree.SetEmittersCrowdType() );
	}

	/// <summary>
	/// Sweeps passengers and then non-vehicle staff without end, resetting any path that reports
	/// itself invalid. It yields one frame after every 30 agents checked, and the counter carries
	/// over between the two lists and between sweeps. It also yields after each full sweep. For
	/// example, with 70 passengers and 20 staff, the yields fall at agents 30, 60 and 90, plus one
	/// at the end.
	/// </summary>
	IEnumerator CheckStuckAgents( ) {
		int max_per_frame = 30;
		int count_this_frame = 0;
		while(true) {
			for (int i = 0; i < Game.current.passengers.Count; i++) {
				Agent.Passenger p = Game.current.passengers[i];
				if (p != null && p.mm !=null && p.mm.CheckIfPathInvalid ()) {
					p.mm.ResetPath ();
				}
				if (++count_this_frame >= max_per_frame) {
					count_this_frame = 0;
					yield return null;
				}
			}
			for (int i = 0; i < Game.current.staff.Count; i++) {
				Agent.BaseAgent a = Game.current.staff [i];
				if (a != null && !(a is Agent.Vehicle) && a.mm != null && a.mm.CheckIfPathInvalid ()) {
					a.mm.ResetPath ();
				}
				if (++count_this_frame >= max_per_frame) {
					count_this_frame = 0;
					yield return null;
				}
			}
			yield return null;
		}
	}
	
	//- Update the quad tree and the movement
	private void Update() {

		// RTPC (update all active sound quads)
		quadTree.setAllRTPC();

		// The agentTree is emptied and refilled with passengers only, each as a 1x1 entry at its
		// position, so it holds just this frame's positions. setAllRTPC above runs before
		// RecomputeSoundQuads, so the crowd sizes it sends come from the previous frame's
		// insertions.
		Game.current.agentTree.Clear ();
		foreach (Agent.BaseAgent a in Game.current.passengers) {
			Game.current.agentTree.Insert (a, a.transform.position.x, a.transform.position.y, 1, 1);
		}

		// sounds
		RecomputeSoundQuads();
	}



	private void RecomputeSoundQuads () {
		// Clearing empties object lists only; the child nodes made in Setup stay and are reused by
		// insert.
		quadTree.clear( );
		for( int i = 0; i < _game.passengers.Count; ++i ) {
			if( _game.passengers[i] == null )
				continue;
			if( _game.passengers[i] != null && _game.passengers[i] != null )
				quadTree.insert( _game.passengers[i].mm );
		}
	}

	/// <summary>
	/// Pushes the agent away from close neighbours and from blocked tiles around it, averaging
	/// every contribution and scaling the result by maxForce. A neighbour nearer than
	/// separationRadius adds its unit away-direction weighted by 1 - d²/squaredRadius, but never
	/// less than 0.03; d = 0.5 with squaredRadius 1 gives 0.75. A neighbour inside the absolute
	/// minimum separation adds again with a floor of 0.5, so it can count twice. If nothing
	/// contributes, the result is zero.
	/// </summary>
	public Vector2 Separation( Agent.BaseAgent _agent, float squaredRadius, float maxForce, List<Agent.BaseAgent> neighbours ) {

		// A: Calculate how to separate agents
		count = 0; float distance;
		Vector2 force, forceSum = Vector2.zero;
		for( int i = 0; i < neighbours.Count; ++i ) {
			// Make sure the neighbour exists
			if( neighbours[i] == null || !neighbours[i].enabled )
				continue;
			distance = Vector2.Distance( _agent.transform.position, neighbours[i].transform.position );
			// Calculate force to escape from other agents
			if( distance < _agent.mm.separationRadius ) {
				++count;
				force = new Vector2( _agent.transform.position.x - neighbours[i].transform.position.x, _agent.transform.position.y - neighbours[i].transform.position.y );
				forceSum += force.normalized * Mathf.Max(0.03f, 1 - force.sqrMagnitude/squaredRadius );
			}
			if (distance < Agent.MovementManager.TUNING_AbsoluteMinimumSeparation) {
				++count;
				force = new Vector2 (_agent.transform.position.x - neighbours[i].transform.position.x, _agent.transform.position.y - neighbours[i].transform.position.y);
				forceSum += force.normalized * Mathf.Max(0.5f, 1 - force.sqrMagnitude/_agent.mm.TUNING_AbsoluteMinimumSeparationSquared );
			}
			// The test runs after the work and uses >, so up to maxNeighbourCount + 2 entries are
			// examined (indices 0 to 6 with the default of 5), skipped null or disabled ones
			// included.
			if( i > maxNeighbourCount )
				break;
		}

		// B: Apply separation force with non walkable tiles
		for( int i = -1; i < 2; ++i ) {
			// Each of the eight cells around the agent's tile that lies on the map and is not
			// walkable pushes straight away from itself, along (-i, -j). Its weight compares the
			// squared offset (1 for side cells, 2 for corners) with the minimum separation
			// squared, with a floor of 0.04.
			for( int j = -1; j < 2; ++j ) {
				if( i == 0 && j == 0 )
					continue;
				force = Game.current.WorldToGameCoords(_agent.transform.position) + new Vector2(i, j);
				if( force.x < 0 || force.y < 0 || force.y >= Game.current.size_y || force.x >= Game.current.size_x )
					continue;
				if( !Game.current.Map().IsWalkable( (int)force.x, (int)force.y ) ) {
					++count;
					force = new Vector2( -i, -j );
					forceSum += force.normalized * Mathf.Max(0.04f, 1 - force.sqrMagnitude/_agent.mm.TUNING_AbsoluteMinimumSeparationSquared);
				}
			}
		}

		// D: Calculate average of all the forces (final force direction)
		if( count == 0 )
			return Vector3.zero;
		forceSum /= (float) count;

		// Apply maximum force parameter
		forceSum *= maxForce;

		// HACK (for when dragging agents through agents) zero the force if it is NaN
		if (float.IsNaN (forceSum.x)) forceSum.x = 0;
		if (float.IsNaN (forceSum.y)) forceSum.y = 0;
		return forceSum;
	}
	




	/// <summary>
	/// Collects placeables in the 3x3 block centred on the agent's position, its own tile included.
	/// Positions off the map and objects whose name contains the given character are skipped. The
	/// grid is indexed by y first, then x.
	/// </summary>
	public List<PlaceableObject> NearbyPlaceables( Agent.MovementManager _agent ) {
		List<PlaceableObject> objs = new List<PlaceableObject>();

		for( int i = -1; i < 2; ++i ) {
			for( int j = -1; j < 2; ++j ) {
				Vector2 pos = (Vector2)_agent.transform.position + new Vector2(i, j);
				if( !pos.IsValidMapPosition() )
					continue;
				if( Game.current.Map().placeableObjects[(int)pos.y][(int)pos.x] != null && !Game.current.Map( ).placeableObjects[(int)pos.y][(int)pos.x].name.Contains("门") ) {
					objs.Add( Game.current.Map().placeableObjects[(int)pos.y][(int)pos.x] );
				}
			}
		}
		return objs;
	}
	
	public List<GameTile> NearbyWalls( Agent.MovementManager _agent ) {
		List<GameTile> objs = new List<GameTile>();

		IEnumerable<Cell> bs = _agent.CurrentCell().neighbors (true);
		foreach (Cell c in bs) {
			if (c.GetProperty (Cell.Property.Wall))
				objs.Add (Game.current.Map().layers[GameMapLayer.WALLS].GetTileAt (c.position()));
		}

		return objs;
	}




	/// <summary>
	/// Adjusts a proposed movement in place so the agent does not step into a cell it may not
	/// enter. The move is first limited to length 1, and its sign on each axis picks the neighbour
	/// cell tested on that axis. An axis is capped when that cell is missing or not walkable, or
	/// when it is a walkway that is not an entrance or is entered from the wrong side.
	/// </summary>
	public void CheckIfMovementLegit( Agent.MovementManager _agent, ref Vector3 _movement, ref Vector2 _desiredFlowValue ) {
		
		if (_agent.currentCell != null) {
			// Cap normalized movement if applicable
			if ( _movement.sqrMagnitude > 1 )
				_movement.Normalize();
			// Remember movement
			WorkedFrom = _agent.currentCell;
			movement = _movement;
			// Reset movement X
			xDir = 0;
			yDir = 0;
			destination = null;
			capXMovement = false;
			capYMovement = false;
			// Setup X
			if( _movement.x != 0 ) {
				if( _movement.x > 0 ) {
					xDir = 1;
				} else {
					xDir = -1;
				}
			}
			// Setup Y
			if( _movement.y != 0 ) {
				if( _movement.y > 0 ) {
					yDir = 1;
				} else {
					yDir = -1;
				}
			}
			// We have movement. Let's determine if this is a legit movement (no changing of tile or arriving on a legit tile to advance)
			if( yDir != 0 || xDir != 0 ) {
				// Determine movements
				if( _game != null ) {
					// Check if the movement occurs off map
					if( xDir != 0 ) {
						if( _agent.currentCell.x + xDir > -1 && _agent.currentCell.x + xDir < _game.size_x ) {
							destination = Game.Instance().Map().GetCell( _agent.currentCell.x + xDir, _agent.currentCell.y );
							if( destination == null ) {
								capXMovement = true;
							} else if( !destination.IsProperty(Cell.Property.Walkable, null) ) {
								capXMovement = true;
							} else if( destination._walkway ) {
								if(!destination._walkwayEntree || !FlowFieldPathfinder.Instance.CheckIfRightSideOfEntree( _agent.currentCell, destination ) ) {
									capXMovement = true;
								}
							}
						} else {
							// A step off the map edge is reflected at a fifth of its size instead
							// of being capped; for example, x = 0.5 becomes -0.1.
							_movement.x = -_movement.x * 0.2f;
						}
					}
					if( yDir != 0 ) {
						if( _agent.currentCell.y + yDir > -1 && _agent.currentCell.y + yDir < _game.size_y ) {
							destination = Game.Instance().Map().GetCell( _agent.currentCell.x, _agent.currentCell.y + yDir );
							if( destination == null ) {
								capYMovement = true;
							} else if( !destination.IsProperty(Cell.Property.Walkable, null) ) {
								capYMovement = true;
							} else if( destination._walkway ) {
								if(!destination._walkwayEntree || !FlowFieldPathfinder.Instance.CheckIfRightSideOfEntree( _agent.currentCell, destination ) ) {
									capYMovement = true;
								}
							}
						} else {
							_movement.y = -_movement.y * 0.2f;
						}
					}
				}
				// Avoid missing tile landing rects.
				if( capXMovement ) {
					float posX = _agent.MyTransform.position.x + _movement.x;
					float limitX = _game.GameToWorldCoords( _agent.currentCell.position(), 0.5f, Mathf.Infinity ).x + _game.tileSize * 0.49f * xDir;
					if( (xDir == 1 && posX >= limitX) || (xDir == -1 && posX <= limitX) ) {
						_movement.x += (limitX - posX) * 1.02f;
					}
				}
				if( capYMovement ) {
					float posY = _agent.MyTransform.position.y + _movement.y;
					float limitY = _game.GameToWorldCoords( _agent.currentCell.position(), 0.5f, Mathf.Infinity ).y + _game.tileSize * 0.49f * yDir;
					if( (yDir == 1 && posY >= limitY) || (yDir == -1 && posY <= limitY) ) {
						_movement.y += (limitY - posY) * 1.02f;
					}
				}
				// ### diagonals (Check movement x&y are viable, if not stop movement)
				if( !capXMovement && !capYMovement ) {
					bool xyCannotMove = false;
					destination = Game.Instance().Map().GetCell( _agent.currentCell.x + xDir, _agent.currentCell.y + yDir );
					if( destination == null ) {
						xyCannotMove = true;
					} else if( !destination.IsProperty(Cell.Property.Walkable, null) ) {
						xyCannotMove = true;
					} else if( destination._walkway ) {
						if(!destination._walkwayEntree || !FlowFieldPathfinder.Instance.CheckIfRightSideOfEntree( _agent.currentCell, destination ) )
							xyCannotMove = true;
					}
					// Is diagonal movement NOT permitted?
					if(xyCannotMove) {
						// With no desired flow, the agent stops. Otherwise, if both axes would
						// cross their 0.49-tile limits, only the axis needing the smaller
						// correction is pulled back, so the agent slides past the corner along the
						// other axis.
						if(_desiredFlowValue == Vector2.zero) {
							_movement = Vector3.zero;
						} else {
							// Find out where we're passing the 'corner' when doing diagonal movement. Move on the "luckiest" direction (bait to target)
							float tx = 0, ty = 0;
							bool changeX = false;
							bool changeY = false;
							float posX = _agent.MyTransform.position.x + _movement.x;
							float limitX = _game.GameToWorldCoords( _agent.currentCell.position(), 0.5f, Mathf.Infinity ).x + _game.tileSize * 0.49f * xDir;
							if( (xDir == 1 && posX >= limitX) || (xDir == -1 && posX <= limitX) ) {
								changeX = true;
								tx = (limitX - posX) * 1.02f;
							}
							float posY = _agent.MyTransform.position.y + _movement.y;
							limitX = _game.GameToWorldCoords( _agent.currentCell.position(), 0.5f, Mathf.Infinity ).y + _game.tileSize * 0.49f * yDir;
							if( (yDir == 1 && posY >= limitX) || (yDir == -1 && posY <= limitX) ) {
								changeY = true;
								ty = (limitX - posY) * 1.02f;
							}
							if( changeX && changeY ) {
								if( Mathf.Abs(tx) < Mathf.Abs(ty) ) {
									_movement.x += tx;
								} else {
									_movement.y += ty;
								}
							}
						}
					}
				}
			}
		}	
	}

	/// <summary>
	/// Draws node outlines breadth first, using openQuadTreeList as a queue: a subdivided node
	/// appends its four children, and each node is removed after drawing.
	/// </summary>
	void OnDrawGizmos( ) {
		if( !DO_VISUAL_DEBUG ) return;
		if( quadTree != null ) {
			Gizmos.DrawLine( new Vector3( quadTree.bounds.xMin, quadTree.bounds.yMin, -1), new Vector3( quadTree.bounds.xMax - 5, quadTree.bounds.yMin, -1 ) );
		}
		Gizmos.color = Color.yellow;
		if( openQuadTreeList != null ) {
			openQuadTreeList.Clear();
			openQuadTreeList.Add( quadTree );
			QuadTree qt = null;
			while( openQuadTreeList.Count > 0 ) {
				qt = openQuadTreeList[0];
				if( qt.nodesInUse ) {
					openQuadTreeList.Add( qt.nodes[0] );
					openQuadTreeList.Add( qt.nodes[1] );
					openQuadTreeList.Add( qt.nodes[2] );
					openQuadTreeList.Add( qt.nodes[3] );	
				}
				Gizmos.DrawLine( new Vector3( qt.bounds.xMin, qt.bounds.yMin, -1), new Vector3( qt.bounds.xMax, qt.bounds.yMin, -1 ) );
				Gizmos.DrawLine( new Vector3( qt.bounds.xMax, qt.bounds.yMin, -1), new Vector3( qt.bounds.xMax, qt.bounds.yMax, -1 ) );
				Gizmos.DrawLine( new Vector3( qt.bounds.xMax, qt.bounds.yMax, -1), new Vector3( qt.bounds.xMin, qt.bounds.yMax, -1 ) );
				Gizmos.DrawLine( new Vector3( qt.bounds.xMin, qt.bounds.yMax, -1), new Vector3( qt.bounds.xMin, qt.bounds.yMin, -1 ) );
				openQuadTreeList.Remove( qt );
			}
		}
	}

}
