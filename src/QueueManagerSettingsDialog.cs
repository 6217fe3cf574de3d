using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Dropdown dialog that shows and changes a `SmartQueueManager`'s mode, where index 0 means FIFO
/// and any other index means Priority. `SetManager` must run before the user changes the value,
/// because the listener writes to the stored manager.
/// </summary>
public class QueueManagerSettingsDialog : MonoBehaviour {
    private SmartQueueManager manager;

    private Dropdown dropdown;
    private void Awake() {
        dropdown = GetComponentInChildren<Dropdown>(true);
        dropdown.onValueChanged.AddListener(value => onValueChanged());
    }

    public void SetManager(SmartQueueManager manager) {
        this.manager = manager;
        // Assigning `dropdown.value` can raise `onValueChanged`, which writes the same mode back
        // to the manager.
        dropdown.value = manager.mode == SmartQueueManager.Mode.FIFO ? 0 : 1;
    }

    private void onValueChanged() {
        manager.SetMode(dropdown.value == 0 ? SmartQueueManager.Mode.FIFO : SmartQueueManager.Mode.Priority);
    }
}
