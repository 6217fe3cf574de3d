using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Switches the mouse cursor by name ("default", "pointer", ...), using the texture
/// Resources/Cursors/name. "default" is the system cursor.
/// </summary>
public static class CursorManager {

    static string current = "default";
    static Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    public static void Set(string name) {
        // Hover code calls this every frame, so an unchanged cursor is not set again.
        if (name == current)
            return;
        current = name;

        if (name == "default") {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            return;
        }
        if (!textures.ContainsKey(name))
            textures[name] = Resources.Load<Texture2D>("Cursors/" + name);
        Cursor.SetCursor(textures[name], Vector2.zero, CursorMode.Auto);
    }

    public static void SetDefault() {
        Set("default");
    }
}
