using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's event bus. Objects publish what happens to them (placement, construction, destruction)
/// and others listen on a given object for a given event.
/// </summary>
public static class EventManager {
    public enum EventType {
        OnPlacement,
        OnConstructionComplete,
        OnDestroy,
    }

    static Dictionary<GameObject, Dictionary<EventType, Action>> publishers = new Dictionary<GameObject, Dictionary<EventType, Action>>();

    public static void AddListener(GameObject publisher, EventType eventType, Action listener) {
        if (ReferenceEquals(publisher, null)) return;
        Dictionary<EventType, Action> events;
        if (!publishers.TryGetValue(publisher, out events)) publishers[publisher] = events = new Dictionary<EventType, Action>();
        Action current;
        events.TryGetValue(eventType, out current);
        events[eventType] = current + listener;
    }

    public static void RemoveListener(GameObject publisher, EventType eventType, Action listener) {
        Dictionary<EventType, Action> events;
        Action current;
        if (ReferenceEquals(publisher, null) || !publishers.TryGetValue(publisher, out events) || !events.TryGetValue(eventType, out current)) return;
        events[eventType] = current - listener;
    }

    /// <summary>
    /// Calls every listener of this event on the publisher. Publishers are compared by reference,
    /// so an object that is being destroyed still publishes its OnDestroy.
    /// </summary>
    public static void Publish(GameObject publisher, EventType eventType) {
        Dictionary<EventType, Action> events;
        Action listeners;
        if (!ReferenceEquals(publisher, null) && publishers.TryGetValue(publisher, out events) && events.TryGetValue(eventType, out listeners) && listeners != null) {
            listeners();
        }
    }

    /// <summary>
    /// Forgets the publisher and all its listeners (it is going away).
    /// </summary>
    public static void RemovePublisher(GameObject publisher) {
        if (!ReferenceEquals(publisher, null)) publishers.Remove(publisher);
    }

    /// <summary>
    /// Nothing in the game listens to a named event.
    /// </summary>
    public static void TriggerEvent(string eventName) {
    }
}
