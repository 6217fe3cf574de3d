using UnityEngine;

/// <summary>
/// The panel of TodoListEntry rows that UIButtons.Toggle_TodoList shows and hides.
/// </summary>
public class TodoList : MonoBehaviour
{
}
