/*
 * Attribute giving a min-max slider its bounds, an integer-only flag and a precision value.
 */
using UnityEngine;

[System.Serializable]
public class MinMaxSliderAttribute : PropertyAttribute {
        public readonly float max, min;
        public readonly bool int_only;
        public readonly int optional_precision = 1;
		
        public MinMaxSliderAttribute(float min, float max, bool int_only1 = false, int option_precision = 1) { 
            int_only = int_only1;
            optional_precision = option_precision;

            // Integer mode rounds the bounds, so 0.4 to 7.6 becomes 0 to 8.
            if(int_only){
                this.min = Mathf.Round(min);
                this.max = Mathf.Round(max);
            } else {
                this.min = min; this.max = max;
            }
        }
    }
