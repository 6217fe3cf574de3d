/*
 * Takes a passenger through a bag scanner. A pooled bin is placed at the scanner's first marker
 * and the passenger walks to it. The bin then slides into the scanner, is hidden, reappears
 * further along and slides out, and the passenger follows it. _Start queues three steps in actions
 * and runs the one at curActionIndex; the first and last of these call MoveNext when they finish.
 * The bin field is shared by MoveBinAlongPath and Abort, so an interrupted task can return the bin
 * to the pool. Afterwards the passenger is sent to a body scanner or metal detector in the same
 * zone, or security is marked finished.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;

[Serializable, JsonObject(IsReference = true)]
public class UseBagScannerTask : PassengerTask
{
    [JsonProperty]
    BagScannerUtility scanner;
    [JsonProperty]
    Prefab bin;
    [JsonProperty]
    Luggage bag;

    /// <summary>
    /// Used for JSON deserialization; the fields are restored through their JsonProperty
    /// attributes.
    /// </summary>
    [JsonConstructor]
    protected UseBagScannerTask() { }

    public UseBagScannerTask(Agent.Passenger _agent, BagScannerUtility _scanner)
    {
        agent = _agent;
        scanner = _scanner;
    }

    public override IEnumerator Abort()
    {
        // bin is null after a normal run because MoveBinAlongPath clears it, so only a bin still
        // out mid-run is disposed here.
        scanner.Unsubscribe(agent);
        if (bin != null)
        {
            ObjectPool.current.Dispose(bin.gameObject);
        }

        yield break;
    }

    protected override void _Start()
    {
        actions.Add(delegate
        {
            Async(MoveBinAlongPath());
        });

        actions.Add(Unsubscribe(scanner));

        actions.Add(delegate
        {
            Async(DoNextThing());
        });


        // Runs whichever step curActionIndex points at, rather than always the first.
        actions[curActionIndex]();
    }

    void SecurityIsDone()
    {
        // Ends the security need, records it as satisfied, and counts this passenger as secured on
        // their flight.
        agent.needs.Disable<Needs.Security>();
        agent.satisfaction.Succeed<Needs.Security>();
        agent.flight.nDepartingSecured++;
    }

    SmartObject FindBodyScannerOrMetalDetector()
    {
        // Limits candidates to BodyScannerUtility objects in the scanner's zone. Items whose name
        // equals the compared string are counted as metal detectors, and everything else as body
        // scanners.
        agent.needs.SetScope(scanner.GetZone(), typeof(BodyScannerUtility));

        int n_metal_detectors = 0;
        int n_body_scanners = 0;

        foreach (SmartObject item in agent.needs.scope)
        {
            if (item.name == "金属探测器")
                n_metal_detectors++;
            else
                n_body_scanners++;
        }

        if (n_metal_detectors > 0 && n_body_scanners > 0)
        {
            // This choice applies only when both kinds exist: there is a 10% chance of metal
            // detectors and otherwise body scanners. For example, with 3 detectors and 2 scanners
            // and a roll of 0.05, only the 3 detectors stay in scope. With only one kind present,
            // the scope is left unchanged.
            bool useMetalDetector = RandomInstance.rand.NextDouble() < 0.1;
            agent.needs.SetScope(agent.needs.scope.FindAll(e => (e.name == "金属探测器" && useMetalDetector) || (e.name != "金属探测器" && !useMetalDetector)));
        }

        return agent.needs.FindBestObject();
    }

    IEnumerator MoveBinAlongPath()
    {
        // Fetches from the pool only when no bin is already held.
        if (bin == null)
            bin = ObjectPool.current.Fetch<Prefab>("NonPlaceable/SecurityBin");

        List<Vector2> waypoints = new List<Vector2>();
        // The four scanner markers, in order, are: the bin's start, where it goes hidden, where it
        // reappears, and its end point.
        waypoints.Add(scanner.placeableObject.GetMarker("航路点1").worldPosition());
        waypoints.Add(scanner.placeableObject.GetMarker("航路点2").worldPosition());
        waypoints.Add(scanner.placeableObject.GetMarker("航路点3").worldPosition());
        waypoints.Add(scanner.placeableObject.GetMarker("航路点4").worldPosition());

        bin.GetComponent<SpriteRenderer>().sortingLayerName = "Entities";
        // Draws the bin one order above the scanner sprite so it is not hidden behind it.
        bin.GetComponent<SpriteRenderer>().sortingOrder = scanner.GetComponent<SpriteRenderer>().sortingOrder + 1;

        bin.transform.position = waypoints[0];
        bin.transform.localScale = new Vector3(1, 1, 1);

        // The passenger moves at most GameTimer.tick per frame toward the bin until within 0.5
        // units.
        while (Vector3.Distance(agent.transform.position, bin.transform.position) > .5f)
        {
            agent.transform.position = Vector3.MoveTowards(agent.transform.position, bin.transform.position, GameTimer.tick);
            agent.OnMovement(bin.transform.position - agent.transform.position);
            yield return null;
        }

        yield return Util.WaitForGameSeconds(15);

        // Exact equality terminates because MoveTowards lands exactly on the target once the
        // remaining distance is no more than one step.
        while ((Vector2)bin.transform.position != waypoints[1])
        {
            bin.transform.position = Vector3.MoveTowards(bin.transform.position, waypoints[1], GameTimer.tick);
            yield return null;
        }

        // The bin is invisible while inside the scanner; it is then placed directly at waypoint 2
        // rather than moved there.
        bin.GetComponent<SpriteRenderer>().enabled = false;

        yield return Util.WaitForGameSeconds(15);

        // AT SCANNING LOCATION
        if (RandomInstance.rand.NextDouble() < .9)
        {
            // The alarm fires on 90% of passes.
            scanner.GetComponent<BagScannerUtility>().ActivateAlarm();
        }

        bin.transform.position = waypoints[2];
        bin.GetComponent<SpriteRenderer>().enabled = true;
        

        while ((Vector2)bin.transform.position != waypoints[3])
        {
            bin.transform.position = Vector3.MoveTowards(bin.transform.position, waypoints[3], GameTimer.tick);
            yield return null;
        }

        while (Vector3.Distance(agent.transform.position, bin.transform.position) > .5f)
        {
            agent.transform.position = Vector3.MoveTowards(agent.transform.position, bin.transform.position, GameTimer.tick);
            agent.OnMovement(bin.transform.position - agent.transform.position);
            yield return null;
        }

        yield return Util.WaitForGameSeconds(15);
        // agent is at 3
        ObjectPool.current.Dispose(bin.gameObject);
        // Clearing the field stops Abort from disposing the same pooled object a second time.
        bin = null;

        agent.needs.SetScope(scanner.GetZone(), typeof(BodyScannerUtility));

        MoveNext();
    }

    IEnumerator DoNextThing()
    {
        SmartObject otherStuff = FindBodyScannerOrMetalDetector();

        if(otherStuff != null)
        {
            // Security is completed only when no further scanner or detector is found; otherwise
            // that object's task is queued first.
            agent.tr.Add(new GoUseTask(otherStuff, true));
        }

        else
        {
            SecurityIsDone();
        }

        MoveNext();
        yield break;
    }
}
