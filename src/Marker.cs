/*
 * A Marker is a point on a placeable object that suitable agents can reserve. Position and
 * orientation are local to the object and scaled by its local scale. receiverType decides which
 * agent classes Accepts allows and which debug colour is shown. Reserve records an agent, and
 * Release moves that agent under the game's root transform and clears the slot.
 */
using System;
using UnityEngine;

[Serializable]
public class Marker {
    public enum ReceiverType {
        Any,
        StaffOnly,
        PaxOnly,
        PositionOnly
    }

    public ReceiverType receiverType;

    public Vector2 position;
    public Vector2 orientation;

    [HideInInspector]
    public bool selected;

    [HideInInspector]
    public Agent.BaseAgent agent;

    public string tag = "(tag)";

    public PlaceableObject placeableObject;

    public Marker() {
    }

    /// <summary>
    /// Orientation is scaled per axis but not rotated. A local scale of (-1, 1) turns orientation
    /// (1, 0) into (-1, 0), which mirrors the marker.
    /// </summary>
    public Vector2 direction {
        get {
            return new Vector2(
                placeableObject.transform.localScale.x * orientation.x,
                placeableObject.transform.localScale.y * orientation.y
            );
        }
    }

    public Color color {
        get {
            if (receiverType == ReceiverType.Any)
                return Color.green;
            else if (receiverType == ReceiverType.StaffOnly)
                return Color.red;
            else if (receiverType == ReceiverType.PaxOnly)
                return Color.magenta;
            else
                return Color.white;
        }
    }

    /// <summary>
    /// Integer codes follow the enum order: 0 is Any, 1 is StaffOnly, 2 is PaxOnly, and any other
    /// value gets white, like PositionOnly.
    /// </summary>
    public static Color color_for_type(int i) {
        if (i == 0)
            return Color.green;
        else if (i == 1)
            return Color.red;
        else if (i == 2)
            return Color.magenta;
        else
            return Color.white;
    }

    /// <summary>
    /// A reserved marker gets a green rich-text label.
    /// </summary>
    public override string ToString() {
        if (agent == null)
            return receiverType.ToString();
        return "<color=green>" + receiverType.ToString() + "</color>";
    }

    /// <summary>
    /// Scales the local position, rotates it by the object's local rotation, then adds the object's
    /// position. For example, position (1, 0), scale (2, 1), no rotation and an object at (5, 5, 0)
    /// give (7, 5, 0).
    /// </summary>
    public Vector3 worldPosition() {
        return placeableObject.transform.position +
               placeableObject.transform.localRotation *
               (Vector3) new Vector2(position.x * placeableObject.transform.localScale.x, position.y * placeableObject.transform.localScale.y);
    }

    /// <summary>
    /// Compares exact runtime types, so a subclass of a listed staff type is refused. PositionOnly
    /// markers accept no agent.
    /// </summary>
    public bool Accepts(Agent.BaseAgent receiver) {
        Type rot = receiver.GetType();
        if (receiverType == ReceiverType.StaffOnly) {
            return rot == typeof (Agent.Security) ||
                rot == typeof (Agent.Workman) ||
                rot == typeof (Agent.Staff) ||
                rot == typeof (Agent.RetailWorker) ||
                rot == typeof (Agent.Janitor) ||
                rot == typeof (Agent.Laborer);
        }
        if (receiverType == ReceiverType.PaxOnly)
            return rot == typeof (Agent.Passenger);
        if (receiverType == ReceiverType.Any)
            return true;
        return false;
    }

    public void Reserve(Agent.BaseAgent agent) {
        this.agent = agent;
    }

    public void Release() {
        if (agent != null) {
            agent.transform.parent = Game.current.gameObject.transform;
            agent = null;
        }
    }
}
