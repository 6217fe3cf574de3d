/*
 * Abstract task that adds a target position, serialized by JSON reference.
 */
using Newtonsoft.Json;
using UnityEngine;

[JsonObject(IsReference = true)]
public abstract class ConstructionTask : Task
{
	public Vector2 position;
}
