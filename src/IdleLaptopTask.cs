/*
 * Shows a passenger using a laptop for 5–15 game minutes. A laptop is fetched from the object pool
 * and held while the agent faces a random direction. It is then dropped and returned to the pool
 * before the task advances. Abort drops and returns a laptop still held.
 */
using System.Collections;
using Newtonsoft.Json;

[System.Serializable]
[JsonObject(IsReference = true)]
public class IdleLaptopTask : PassengerTask {

    [JsonProperty]
    Laptop laptop;

    [JsonConstructor]
    IdleLaptopTask() {
    }

    public IdleLaptopTask(Agent.Passenger _agent) {
        agent = _agent;
    }

    protected override void _Start() {
        actions.Add(() => {
            Async(UseLaptop());
        });
        actions[curActionIndex]();
    }

    IEnumerator UseLaptop () {
        // The field is serialized, so a laptop restored with the task is reused instead of
        // fetching another.
        if (laptop == null) laptop = ObjectPool.current.Fetch<Laptop>("无可放置位/笔记本电脑");
        agent.GrabObject(laptop.prefab);
        agent.OnMovement(UnityEngine.Random.insideUnitCircle);

        yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(5f,15f));

        agent.DropObject(laptop.prefab);
        ObjectPool.current.Dispose(laptop.gameObject);
        laptop = null;

        MoveNext();
    }

     public override IEnumerator Abort() {
        if (laptop != null) {
            agent.DropObject(laptop.prefab);
            ObjectPool.current.Dispose(laptop.gameObject);
        }

        yield break;
    }
    
}
