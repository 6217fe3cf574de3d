using UnityEngine;
using Newtonsoft.Json;

#pragma warning disable 0162

/// <summary>
/// A component whose state is saved with its object. Prefab.GetComponentData collects GetData of
/// every such component of the object; Prefab.ConfigureComponents hands each one its data back
/// through ReturnData when the game is loaded.
/// </summary>
public interface IJsonSaveable {
    GameObject gameObject { get; }
    object GetData(object obj = null);
    void ReturnData(object obj);
}
