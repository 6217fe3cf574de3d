/*
 * Passenger task for disposing of trash: the constructor picks a finished garbage bin in the
 * agent's current sector, and _Start either ends at once when none was found or walks the agent to
 * the bin, fills it and drops the carried prefab. When no bin is used, the agent is flagged as
 * carrying trash, which DirtyFloorManager's Update may later turn into a dirty floor.
 */
using System;
using System.Collections;
using System.Collections.Generic;


using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

using Agent;


[System.Serializable()]
[JsonObject(IsReference=true)]
public class ThrowGarbageAwayTask : PassengerTask {

    [JsonProperty]
    private Prefab trash;

    [JsonProperty]
    private TrashContainer container;

    [JsonConstructor]
    protected ThrowGarbageAwayTask() : base(){}

	public ThrowGarbageAwayTask(Passenger _agent, Prefab _trash = null){
        agent = _agent;
        trash = _trash;

        container = null;
        float bestDistance = Mathf.Infinity;
        if (Sector.At(agent.GamePosition()) != null){
            foreach (PlaceableObject o in  Sector.At(agent.GamePosition()).objects){
                //search only for bins
                if (o.name != "Garbage Bin"){
                    continue;
                }
                TrashContainer currentBin = o.GetComponent<TrashContainer>();
                //find only completed bins
                if (currentBin.p.constructionState == PlaceableObject.ConstructionState.Finished){
                    float currentDistance = Vector2.Distance(currentBin.transform.position, agent.transform.position);
                    //save distances nearby and ignore distances that a passenger cannot access, even if bin is in the same sector.
                    if (container == null || currentDistance < bestDistance && currentDistance < 10f){
                        container = currentBin;
                        bestDistance = currentDistance;
                    }
                }
            }
        }

        // unable to find a valid trash container, discard the trash as-is
        if (container == null){
            agent.hasTrash = true;
            if (_trash != null){
                agent.DropObject(trash, true);
                GameObject.Destroy(trash.gameObject);
            }
        }


    }

    protected override void _Start(){
        if (container == null)
            this.actions.Add(() => { this.MoveNext(); });
        else
            this.actions.Add(() => { this.Async(this.MoveToContainer()); });

        this.actions[this.curActionIndex]();
    }

    private IEnumerator MoveToContainer(){
        // fail to move to container; pass it as-is
        if (!this.agent.mm.MoveTo(Game.current.WorldToGameCoords(this.container.GetComponent<PlaceableObject>().OriginalPosition))){
            agent.hasTrash = true;
            this.MoveNext();
            yield break;
        }
        while (!this.agent.mm.isOnLocation){
            yield return null;
        }
        // Unity's integer Random.Range excludes the maximum, so each throw adds 5 to 14 units of
        // trash.
        container.AddTrash(UnityEngine.Random.Range(5, 15));
        AkSoundEngine.PostEvent("Passenger_Throw_Trash", container.gameObject);
        if (trash != null){
            agent.DropObject(trash, true);
            GameObject.Destroy(trash.gameObject);
        }
        this.MoveNext();
    }



}
