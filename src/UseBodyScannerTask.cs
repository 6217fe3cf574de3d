/*
 * Walks a passenger through a body scanner's entry marker, an optional scan marker and its exit
 * marker, then records security as satisfied. A scanner whose object name contains "Metal" skips
 * the scan stop. Otherwise the passenger waits 15 game seconds at the scan marker. Each movement
 * step runs as an async coroutine and calls MoveNext when it ends. The last action grants
 * satisfaction and unsubscribes from the scanner, while Abort only unsubscribes.
 */
using Agent;
using Newtonsoft.Json;
using System;
using System.Collections;
using UnityEngine;

[Serializable]
[JsonObject(IsReference = true)]
public class UseBodyScannerTask : PassengerTask
{
    [JsonProperty]
    private BodyScannerUtility scanner;

    [JsonConstructor]
    protected UseBodyScannerTask()
    {
    }

    public UseBodyScannerTask(Passenger _agent, BodyScannerUtility _scanner)
    {
        agent = _agent;
        scanner = _scanner;
    }

    public override IEnumerator Abort()
    {
        scanner.Unsubscribe(agent);
        yield break;
    }

    protected override void _Start()
    {
        // check if metal detector
        if (scanner.gameObject.name.Contains("Metal"))
        {
            // The metal detector path has one action fewer, so the final satisfaction action comes
            // third instead of fourth.
            actions.Add(() => Async(GoToStart()));
            actions.Add(() => Async(GoToExitPt()));
        }
        else
        {
            actions.Add(() => Async(GoToStart()));
            actions.Add(() => Async(GoToScanPt()));
            actions.Add(() => Async(GoToExitPt()));
        }

        actions.Add(() =>
        {
            GetSatisfaction();
            Unsubscribe(scanner).Invoke();
        });

        actions[curActionIndex].Invoke();
    }

    private IEnumerator GoToStart()
    {
        var startPt = scanner.placeableObject.GetMarker("entry");
        agent.mm.MoveTo(startPt.worldPosition());
        // The coroutine polls once per frame until the movement manager reports arrival.
        while (!agent.mm.isOnLocation)
            yield return null;
        // The passenger is turned to face the marker's direction before the next step begins.
        agent.OnMovement(startPt.direction);
        MoveNext();
    }

    private IEnumerator GoToScanPt()
    {
        var scanPt = scanner.placeableObject.GetMarker("scan");
        agent.mm.MoveTo(scanPt.worldPosition());
        while (!agent.mm.isOnLocation)
            yield return null;
        agent.OnMovement(scanPt.direction);
        yield return Util.WaitForGameSeconds(15);

        MoveNext();
    }

    private IEnumerator GoToExitPt()
    {
        var exitPt = scanner.placeableObject.GetMarker("exit");
        // The exit is reached by moving the transform directly, at most GameTimer.tick units per
        // frame, and not through the movement manager. The loop ends because MoveTowards lands
        // exactly on the target, so the 2D positions become equal.
        while ((Vector2)agent.transform.position != (Vector2)exitPt.worldPosition())
        {
            agent.transform.position = Vector2.MoveTowards(agent.transform.position, exitPt.worldPosition(), GameTimer.tick);
            yield return null;
        }

        MoveNext();
    }

    private void GetSatisfaction()
    {
        agent.needs.Disable<Needs.Security>();
        agent.satisfaction.Succeed<Needs.Security>();
        // This adds one to the flight's nDepartingSecured count for each completed scan.
        agent.flight.nDepartingSecured++;
    }
}
