using UnityEngine;

/// <summary>
/// An error message with its icon for the notification panel; the title may be null.
/// </summary>
public class ErrorNotification
{
    public string title;
    public string message;
    public Sprite icon;

    public ErrorNotification(string title, string message, Sprite icon)
    {
        this.title = title;
        this.message = message;
        this.icon = icon;
    }
}
