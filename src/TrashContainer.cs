/*
 * Tracks a trash bin as a counter. AddTrash raises the quantity and queues one EmptyTrashTask the
 * first time it reaches capacity. Empty resets the count and re-arms that queuing. The count,
 * capacity and queued flag are saved and restored.
 */
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
public class TrashContainer : MonoBehaviour, IJsonSaveable
{
	public int Capacity;
	protected int quantity;
	
	protected bool bTaskDispatched;

	public bool isFull { 
		get { return quantity >= Capacity; } 
	}

	public int Size {
		get { return quantity; }
	}

	public int RemainingCapacity {
		// Clamped at zero because quantity can grow past Capacity.
		get { return Mathf.Max(0, Capacity - quantity); }
	}
	
	private class TrashContainerData {
			public int Capacity;
			public int quantity;
			public bool bTaskDispatched;
	}
	public object GetData(object obj = null) {
		return new TrashContainerData() {
			Capacity = this.Capacity,
			quantity = this.quantity,
			bTaskDispatched = this.bTaskDispatched
		};
	}
	public void ReturnData(object obj) {
		var data = obj as TrashContainerData;
		Capacity = data.Capacity;
		quantity = data.quantity;
		bTaskDispatched = data.bTaskDispatched;
	}

	public PlaceableObject p;

    void Awake()
    {
        p = GetComponent<PlaceableObject>();
    }

    public void AddTrash(int q = 1) {
		quantity += q;

		// The flag stops repeated adds to a full bin from queuing more jobs: with Capacity 5 and
		// quantity 4, AddTrash(2) gives 6 and queues once, and later adds queue nothing until
		// Empty.
		if (isFull && !bTaskDispatched) {
			bTaskDispatched = true;
			Game.current.tasks.Enqueue(Task.QueueType.Janitor, new EmptyTrashTask(this), TaskManager.DEFAULT_PRIORITY);
		}
	}

	/// <summary>
	/// Returns the amount removed.
	/// </summary>
	public int Empty() {
		int result = quantity;
		quantity = 0;

		bTaskDispatched = false;

		return result;
	}

	public string Inspect(GameObject tab)
	{		
		return "Quantity: " + quantity + " of " + Capacity + "\n" +
				(bTaskDispatched ? "(queued)" : string.Empty);
	}

	GameObject IJsonSaveable.gameObject
	{
		get
		{
			return gameObject;
		}
	}
}
