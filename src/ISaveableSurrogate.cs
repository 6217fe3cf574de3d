/*
 * A .NET serialization surrogate that stores a MonoBehaviour as the Prefab component of its
 * object. On deserialization it returns that prefab's component of type T.
 */
using System.Runtime.Serialization;
using UnityEngine;

sealed class ISaveableSurrogate<T> : ISerializationSurrogate
where T : MonoBehaviour
{
    public void GetObjectData (object obj, SerializationInfo info, StreamingContext context)
    {
        var prefab = (obj as MonoBehaviour).GetComponent<Prefab>();
        info.AddValue ("prefab", prefab, typeof(Prefab));
    }

    public object SetObjectData (object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
    {
        var prefab = (Prefab) info.GetValue("prefab", typeof(Prefab));
        // Unity's GetComponent gives null when the restored object has no T.
        return prefab.GetComponent<T>();
    }
}
