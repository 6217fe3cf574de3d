/// <summary>
/// Used by the map cache so it can rebuild security state on seperate threads.
/// </summary>
public class GateSecurityRebuildRequest : RebuildRequest {
        GateAgentDesk desk;

        public GateSecurityRebuildRequest(GateAgentDesk _desk){
            // Records when the request was made, in ticks.
            t_start = System.DateTime.Now.Ticks;
            desk = _desk;
        }

        public override void Thread(){
            // Runs on a worker thread, so anything it touches must not need the Unity main thread.
            cache.CalcGateSecurity(desk);
        }
}
