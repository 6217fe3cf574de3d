using UnityEngine;

/// <summary>
/// What a save file holds for each object: the prefab path to rebuild it from, its guid, its
/// position and whether it was active (see PrefabConverter).
/// </summary>
public class PrefabData {
    public string path;
    public bool active;
    public int guid;
    public Vector3 position;
}
