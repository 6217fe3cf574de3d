/*
 * Models a floor patch of trash or a water spill. It queues one CleanFloorsTask for janitors on
 * spawn and withdraws that task when destroyed. The spill flag selects one of two random sprites
 * of the matching kind, and pooling resets the flag to trash.
 */
using UnityEngine;

public class DirtyFloor : MonoBehaviour {
	public bool isWaterSpill;
    private Task b_taskReference;

	public void OnSpawn() {
		Game.current.objects.Add (gameObject);

        b_taskReference = new CleanFloorsTask(this);
        Game.current.tasks.Enqueue(Task.QueueType.Janitor, b_taskReference, TaskManager.DEFAULT_PRIORITY);
    }

	public void OnPool() {
		Game.current.objects.Remove (gameObject);

        // Reset so a reused instance defaults to trash; a spill must set the flag again before
        // Start picks the sprite.
        isWaterSpill = false;
        b_taskReference = null;
    }

	void Start() {
		SetSprite();
	}

	System.Collections.Generic.List<Vector2> footprint()
	{
		var l = new System.Collections.Generic.List<Vector2> (1);

        l.Add (Game.current.WorldToGameCoords (this.transform.position));
            
        return l;
	}

	public string Inspect(GameObject tab)
	{
		return footprint () [0].ToString ();
	}

	void OnDestroy() {
		if (Game.isQuitting) {
			return;
		}

        // The reference is null after OnPool, so a pooled floor that is later destroyed leaves the
        // task queue untouched.
        if (b_taskReference != null)
        {
            Game.current.tasks.Remove(b_taskReference);
        }
    }

    private void SetSprite()
    {
        SpriteRenderer sprite = GetComponent<SpriteRenderer>();
        // The int overload returns 0 or 1, choosing between the two variants.
        int i = Random.Range(0, 2);
        if (isWaterSpill)
        {
            sprite.sprite = SpriteManager.Get(i == 0 ? "WaterPuddle_01" : "WaterPuddle_02");
        }
        else
        {
            sprite.sprite = SpriteManager.Get(i == 0 ? "TrashFloor_01" : "TrashFloor_02");
        }
        // A negative order draws the patch beneath other sprites on the same layer.
        sprite.sortingOrder = -80;
    }
}
