// Stands in for Graph Maker's WMG_Pie_Graph: a pie chart component holding its slices' labels, values and
// colours. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class WMG_Pie_Graph : MonoBehaviour
{
    public List<string> sliceLabels = new List<string>();
    public List<float> sliceValues = new List<float>();
    public List<Color> sliceColors = new List<Color>();

    private bool hasInit;

    public void Init()
    {
        hasInit = true;
    }

    /// <summary>
    /// Would redraw the slices from the lists.
    /// </summary>
    public void Refresh()
    {
    }
}
