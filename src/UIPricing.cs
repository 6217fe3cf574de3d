/*
 * Drives a panel with two fee sliders, runway and terminal, whose saved values are kept in static
 * fields read by PricePercentage and by other code. As the sliders move they snap to steps of 100
 * and 5. Saving copies the slider values into the statics, records the game time, calls
 * Airline.SetAllInterestLevels, and resets the button through OnEnable. Update rebuilds the
 * tooltip every frame and keeps saving disabled until Pricing research is completed, and again for
 * 43200 game seconds after each save.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPricing : MonoBehaviour
{
    
    public Slider RunwayUsage;
    public Text RunwayUsage_Amount;
    
    public Slider TerminalUsage;
    public Text TerminalUsage_Amount;
    
    public Button SaveBtn;
    
    private HoverTooltip SaveHoverTooltip;

    public static double RunwayUsageFee = 400;
    public static double TerminalUsageFee = 10;
    private static double MAX_RUNWAYUSAGE = 3000;
    private static double MAX_TERMINALUSAGE = 150;

    /// <summary>
    /// Starts at -64800, so the cooldown has already passed at game time 0: -64800 + 43200 =
    /// -21600, which is below 0.
    /// </summary>
    private double LastTimeChange = -64800;

    public static void SetDefaults()
    {
        RunwayUsageFee = 400; // approximate avg fees for Mid-Sized Airline, 
        TerminalUsageFee = 10;
        
        MAX_RUNWAYUSAGE = 3000;
        MAX_TERMINALUSAGE = 150;
    }

    public static float PricePercentage()
    {
        // The combined fee divided by the combined maxima. With the defaults that is (400 + 10) /
        // (3000 + 150), about 0.13.
        return (float)((UIPricing.RunwayUsageFee + UIPricing.TerminalUsageFee) / (UIPricing.MAX_RUNWAYUSAGE + UIPricing.MAX_TERMINALUSAGE));
    }

    private void Awake()
    {
        RunwayUsage.value = (float)RunwayUsageFee;
        TerminalUsage.value = (float)TerminalUsageFee;
        RunwayUsage_Amount.text = RunwayUsageFee.ToString("C0");
        TerminalUsage_Amount.text = TerminalUsageFee.ToString("C0");

        RunwayUsage.maxValue = (float)MAX_RUNWAYUSAGE;
        TerminalUsage.maxValue = (float)MAX_TERMINALUSAGE;
        
        // Each slider passes its own rounding step to OnChanged: 100 for runway and 5 for
        // terminal.
        RunwayUsage.onValueChanged.AddListener((e => OnChanged(e, RunwayUsage, 100, RunwayUsage_Amount)));
        TerminalUsage.onValueChanged.AddListener((e => OnChanged(e, TerminalUsage, 5, TerminalUsage_Amount)));

        SaveBtn.onClick.AddListener(() => SaveCurrentValues());
        SaveHoverTooltip = SaveBtn.GetComponent<HoverTooltip>();
    }

    private void OnEnable()
    {
        // Puts the sliders back to the saved fees, which come after Awake's maxima, and disables
        // Save until a slider changes.
        RunwayUsage.value = (float)RunwayUsageFee;
        TerminalUsage.value = (float)TerminalUsageFee;
        
        this.SaveBtn.interactable = false;
        this.SaveBtn.GetComponentInChildren<Text>().text = "<b>保存价格</b>\n<size=13>无改变</size>";
    }

    private bool isResearched()
    {
        return TechTreeLevel.TechLevelReached(TechTreeLevel.TechTreeLevels.Pricing);
    }

    private bool changedTooRecently()
    {
        // 43200 game seconds is 12 hours.
        return GameTimer.instance.totalGameSeconds < LastTimeChange + 43200;
    }
    
    private void Update()
    {
        // The tooltip text is reset every frame, so the warnings appended below never pile up.
        // Update only disables controls; Save is enabled again only in OnChanged.
        SaveHoverTooltip.Heading = "保存机场价格";
        SaveHoverTooltip.SubHeading = "警告";
        SaveHoverTooltip.OtherText = "提升价格可能会导致航线对你机场的兴趣减少。他们<b>也许会中止</b>与你的合同，这样就会消耗你的金钱！！\n\n<b>注意：</b>  每12小时你才能重新编辑一次价格！";

        if (!isResearched())
        {
            SaveHoverTooltip.OtherText += "\n\n<b><size=26><color=red>锁定</color></size>\n<color=red>   * 必须研究价格</color></b>";

            this.SaveBtn.interactable = false;
            TerminalUsage.interactable = false;
            RunwayUsage.interactable = false;
        }
        else
        {
            TerminalUsage.interactable = true;
            RunwayUsage.interactable = true;
        }

        if (changedTooRecently())
        {
            SaveHoverTooltip.OtherText += "\n\n<b><color=red>近期已改编！你必须等待12小时后再次更改！";
            this.SaveBtn.interactable = false;
        }

        if (SaveBtn.interactable)
        {
            SaveBtn.GetComponentInChildren<Text>().color = Color.white;
        }
        else
        {
            SaveBtn.GetComponentInChildren<Text>().color = Color.grey;
        }
    }

    private void SaveCurrentValues()
    {
        LastTimeChange = GameTimer.instance.totalGameSeconds;
        
        // The slider values are already rounded by OnChanged.
        RunwayUsageFee = RunwayUsage.value;
        TerminalUsageFee = TerminalUsage.value;
        Airline.SetAllInterestLevels();
        
        OnEnable();
    }
    
    void OnChanged(float value,
        Slider slider, int round_nearest, Text text)
    {
        // Snaps to the nearest step, and a change is detected by comparing the currency text with
        // the label. Example: step 100 and a value of 1249 give 12.49, which rounds to 12 and
        // becomes 1200. Setting slider.value at the end raises onValueChanged again, and on that
        // pass the label already matches.
        int rounded_value = Mathf.RoundToInt(slider.value/round_nearest) * round_nearest;
        if (rounded_value.ToString("C0") != text.text && changedTooRecently())
        {
            this.SaveBtn.GetComponentInChildren<Text>().text = "<b>无法更新价格</b>\n<size=13>必须等待12小时！</size>";
            this.SaveBtn.interactable = false;
        }
        else if (rounded_value.ToString("C0") != text.text)
        {
            this.SaveBtn.GetComponentInChildren<Text>().text = "<b>保存新价格</b>\n<size=13>尚未变化已保存！</size>";
            
            if (isResearched())
            {
                this.SaveBtn.interactable = true;
            }

        }
        text.text = rounded_value.ToString("C0");
        slider.value = rounded_value;
    }

    public void Toggle()
    {
        base.gameObject.SetActive(!base.gameObject.activeSelf);
    }
    
}
