using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's event bus. Objects publish what happens to them (placement, construction, destruction)
/// and others listen on a given object for a given event. Named events are triggered by name.
/// </summary>
public static class EventManager {
    public enum EventType {
        OnPlacement,
        OnConstructionComplete,
        OnDestroy,
    }

    static Dictionary<GameObject, Dictionary<EventType, Action>> publishers = new Dictionary<GameObject, Dictionary<EventType, Action>>();
    static Dictionary<string, Action> namedEvents = new Dictionary<string, Action>();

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

    public static void AddListener(string eventName, Action listener) {
        Action current;
        namedEvents.TryGetValue(eventName, out current);
        namedEvents[eventName] = current + listener;
    }

    public static void RemoveListener(string eventName, Action listener) {
        Action current;
        if (namedEvents.TryGetValue(eventName, out current)) namedEvents[eventName] = current - listener;
    }

    public static void TriggerEvent(string eventName) {
        Action listeners;
        if (namedEvents.TryGetValue(eventName, out listeners) && listeners != null) listeners();
    }
}
