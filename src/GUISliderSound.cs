/*
 * Plays marquee sound effects while a slider is pressed and dragged, scaling the effect's speed by
 * the horizontal drag distance and passing each drag on to the slider's grandparent object.
 */
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine;

public class GUISliderSound : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler
{
	private Slider slider;
	bool dragging = false;
	
	void Awake ()
	{
		slider = GetComponent<Slider> ();
		slider.onValueChanged.AddListener ((float e) => {
            if (dragging)
                return;
        });
	}

    public void OnPointerDown(PointerEventData eventData)
    {
        Debug.Log("OnBeginDrag");
        SFX.PlayMarquee_Start();
        dragging = true;
    }

    public void OnDrag(PointerEventData data)
    {
        Debug.Log("data.x = " + data.delta.x);
        PlaySound(Mathf.Abs(data.delta.x));
        // SendMessage calls a method named OnDrag on the grandparent's components, giving them the
        // same event data.
        transform.parent.transform.parent.SendMessage("OnDrag", data);
	}

    void PlaySound(float delta)
	{
        // This start sound plays only when no pointer-down has set dragging first.
        if (!dragging)
            SFX.PlayMarquee_Start();
        SFX.SetMarquee_Speed(delta);
    }
	
    public void OnPointerUp(PointerEventData eventData)
    {
        Debug.Log("OnEndDrag");
        SFX.PlayMarquee_Stop();
    }

}
