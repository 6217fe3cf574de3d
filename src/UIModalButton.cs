/*
 * Drives a build or buy button. At Start it resolves its prefab, from prefab_path if needed, to a
 * PlaceableObject or BaseAgent. Each frame it shows a "placed / max" counter and can disable the
 * button at the limit. On hover it fills the shared HoverBox with heading, cost, materials and
 * tech-tree locks, depending on whether it stands for a prefab, a terrain or zone tool, or plain
 * override text. The overlay highlight follows hover and exit unless this is UIModal's selected
 * button.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using TerrainTools;
using Agent;

public class UIModalButton: MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler {
	/// <summary>
	/// Zero or below means no limit, and the counter then shows only the placed count.
	/// </summary>
	[HideInInspector]
	public int MaxAllowed = -1;
	[HideInInspector]
	public bool AutoDisableAtMax = true;
	[HideInInspector]
	public GameObject prefab;
	[HideInInspector]
	public string prefab_path;
	public TerrainTool tool;
	public string override_heading;
	public string override_subheading;
	public string override_othertext;
	public GameObject Count_Text;
	Text tCounterText;
	[HideInInspector]
	public Func<int> CurrentPlaced = null;
	[HideInInspector]
	public UnityAction OnDisableAction = null;

	[HideInInspector]
	public bool UseForcedHoverPosition = true;

	public Image SelectedGraphicOverlay;
	[NonSerialized] PlaceableObject placeableObject;
	[NonSerialized] BaseAgent agent;

	void Awake() {
		if (Count_Text != null)
			tCounterText = Count_Text.GetComponentInChildren<Text> ();
	}

	void Start() {
		// A prefab assigned directly takes precedence over prefab_path.
		if ((prefab == null) && (prefab_path != null))
			prefab = Resources.Load<GameObject>(prefab_path);
		
		if (prefab != null) {
			placeableObject = prefab.GetComponent<PlaceableObject>();
			agent = prefab.GetComponent<BaseAgent>();
		}

		if ((agent != null) && (CurrentPlaced == null))
			CurrentPlaced = () => { return Game.current.agents.Count(e => e.GetType() == agent.GetType()); };
	}

	void Update () {
		if (Count_Text == null)
			return;

		// With count 3 and MaxAllowed 5 the text is "3 / 5". With MaxAllowed 0 it is "3". With no
		// counter and MaxAllowed 5 it is " / 5".
		if ((MaxAllowed <= 0) && (CurrentPlaced == null)) {
			Count_Text.SetActive(false);
		} else {
			Count_Text.SetActive(true);
			tCounterText.text = string.Empty;

			if (CurrentPlaced != null)
				tCounterText.text = CurrentPlaced().ToString();

			if (MaxAllowed > 0) {
				tCounterText.text += " / " + MaxAllowed.ToString();

				// Runs every frame while the count is at or above the limit, for example 5 placed
				// of 5. Nothing here re-enables the button.
				if ((AutoDisableAtMax) && (CurrentPlaced != null) && (MaxAllowed <= CurrentPlaced()))
					UIModal.SetButtonDisabled(gameObject.GetComponent<Button>());
			}
		}
	}

	public void LightOn() {
		SelectedGraphicOverlay.color = Color.white;
		SelectedGraphicOverlay.enabled = true;
	}

	public void LightOff() {
		SelectedGraphicOverlay.enabled = false;
	}

	public void OnPointerEnter(PointerEventData eventData) {
		// Hover uses a half-transparent white overlay, and skips the selected button so its full
		// LightOn highlight stays.
		if ((SelectedGraphicOverlay != null) && (UIModal.SelectedButton != gameObject.GetComponent<Button>())) {
			SelectedGraphicOverlay.enabled = true;
			SelectedGraphicOverlay.color = new Color(1f, 1f, 1f, 0.5f);
		}

        HoverBox();
	}

    public void OnPointerDown(PointerEventData eventData)
    {
    }
    public void OnPointerExit(PointerEventData eventData) {
		if ((SelectedGraphicOverlay != null) && (UIModal.SelectedButton != gameObject.GetComponent<Button>()))
			SelectedGraphicOverlay.enabled = false;

		Game.current.ui.HoverBox.Deactivate(gameObject);
	}

	public void OnDisable() {
		if (Game.isQuitting)
			return;

		if (SelectedGraphicOverlay != null)
			SelectedGraphicOverlay.enabled = false;

		if (OnDisableAction != null) {
			OnDisableAction();
			OnDisableAction = null;
		}

		Game.current.ui.HoverBox.Deactivate(gameObject);
	}

	/// <summary>
	/// A PlaceableObject takes precedence over a BaseAgent. The tool block runs afterwards and
	/// overwrites both, and the override texts apply only when there is neither a prefab nor a
	/// tool.
	/// </summary>
	public void HoverBox() {
		ActiveAndSetupHoverbox();

		if (prefab != null) {
			if (placeableObject != null) {
				SetHoverText(placeableObject);
			} else if (agent != null) {
				SetHoverText(agent);
			}
		}

		if (tool != null) {
			if (tool is ZoneTool) {
				SetHoverText((ZoneTool)tool);
			} else {
				SetHoverText(tool);
			}
		}
			
		if ((prefab == null) && (tool == null)) {
			Game.current.ui.HoverBox.Heading = override_heading;
			Game.current.ui.HoverBox.SubHeading = override_subheading;
			Game.current.ui.HoverBox.OtherText = override_othertext;
		}
	}

	private void SetHoverText(PlaceableObject placeableObject)
	{
		Game.current.ui.HoverBox.Heading = placeableObject.gameObject.name;
		Game.current.ui.HoverBox.OtherText = string.Empty;
		if(placeableObject.description.Trim() != string.Empty)
		{
			Game.current.ui.HoverBox.OtherText = "<color=white>" + placeableObject.description + "</color>\n";
		}

		Game.current.ui.HoverBox.OtherText += "<size=20>" + placeableObject.FormattedNotableProperties() + "</size>";
		if(placeableObject.GetComponent<TechTreeRequirements>() != null)
		{
			Game.current.ui.HoverBox.OtherText += FillTechTreeReqs(placeableObject.GetComponent<TechTreeRequirements>().RequiredLevels);
		}
		// The subheading shows the absolute value of the actual cost.
		Game.current.ui.HoverBox.SubHeading = Mathf.Abs((float)placeableObject.ActualCost()).ToString("C0");
		double actualCost = placeableObject.ActualCost();


		// For piecewise construction, the material lines go before the text built so far, with a
		// small-font line break between them.
		if (placeableObject.constructionType == PlaceableObject.ConstructionType.Piecewise) {
			string amounts = string.Empty;
			foreach (var r in placeableObject.RequiredConstructionMaterials)
				amounts += FormatMaterialReq(r.Quantity, r.Material);
			Game.current.ui.HoverBox.OtherText = amounts + "<size=8>\n</size>" + Game.current.ui.HoverBox.OtherText;
		}
		
	}

	/// <summary>
	/// Without a specifier the text reads "N unit(s) of Material", pluralised when N &gt; 1, so 4
	/// gives "units" and 1 gives "unit". With a specifier it reads "N Material per m²". Both forms
	/// end with the current stock count.
	/// </summary>
	string FormatMaterialReq(int quantity, ConstructionMaterial material, string optional_unit_specifier = "")
	{
		string name = string.Empty;

		if (optional_unit_specifier == string.Empty)
			name = "unit" + (quantity > 1 ? "s" : string.Empty) + " of " + material.name;
		else
			name = material.name + " " + optional_unit_specifier;

		return "<size=20><color=#D6B183B2>需要" + quantity  + " " + name + " (" + Game.current.supplies.Count(material) + " in stock)</color>\n</size>";
	}

	private void SetHoverText(ZoneTool zt)
	{
		Game.current.ui.HoverBox.Heading = zt.name;
		Game.current.ui.HoverBox.SubHeading = "Zone";
		// The newline between description and requirements is added only when the trimmed
		// description is not empty.
		Game.current.ui.HoverBox.OtherText = zt.zone_config.Description.Trim() + (zt.zone_config.Description.Trim() == string.Empty ? string.Empty : "\n") + "<size=20>" + zt.zone_config.Requirements + "</size>";
	}

	private void SetHoverText(TerrainTool tool)
	{
		Game.current.ui.HoverBox.Heading = tool.name;
		
		Game.current.ui.HoverBox.OtherText = string.Empty;
		
		// Here name is this button's GameObject name, not tool.name, so the Road, Taxiway and
		// Foundation checks depend on how the button object is named.
		string units = "/m²";
		if(name.Contains("Road") || name.Contains("Taxiway"))
		{
			units = string.Empty;
		}
		Game.current.ui.HoverBox.SubHeading = Mathf.Abs((float)tool.cost).ToString("C0") + units;
		
		// A zero cost replaces the price and units with a fixed label.
		if(tool.cost == 0)
		{
			Game.current.ui.HoverBox.SubHeading = "免费";
		}

		// Custom construction type display
		if (name.Contains("Road")) 
			Game.current.ui.HoverBox.OtherText += FormatMaterialReq(4, ConstructionMaterial.Find("Asphalt"));
		else if (name.Contains("Taxiway")) 
			Game.current.ui.HoverBox.OtherText += FormatMaterialReq(8, ConstructionMaterial.Find("Asphalt"));
		else if (name.Contains("Foundation")) {
			// Foundation shows concrete's price per m² instead of the tool cost, and lists one
			// wall and one concrete per m².
			Game.current.ui.HoverBox.SubHeading = Mathf.Abs((float)ConstructionMaterial.Find("Concrete").cost).ToString("C0") + units;
			Game.current.ui.HoverBox.OtherText += FormatMaterialReq(1, ConstructionMaterial.Find("Wall"), "per m²");
			Game.current.ui.HoverBox.OtherText += FormatMaterialReq(1, ConstructionMaterial.Find("Concrete"), "per m²");
		}
		else if (tool.ConstructionMat != null) {
			Game.current.ui.HoverBox.OtherText += FormatMaterialReq(1, tool.ConstructionMat, "per m²");
		}

		Game.current.ui.HoverBox.OtherText += "<size=8>\n</size>";
		Game.current.ui.HoverBox.OtherText += tool.config.description;
		Game.current.ui.HoverBox.OtherText += FillTechTreeReqs(tool.config.PreReqTTLs);
		
	}
	private void SetHoverText(BaseAgent agent)
	{
		Game.current.ui.HoverBox.Heading = agent.gameObject.name;
		Game.current.ui.HoverBox.SubHeading = Mathf.Abs((float)agent.CreatePrice).ToString("C0");
		Game.current.ui.HoverBox.SubHeading += " + " + Mathf.Abs((float)agent.HourlyPrice).ToString("C0") + "每小时";
		Game.current.ui.HoverBox.OtherText = agent.description;
		if(agent.GetComponent<TechTreeRequirements>() != null)
		{
			Game.current.ui.HoverBox.OtherText += UIModalButton.FillTechTreeReqs(agent.GetComponent<TechTreeRequirements>().RequiredLevels);
		}
	}

	/// <summary>
	/// Collects an error line for every requirement level not yet reached. It returns an empty
	/// string when all are reached or the list is empty, and otherwise puts a bold red LOCKED
	/// header in front.
	/// </summary>
	public static string FillTechTreeReqs(List<TechTreeLevel.TechTreeLevels> requirements)
	{
		string outString = string.Empty;
		foreach(TechTreeLevel.TechTreeLevels TTL in requirements)
		{
			if(!TechTreeLevel.TechLevelReached(TTL))
			{
				var errors = TechTreeRequirements.Errors(TTL);
				foreach(string error in errors)
				{
					outString += "\n" + "<color=red>" +  "   * " + error + "</color>";
				}
			}
		}

		if(outString != string.Empty)
		{
			outString = "\n\n<b><size=26><color=red>LOCKED</color></size>" + outString + "</b>";
		}

		return outString;
	}

	private void ActiveAndSetupHoverbox()
	{
		// X is fixed at 385, and Y is the button's y + 60 with a floor of 120: y=30 gives 120,
		// y=200 gives 260. The offset is used only when the forced position is on.
		var offset = new Vector2(385, Mathf.Max(transform.position.y + 60, 120));
		Game.current.ui.HoverBox.Activate(this.gameObject);

		if (UseForcedHoverPosition)
		{
			Game.current.ui.HoverBox.SetForcedPosition(null, offset);
		}
		// The shared hover box's layout sizes are reset on every hover, since other callers may
		// have changed them.
		var le = Game.current.ui.HoverBox.GetComponentInChildren<LayoutElement>();
		le.minWidth = 500;
		le.minHeight = 100;
		le.flexibleWidth = -1;
		le.preferredWidth = 400;
		le.enabled = true;
	}
}
