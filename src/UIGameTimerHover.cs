/*
 * Shows the game timer's hover text with empty headings in a 225-wide top-bar tooltip.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIGameTimerHover : UITopIconHovers {

    override protected void Awake () {
        // Set before base.Awake, which copies it to the tooltip.
        PreferredWidth = 225;
        base.Awake();
    }

    protected override void SetText()
    {
        box.Heading = string.Empty;

        box.SubHeading = string.Empty;

        box.OtherText = GameTimer.instance.GameTimerHoverText();
    }
}
