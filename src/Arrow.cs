/*
 * Draws an arrow from three LineRenderers on separate objects: a shaft from p1 to p2 and two head
 * strokes fanning back from p2. SetTheme only stores width, color and head length. These values
 * reach the renderers when Draw next runs Configure, so a theme change shows only after a
 * following Draw.
 */
using UnityEngine;

public class Arrow : MonoBehaviour {
	public GameObject hBar;
	public GameObject hLeft;
	public GameObject hRight;
	LineRenderer barLine;
	LineRenderer leftLine;
	LineRenderer rightLine;

	Color color;
	public string SortingLayerName = "Default";

	float angle = 40;
	/// <summary>
	/// Head stroke length as a fraction of the shaft length, so the head scales with the arrow.
	/// </summary>
	float lengthRelative = 0.25f;
	float width = 0.05f;

	void Awake () {
		SetTheme ("default");
	}

	/// <summary>
	/// Unknown names fall to the last branch. Only "phat" sets lengthRelative, so the other themes
	/// keep whatever head length was last set.
	/// </summary>
	public void SetTheme(string what) {
		if (what == "brightgreen") {
			width = 0.1f;
			color = Color.green;
		} else if (what == "white") {
			width = 0.1f;
			color = Color.white;
		} else if (what == "phat") {
			width = 0.1f;
			lengthRelative = 0.4f;
			color = Color.green;
		} else {
			width = 0.05f;
			color = new Color(0.40392157f, 0.40392157f, 0.36470588f);
		}
	}

	void Configure(LineRenderer line) {
		line.material = new Material (Shader.Find ("Sprites/Default"));
		line.sortingLayerName = SortingLayerName;
		line.sortingOrder = 2;
		line.startWidth = width;
		line.endWidth = width;
		line.startColor = line.endColor = color;
		line.numPositions = 2;
	}

	public void Draw(Vector2 p1, Vector2 p2) {
		Configure(barLine = hBar.GetComponent<LineRenderer>());
		Configure(leftLine = hLeft.GetComponent<LineRenderer>());
		Configure(rightLine = hRight.GetComponent<LineRenderer>());

		// With p1 = (0,0) and p2 = (4,0): d = 4, l = 1 at the default ratio, angleBaseline = 0,
		// and the strokes are turned to 140 and 220 degrees (180 ± 40), pointing back toward p1 on
		// either side of the shaft.
		float d = Vector2.Distance (p1, p2);
		float l = lengthRelative * d;
		// Vector2.Angle returns 0–180 with no sign, so downward arrows measure it the other way round.
		float angleBaseline = Vector2.Angle (p2 - p1, Vector2.right);
		// downward arrows take the angle past 180
		if (p2.y < p1.y)
			angleBaseline = 360.0f - angleBaseline;

		float angle1 = (180 - angle);
		float angle2 = (180 + angle);

		Vector2 v1 = new Vector2 (l, 0);
		Vector2 point1 = (Vector2) Util.RotatePointAroundPivot (v1, Vector2.zero, new Vector3(0, 0, angleBaseline + angle1)) + p2;
		Vector2 point2 = (Vector2) Util.RotatePointAroundPivot (v1, Vector2.zero, new Vector3(0, 0, angleBaseline + angle2)) + p2;

		// All six points share z = -0.01; draw order among the lines comes from the sortingOrder
		// set in Configure.
		barLine.SetPosition (0, new Vector3(p2.x, p2.y, -0.01f));
		barLine.SetPosition (1, new Vector3(p1.x, p1.y, -0.01f));
		leftLine.SetPosition (0, new Vector3(p2.x, p2.y, -0.01f));
		leftLine.SetPosition (1, new Vector3(point1.x, point1.y, -0.01f));
		rightLine.SetPosition (0, new Vector3(p2.x, p2.y, -0.01f));
		rightLine.SetPosition (1, new Vector3(point2.x, point2.y, -0.01f));
	}

	public void SetVisible(bool enabled) {
		hBar.GetComponent<LineRenderer> ().enabled = enabled;
		hLeft.GetComponent<LineRenderer> ().enabled = enabled;
		hRight.GetComponent<LineRenderer> ().enabled = enabled;
	}
}
