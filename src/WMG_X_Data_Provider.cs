/*
 * A component with only data fields and properties: a number, labels, three vectors and a list.
 */
using UnityEngine;
using System.Collections.Generic;

public class WMG_X_Data_Provider : MonoBehaviour 
{
    public float dataField;
    public string labelField;
    public string idField;
    public Vector2 vec1;
    public Vector2 vec2;
    public Vector2 vec3;
    public List<Vector2> vector2List;

    public float TestProperty { get; set; }
    public Vector2 TestPropertyWithFields { get; set; }

}
