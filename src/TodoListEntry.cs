/*
 * Reads and writes a list entry's label and attaches click handlers to its button, looking each
 * one up as the first matching child component on every call.
 */
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Events;

public class TodoListEntry : MonoBehaviour
{
    public string Text
    {
        get
        {
            return gameObject.GetComponentInChildren<Text>().text;
        }
        set
        {
            gameObject.GetComponentInChildren<Text>().text = value;
        }
    }

    public void AddButton(UnityAction action)
    {
        var button = gameObject.GetComponentInChildren<Button>();
        button.onClick.AddListener(action);
    }
}
