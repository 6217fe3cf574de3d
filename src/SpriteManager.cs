/*
 * Indexes sprites from a fixed set of resource sheets by sprite name and loads every sheet on the
 * first Get. Search reads the same table without loading it, so it finds nothing until Get has run
 * once.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class SpriteManager {

    static bool loaded = false;
    static Hashtable all_sprites = new Hashtable();

    public static Sprite Get(string name) {
        LoadAllSheets();
        
        // A null or unknown name logs and returns null instead of throwing.
        if (name!=null && all_sprites.ContainsKey(name)) {
            return (Sprite)all_sprites[name];
        }

        Debug.Log("Sprite not found: " + name);
        return null;
    }

    public static List<string> Search(string filter) {
        List<string> ret = new List<string>();
        foreach (string key in all_sprites.Keys) {
            // Case-sensitive substring match on sprite names, returned in the table's unordered
            // key order.
            if (key.Contains(filter)) {
                ret.Add(key);
            }
        }
        return ret;
    }

    static void LoadAllSheets() {
        if (!loaded) {
            // Set before loading, so the sheets are read at most once.
            loaded = true;
            List<string> sheets = new List<string>();
            sheets.Add("Spritesheets/Spritesheets/arrows");
            sheets.Add("Spritesheets/Spritesheets/Tilemap0001");
            sheets.Add("Spritesheets/Spritesheets/SpriteSheet0001");
            sheets.Add("Spritesheets/Spritesheets/SpriteSheet0002");
            sheets.Add("Spritesheets/Spritesheets/SpriteSheet0003");
            sheets.Add("Spritesheets/Spritesheets/SpriteSheet0004");
            sheets.Add("Spritesheets/Spritesheets/UIsheet0001");
            sheets.Add("Spritesheets/Spritesheets/RunwaySheet");
            sheets.Add("Spritesheets/Spritesheets/Airlines");
            sheets.Add("Spritesheets/Spritesheets/CharactersSheet0001");
            sheets.Add("SmartQueues/queue2");
            foreach (string sheet in sheets) {
                LoadResources(sheet);
            }
        }
    }

    static void LoadResources(string sheet) {
        Sprite[] spr = Resources.LoadAll<Sprite>(sheet);
        foreach (Sprite s in spr) {
            // Hashtable.Add throws on a repeated key, so sprite names must be unique across all
            // sheets.
            all_sprites.Add(s.name, s);
        }
    }
}
