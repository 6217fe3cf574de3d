/*
 * Shows a passenger using a phone for 1–10 game minutes. A phone is fetched from the object pool
 * and held while the agent faces a random direction. It is then dropped and returned to the pool
 * before the task advances. Abort drops and returns a phone still held.
 */
using System.Collections;
using Newtonsoft.Json;

[System.Serializable]
[JsonObject(IsReference = true)]
public class IdlePhoneTask : PassengerTask {

    [JsonProperty]
    Phone phone;

    [JsonConstructor]
    IdlePhoneTask() {
    }

    public IdlePhoneTask(Agent.Passenger _agent) {
        agent = _agent;
    }

    protected override void _Start() {
        actions.Add(() => {
            Async(UsePhone());
        });
        actions[curActionIndex]();
    }

    IEnumerator UsePhone(){
        // The field is serialized, so a phone restored with the task is reused instead of fetching
        // another.
        if (phone == null) phone = ObjectPool.current.Fetch<Phone>("无可放置位/手机");
        agent.GrabObject(phone.prefab);
        agent.OnMovement(UnityEngine.Random.insideUnitCircle);

        yield return Util.WaitForGameMinutes(UnityEngine.Random.Range(1f, 10f));

        agent.DropObject(phone.prefab);
        ObjectPool.current.Dispose(phone.gameObject);
        phone = null;

        MoveNext();
    }

    public override IEnumerator Abort() {
        if (phone != null) {
            agent.DropObject(phone.prefab);
            ObjectPool.current.Dispose(phone.gameObject);
        }

        yield break;
    }
}
