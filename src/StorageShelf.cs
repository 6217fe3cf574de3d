/*
 * Turns a placed shelf into storage for supply piles on the cells it covers. When construction
 * finishes, it registers itself on each footprint cell, splits its capacity across them, picks a
 * sprite from how full its own cell is and hides the piles there. When destroyed, it unregisters,
 * resets the cells to capacity 1 and makes their piles visible and clickable again.
 */
using System.Collections.Generic;
using UnityEngine;

public class StorageShelf : MonoBehaviour, IStorage { 
    [System.NonSerialized]
    public PlaceableObject placeableObject;
    SpriteRenderer renderer;
    int _capacity = 6;
    public int Capacity {
         get {
             return _capacity;
         }
         set {
            _capacity = value;
        }
        
    }

    public int nUsed {  get { return _parts.Count;} }
     List<IStorageMember> _parts = new List<IStorageMember>();
    public List<IStorageMember> parts { get { return _parts; } }
    

    public void ShowCorrectSprite() {
        Cell cell = Game.current.Map().GetCell((Vector2)transform.position);

        // Fill level is read from the cell at the shelf's own position, and parts is rebuilt from
        // that cell's piles only. Left-facing sprites group counts into 0, 1-2, 3-4, 5 and more.
        // Front-facing sprites take the count plus 1, clamped to 1..7, so 3 shelved shows
        // Front_04.
        int currentlyShelved = cell.capacity - cell.availableCapacity;
        _parts.Clear();
        foreach (SupplyPile child in cell.supplyPiles) {
            _parts.Add(child);
        }

        if (placeableObject.OddRotation()) {//left facing
            if (currentlyShelved == 0) {
                renderer.sprite = SpriteManager.Get("StorageShelf_Left_01");
            }
            else if (currentlyShelved == 1 || currentlyShelved == 2) {
                renderer.sprite = SpriteManager.Get("StorageShelf_Left_02");
            }
            else if (currentlyShelved == 3 || currentlyShelved == 4) {
                renderer.sprite = SpriteManager.Get("StorageShelf_Left_03");
            }
            else if (currentlyShelved == 5) {
                renderer.sprite = SpriteManager.Get("StorageShelf_Left_04");
            }
            else {
                renderer.sprite = SpriteManager.Get("StorageShelf_Left_05");

            }
        } else {//front facing
            renderer.sprite = SpriteManager.Get("StorageShelf_Front_0" + (Mathf.Clamp(currentlyShelved, 0, 6) + 1));
        }
    }

    void Awake() {
        placeableObject = GetComponent<PlaceableObject>();
        renderer = GetComponent<SpriteRenderer>();
    }

    public void OnConstructionComplete() {
      
        // Integer division: a capacity of 6 over 4 cells gives 1 per cell with the remainder
        // dropped, while over 2 cells it gives 3.
        int capacityPerCell = Capacity / placeableObject.footprintV2.Count;
        foreach (Vector2 position in placeableObject.footprintV2) {
            Cell cell = Game.current.Map().GetCell(position);
            cell.supplyShelf = this;
            cell.capacity = capacityPerCell;
        }
        ShowCorrectSprite();
        foreach (var sci in parts) {
            var scm = sci as SupplyPile; //make un interactible
            scm.renderer.enabled = false;
            scm.GetComponent<BoxCollider2D>().enabled = false;

        }

    }

    private void OnDestroy() {
        if (Game.isQuitting) { return; }

        foreach (Vector2 position in placeableObject.footprintV2) {
            Cell cell = Game.current.Map().GetCell(position);
            cell.supplyShelf = null;
            cell.capacity = 1;
            foreach (var child in cell.supplyPiles) {
                // Each pile is nudged by up to 0.2 in x and y before being shown again.
                child.transform.position += new Vector3(Random.Range(-0.2f, 0.2f), Random.Range(-0.2f, 0.2f), 0);
                child.renderer.enabled = true;
                child.GetComponent<BoxCollider2D>().enabled = true;
            }
        }

    }

    GameObject IStorage.gameObject => this.gameObject;
}
