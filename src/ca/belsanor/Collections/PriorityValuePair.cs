/*
 * Holds a mutable pair of a priority and a value, the element type of the task queues that Laborer
 * scans; the parameterless constructor gives priority 0 and the type's default value.
 */
namespace ca.belsanor.Collections
{
    public class PriorityValuePair<TValue>
    {
        public double Priority { get; set; }
        public TValue Value { get; set; }

        public PriorityValuePair()
        {
            Priority = 0;
            Value = default(TValue);
        }

        public PriorityValuePair(double priority, TValue value)
        {
            this.Priority = priority;
            this.Value = value;
        }
    }
}
