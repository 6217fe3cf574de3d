/*
 * Fills the inherited top-bar tooltip with a fixed heading and airline income explanation.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIAirlinesHover : UITopIconHovers {
    protected override void SetText()
    {
        box.Heading = "航线收益";
        box.OtherText = "航空收益取决于价格的敏感度，旅客满意度，机场设施以及其他多方面因素。努力工作引入最棒的航班，否则就会面对供应者的退出！";
    }
}
