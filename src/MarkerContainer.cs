/*
 * Saves the identifying fields of a Marker and its receiver, since the Marker itself is not
 * serialized. After deserialization, a post-configure hook re-finds the live marker on the
 * placeable object by matching type, position, orientation and tag. The hook then rebinds the
 * agent and replays the marker's direction to that agent.
 */
using Agent;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Runtime.Serialization;
using UnityEngine;
using uObject = UnityEngine.Object;

[System.Serializable]
public class MarkerContainer
{
    [System.NonSerialized] public Marker marker;
    public Marker.ReceiverType receiverType;

    public Vector2 position;
    public Vector2 orientation;
    public BaseAgent agent;
    public PlaceableObject placeableObject;
    public string tag = "(tag)";

    /// <summary>
    /// Parameterless constructor kept private for JSON deserialization.
    /// </summary>
    [JsonConstructor] MarkerContainer(){}
    public MarkerContainer(Marker marker)
    {
        this.marker = marker;
        receiverType = marker.receiverType;
        position = marker.position;
        orientation = marker.orientation;
        tag = marker.tag;
        agent = marker.agent;
        placeableObject = marker.placeableObject;
    }

    [OnDeserialized]
    internal void OnDeserialization(StreamingContext context)
    {
        // The lookup waits in GameSerializer's post-configure hooks instead of running during
        // deserialization itself.
        GameSerializer.postConfigureHooks.Add(() =>
        {
            marker = GetMarker();
            if (marker != null && agent != null)
            {
                agent.OnMovement(marker.direction);
            }
        });
    }

    /// <summary>
    /// Find and return the first Marker with a match for all serialized properties
    /// </summary>
    public Marker GetMarker()
    {
        // Without a placeable object there is nothing to search, so this logs and returns null.
        if (placeableObject == null) {
            Debug.Log($"marker.placeableObject is null\nposition={position}\nagent={agent}");
            return null;
        }

        foreach (var m in placeableObject.Markers())
        {
            if (m.receiverType == receiverType
                && m.position == position
                && m.orientation == orientation
                && m.tag == tag)
            {
                // Matching also writes the saved agent back into the live marker.
                m.agent = agent;
                return m;
            }
        }
        return null;
    }
}
