using UnityEngine;
using System.Runtime.Serialization;

// Save helper for Components that don't need to save anything. It ensures that when deserializing
// that the Prefab object gets reset to "null" or the proper local value, if not when deserialized
// the Prefab object may still point to an old, invalid copy of the previous Prefab component.
internal sealed class ISaveableSurrogate : ISerializationSurrogate {
    private System.Type our_type;
    public ISaveableSurrogate(System.Type t) {
        our_type = t;
    }

    // Method called to serialize my object
    public void GetObjectData(System.Object obj, SerializationInfo info, StreamingContext context) {
        // Only the Prefab component is written, so a restored component is resolved through its
        // Prefab rather than any stale reference from an earlier load.
        info.AddValue("prefab", (obj as MonoBehaviour).GetComponent<Prefab>(), typeof(Prefab));
    }

    // Method called to deserialize my object
    public System.Object SetObjectData(System.Object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) {
        Prefab prefab = (Prefab) info.GetValue("prefab", typeof(Prefab));
        // The returned object replaces the deserialized one: the component of the surrogate's type
        // is fetched from the restored Prefab.
        return prefab.GetComponent(our_type);
    }
}
