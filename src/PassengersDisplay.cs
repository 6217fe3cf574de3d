/*
 * Shows the passenger count in this object's Text, rewriting only on change; count starts at 0, so
 * nothing is written until passengers exist.
 */
using UnityEngine;
using UnityEngine.UI;


public class PassengersDisplay : MonoBehaviour
{
    Text txt;

    int count;

    void Start()
    {
        txt = gameObject.GetComponent<Text>();
    }

    void Update()
    {
       
        int nextCount = Game.Instance().passengers.Count;
        if (nextCount != count)
        {
            txt.text = "Pax: " + (count = nextCount);
        }
    }
}
