/*
 * Runs a tutorial made of the TutorialStep components on this object, enabling only the current
 * step, and saves whether it is running and which step it is on. CurrentStep is 1-based, so step n
 * is TutorialSteps[n-1]. On load, TutorialConverter sets Util.LOAD_FLAG_TUTORIAL and the step,
 * then calls Initialize, which either resumes that step or ends the tutorial. Initialize and the
 * step methods need Start to have run first, because Start fills TutorialSteps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;
using Newtonsoft.Json;

public class SimAirportTutorial : MonoBehaviour {
    
    TutorialStep[] TutorialSteps;

    public Text Heading;
    public Text Body;
    public Button NextBtn;
    public Button PrevBtn;

    public Texture2D arrow_start;
    public Texture2D arrow_middle;
    public Texture2D arrow_end;

    public static SimAirportTutorial instance;
    public static VectorLine arrowLine;

    /// <summary>
    /// 1-based: value 1 selects TutorialSteps[0].
    /// </summary>
    public int CurrentStep = 1;

    void Awake() {
        VectorLine.SetEndCap ("Arrow", EndCap.Both, arrow_middle, arrow_start, arrow_end);

        // The first instance to wake becomes the shared one; later instances do not replace it.
        if (instance == null)
            instance = this;
    }

    void Start () {
        // The order of the components on the object sets the order of the steps.
        this.TutorialSteps = this.GetComponents<TutorialStep>();
        this.TutorialSteps[this.CurrentStep-1].enabled = true;
    }

    public void Initialize() {
        if(Util.LOAD_FLAG_TUTORIAL) {
            this.TutorialSteps[this.CurrentStep - 1].enabled = true;
        } else {
            OnTutorialEnded();
        }
    }

	public void NextStep() {
        // On the last step, for example CurrentStep 5 with 5 steps, moving forward ends the
        // tutorial instead of indexing past the array.
        if(this.TutorialSteps.Length <= this.CurrentStep) {
            OnTutorialEnded();
            return;
        }
        this.TutorialSteps[this.CurrentStep-1].enabled = false;
        this.CurrentStep += 1;
        this.TutorialSteps[this.CurrentStep-1].enabled = true;
    }

    public void PrevStep() {
        // Step 1 has no previous step, so nothing changes.
        if(this.CurrentStep == 1)
            return;

        this.TutorialSteps[this.CurrentStep-1].enabled = false;
        this.CurrentStep -= 1;
        this.TutorialSteps[this.CurrentStep-1].enabled = true;
    }

    void OnTutorialEnded() {
        this.TutorialSteps[this.CurrentStep-1].enabled = false;
        Util.LOAD_FLAG_TUTORIAL = false;

        this.gameObject.SetActive(false);
        VectorLine.Destroy(ref arrowLine);
        // Reset so that a later Initialize starts again from the first step.
        CurrentStep = 1;
    }

    public static void DrawArrow(RectTransform target, RectTransform source = null) {
        List<Vector2> list = new List<Vector2>();
        if (source == null)
            list.Add (new Vector2(Screen.width/2, Screen.height/2));
        else
            list.Add (source.position);
        // The arrow ends at the target's position offset by its sizeDelta.
        list.Add ((Vector2) target.position + target.sizeDelta);
        arrowLine = new VectorLine("ArrowLine2D_w00t", list, 20.0f);

        arrowLine.color = Color.red;
        arrowLine.endCap = "Arrow";
        arrowLine.SetCanvas (Game.current.ui.transform.parent.gameObject.GetComponent<Canvas>());
        arrowLine.SetWidth (30f);
        arrowLine.Draw();
    }

}


sealed class TutorialConverter : JsonConverter
{
    public override bool CanConvert (Type objectType)
    {
        return objectType == typeof(SimAirportTutorial);
    }

    public override object ReadJson (JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var data = serializer.Deserialize<TutorialData>(reader);
        // The flag must be set before Initialize, which reads it to choose between resuming and
        // ending.
        Util.LOAD_FLAG_TUTORIAL = data.isRunning;
        SimAirportTutorial.instance.CurrentStep = data.CurrentStep;
        SimAirportTutorial.instance.Initialize();
        return SimAirportTutorial.instance;
    }

    public override void WriteJson (JsonWriter writer, object value, JsonSerializer serializer)
    {
        var tutorial = (SimAirportTutorial) value;
        var data = new TutorialData();
        data.isRunning = Util.LOAD_FLAG_TUTORIAL;
        data.CurrentStep = tutorial.CurrentStep;
        serializer.Serialize(writer, data);
    }

    sealed class TutorialData
    {
        public bool isRunning;
        public int CurrentStep;
    }
}
