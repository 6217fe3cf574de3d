using UnityEngine;
using Agent;

public class RampAgent : BaseAgent {
    public bool someTaskHasReferenceToMe = false;    
    protected override void Start() {
        // Pooled agents that no task references are returned to the pool at start.
        if (!someTaskHasReferenceToMe) {
            // there are no tasks referencing "random_ramp_agent", kill it
            ObjectPool.current.Dispose(gameObject);
        }
    }
}
