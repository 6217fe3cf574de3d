using UnityEngine;
using Vectrosity;

/// <summary>
/// One page of the tutorial, a component beside SimAirportTutorial; the tutorial enables one step
/// at a time. An enabled step fills the tutorial's texts and points the arrow at its target.
/// </summary>
public class TutorialStep : MonoBehaviour {

    public string Heading;
    [Multiline]
    public string Body;

    /// <summary>
    /// UI element the arrow points at; none draws no arrow.
    /// </summary>
    public RectTransform ArrowTarget;

    void OnEnable() {
        SimAirportTutorial tutorial = GetComponent<SimAirportTutorial>();
        tutorial.Heading.text = Heading;
        tutorial.Body.text = Body;
        // There is no step before the first one.
        tutorial.PrevBtn.interactable = tutorial.CurrentStep > 1;

        VectorLine.Destroy(ref SimAirportTutorial.arrowLine);
        if (ArrowTarget != null)
            SimAirportTutorial.DrawArrow(ArrowTarget);
    }

    void OnDisable() {
        VectorLine.Destroy(ref SimAirportTutorial.arrowLine);
    }
}
