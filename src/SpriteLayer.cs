/*
 * Each slot holds a sprite with its color, offset, horizontal flip and rotation.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class SpriteLayer {
    public List<SpriteDefinition> Sprites;

    public SpriteLayer() {
        // New layers start with 12 empty slots, one per unit of initial capacity.
        Sprites = new List<SpriteDefinition>(12);
        for(int i = 0; i < Sprites.Capacity; i++) {
            Sprites.Add(new SpriteDefinition());
        }
    }
    public List<SpriteDefinition> AllSprites() {
        return Sprites;
    }
    public SpriteDefinition Get(int index) {
        // A null slot gets a fresh definition inserted at index, which shifts later slots up by
        // one.
        if (Sprites[index] == null) {
            Sprites.Insert(index, new SpriteDefinition());
        }
        return Sprites[index];
    }
}
[System.Serializable]
public class SpriteDefinition {
    public Sprite sprite;
    public Color color = Color.white;
    public Vector2 offset = new Vector2(0, 0);
    public bool flipX = false;
    public int rotation = 0;
}
