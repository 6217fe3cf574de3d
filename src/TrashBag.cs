/*
 * Models a trash bag that can sit in storage (isParked) and be carried by agents (busy). On spawn
 * or when abandoned it queues an EmptyTrashTask for janitors, unless it is busy or already has a
 * task. A parked bag queues one only when it lies outside a garbage zone, and then at low
 * priority. Save data keeps the busy, parked and task fields, and pooling withdraws the task and
 * resets them.
 */
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
public class TrashBag : MonoBehaviour, IJsonSaveable, IStorageMember {
	public SpriteRenderer renderer;
	public Prefab prefab;

	private bool _isParked = false;
	public bool isParked { get; set; }

	public bool busy;
	[System.NonSerialized]
	public Task b_taskReference;

	private class TrashBagData {
			public bool busy;
			public bool isParked;
			public Task b_taskReference;
	}
	public object GetData(object obj = null) {
		return new TrashBagData () {
			busy = this.busy,
			isParked = this.isParked,
			b_taskReference = this.b_taskReference
		};
	}
	public void ReturnData(object obj) {
		var data = obj as TrashBagData;
			
		busy = data.busy;
		isParked = data.isParked;
		b_taskReference = data.b_taskReference;

		// A bag saved as parked is marked unparked and Drop is called, so its parking is redone
		// through Drop rather than taken from the saved flag.
		if (isParked) {
			isParked = false;
			this.Drop ();
		}
	}
	void Awake()
	{
		renderer = GetComponentInChildren<SpriteRenderer> ();
        prefab = GetComponent<Prefab>();
	}

    public void OnSpawn()
    {
		Zone zone = null;
		Game.current.objects.Add (gameObject);

        // A loose, idle bag without a task gets one at default priority.
        if (!isParked && !busy && b_taskReference == null)
        {
            b_taskReference = new EmptyTrashTask(this);
			Game.current.tasks.Enqueue (Task.QueueType.Janitor, b_taskReference, TaskManager.DEFAULT_PRIORITY);
        }
		else if (isParked && b_taskReference == null) { 
			// The rounded position selects the cell the bag lies on; a parked bag inside a garbage
			// zone needs no job.
			zone = Zone.FindAt(transform.position.Rounded());
			if (zone == null || zone.type != Zone.ZoneType.Garbage) {
				b_taskReference = new EmptyTrashTask(this);
				Game.current.tasks.Enqueue (Task.QueueType.Janitor, b_taskReference, TaskManager.LOW_PRIORITY);			
			}
		}
    }

    public void OnPool()
    {
		Game.current.objects.Remove (gameObject);
        if (b_taskReference != null)
        {
			Game.current.tasks.Remove(b_taskReference);
        }
        busy = false;
        b_taskReference = null;
        this.Grab();
    }

	public string Inspect(GameObject tab = null)
	{
		return "Busy: " + busy + "\nParked: " + isParked + "\n工作:" + b_taskReference;
	}

    public void SetAbandoned(double priority = TaskManager.DEFAULT_PRIORITY)
    {
        // Does nothing while the bag is carried or already has a task, so repeated calls queue at
        // most one job.
        if (!busy && b_taskReference == null)
        {
            b_taskReference = new EmptyTrashTask(this);
			Game.current.tasks.Enqueue(Task.QueueType.Janitor, b_taskReference, priority);
        }
    }

    GameObject IStorageMember.gameObject
    {
        get
        {
            return gameObject;
        }
    }

    GameObject IJsonSaveable.gameObject
    {
        get
        {
            return gameObject;
        }
    }
}
