using System;
using System.Collections.Generic;

namespace Agent
{
    //when we have an event that doesn't require movement, we can have an agent "do" the behavior
    public abstract class AgentBehavior
    {
        /// <summary>
        /// Not set by the shown code; run receives its completion check through isFinished instead.
        /// </summary>
        public Boolean finished;
        //return iterator
        //callback for end of run
        public abstract System.Collections.IEnumerator run(Func<bool> isFinished, Action onArrival = null);

    }


}
