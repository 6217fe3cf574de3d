/*
 * Fills the inherited top-bar tooltip with a fixed unavailable-feature notice.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIComingSoonBox : UITopIconHovers {
    protected override void SetText()
    {
        box.Heading = "即将到来";
        box.OtherText = "此特征在测试版中不可用。";
    }
}
