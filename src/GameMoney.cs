/*
 * Tracks the player's cash and bank loan, shows the balance on screen and spawns a fading line
 * item for each change. Every balance change goes through ChangeBalance, which plays a sound,
 * starts or cancels the failure timer and records the change in today's report before showing it.
 * Start hooks HourlyUpdate (wage deduction) and DailyUpdate (loan interest) into GameTimer.
 * LateUpdate refreshes the top display only when the balance has moved, and calls
 * Game.current.OnFailed once the failure minute stored in m_failsAt is reached.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class GameMoney : MonoBehaviour
{
    public double current_balance = 1000000; // starting cash amount
    [HideInInspector] public double current_bank_loan  = 0d;
    [HideInInspector] public double max_bank_loan = 500000d;
    [HideInInspector] public double bank_interest_rate = 0.08d; // this is daily


    public GameObject txtMoneyIndicatorContainer;
    public GameObject prefab_MoneyIndicatorLineItem;
    public GameObject TopMoneyDisplay;
    private Text txtTopMoneyDisplay;
    private Outline moneyOutline;
    /// <summary>
    /// Last balance written to the top display; LateUpdate compares against it so the text is
    /// rebuilt only on frames where the balance changed.
    /// </summary>
    double gui_latest_updated_balance = 0d;
    Game _game;

    //When will we fail if we consistently have a negative bank balance
    public int? m_failsAt = null; // check null, represents Minutes

    // Use this for initialization
    void Start()
    {
        _game = Game.Instance();
        txtTopMoneyDisplay = TopMoneyDisplay.GetComponentInChildren<Text>();
        moneyOutline = TopMoneyDisplay.GetComponentInChildren<Outline>(includeInactive: true);
        // Registration must happen after GameTimer.instance exists; from then on wages and
        // interest are applied without further calls from this class.
        GameTimer.instance.DailyMidnightUpdates.Add(DailyUpdate);
        GameTimer.instance.HourlyUpdates.Add(HourlyUpdate);
    }

    public bool TakeLoan(double amount) {
        // The limit test uses the loan outstanding before this draw, and the amount is then added
        // in full.
        if (current_bank_loan < max_bank_loan && TechTreeLevel.TechLevelReached(TechTreeLevel.TechTreeLevels.BankLoans)) {
            current_bank_loan += amount;
            ChangeBalance(amount, "银行贷款");
            return true;
        }
        return false;
    }


    /// <summary>
    /// Repays at most the outstanding loan: with a loan of 100000 and amount 150000, handled_amount
    /// is 100000, which is paid only if the balance is strictly greater than it; otherwise nothing
    /// changes and false is returned.
    /// </summary>
    public bool RepayLoan(double amount) {
        double handled_amount = 0d;
        if (current_bank_loan > 0 && TechTreeLevel.TechLevelReached(TechTreeLevel.TechTreeLevels.BankLoans)) {
            if (current_bank_loan < amount) {
                handled_amount = current_bank_loan;
            } else {
                handled_amount = amount;
            }
            if (current_balance > handled_amount) {
                ChangeBalance(-1 * handled_amount, "银行贷款偿还");
                current_bank_loan = current_bank_loan - handled_amount;
                return true;
            }
        }
        return false;
    }

    void LateUpdate()
    {
        //Speed this update up by only doing it if there is a change to report
        if (gui_latest_updated_balance != current_balance)
        {
            if (current_balance < 0)
            {
                moneyOutline.enabled = true;
                txtTopMoneyDisplay.color = Color.red;
                txtTopMoneyDisplay.text = current_balance.ToString("C0");
            } else {
                moneyOutline.enabled = false;
                txtTopMoneyDisplay.color = Color.white;
                txtTopMoneyDisplay.text = current_balance.ToString("C0");
            }
            gui_latest_updated_balance = current_balance;
        }

        if (m_failsAt != null)
        {
            // The deadline is cleared before OnFailed is called, so the failure fires only once
            // even though LateUpdate runs every frame.
            if (GameTimer.Minute >= m_failsAt)
            {
                m_failsAt = null;
                Game.current.OnFailed();
            }
        }
    }


    /// <summary>
    /// Adds up HourlyPrice over the staff list, skipping destroyed or null entries, and applies the
    /// total as one balance change per hour.
    /// </summary>
    private void HourlyUpdate() {
        double sum = 0;
        foreach (Agent.BaseAgent e in _game.staff) {
            if (e == null) {
                continue;
            }
            if (e != null && e.HourlyPrice != 0d)
            {
                sum += e.HourlyPrice;
            }
        }
        if (sum != 0) {
            // Hourly prices are negative, so the summed wages deduct from the balance;
            // DailyStaffCost presents the same sum as a cost.
            ChangeBalance(sum, "工作人员工资");
        }
    }

    /// <summary>
    /// For each scheduled flight, adds two runway fees plus two terminal fees per seat; with a
    /// runway fee of 100, a terminal fee of 5 and capacity 150, one flight yields 200 + 1500 =
    /// 1700.
    /// </summary>
    public double DailyFlightOpsIncome() {
        double airplane_flights_sum = 0;
        foreach (FlightSchema e in Game.current.flightScheduler.MasterFlightSchedule) {
            airplane_flights_sum += UIPricing.RunwayUsageFee * 2;
            airplane_flights_sum += UIPricing.TerminalUsageFee * e.aircraft_type.Capacity * 2;
        }
        return airplane_flights_sum;
    }
    /// <summary>
    /// Same sum as HourlyUpdate, scaled to a 24-hour day; it only reports and does not change the
    /// balance.
    /// </summary>
    public double DailyStaffCost() {
        double sum = 0;
        foreach (Agent.BaseAgent e in _game.staff) {
            if (e == null) {
                continue;
            }
            if (e != null && e.HourlyPrice != 0d) {
                sum += e.HourlyPrice;
            }
        }
        return sum * 24;
    }

    // DAILY UPDATE
    private void DailyUpdate()
    {
        // daily bank loan interest
        if (current_bank_loan > 0)
        {
            // Interest is charged on the whole outstanding loan once per midnight; a 200000 loan
            // at 0.08 costs 16000 a day.
            ChangeBalance(-1 * (current_bank_loan * bank_interest_rate), "银行贷款利息");
        }
    }
    public void ChangeBalance(double amount, string reason)
    {
        // A zero amount returns before any sound, balance change, failure check or report entry.
        if (amount == 0) return;
        else if (amount > 0)
        {
            AkSoundEngine.PostEvent("GUI_Currency_Gain", Game.current.gameObject);
        }
        else {
            AkSoundEngine.PostEvent("GUI_Currency_Loss", Game.current.gameObject);
        }

        current_balance += amount;

        // Check if we should fail as a player
        if (!Game.current.isSandbox)
        {
            // The timer is set only when none is pending, so further losses while in the red do
            // not push the deadline back; it is 2880 minutes after the current minute.
            if (m_failsAt == null && current_balance < 0)
            {// Going into the red, we set a failure timer.
                m_failsAt = GameTimer.Minute + (60 * 48); // 1 day at 1440 minutes
            }
            else if (m_failsAt != null && current_balance >= 0)
            {
                // when we turn a profit, cancel our impending failure.
                m_failsAt = null;
            }
        }
        ShowChangeGUI(amount, reason);
    }

    private void ShowChangeGUI(double amount, string reason = "")
    {
        // Each change is stored both as an individual transaction and summed per reason, so
        // repeated wages accumulate under one key.
        Game.current.TodaysReportData().Transactions.Add(new GamedayReportingData.MonetaryTransaction(reason, amount));
        if (Game.current.TodaysReportData().CashChanges.ContainsKey(reason))
        {
            Game.current.TodaysReportData().CashChanges[reason] += amount;
        }
        else
        {
            Game.current.TodaysReportData().CashChanges[reason] = amount;
        }

        GameObject text_go = GameObject.Instantiate(prefab_MoneyIndicatorLineItem) as GameObject;
        text_go.transform.SetParent(txtMoneyIndicatorContainer.transform);
        // Placing the new item as first sibling keeps the most recent change at the top of the
        // container.
        text_go.transform.SetAsFirstSibling();

        Text money = text_go.GetComponent<Text>();
        money.text = reason + " ";
        if (amount > 0)
        {
            // Only gains get an explicit plus sign; negative amounts take their sign from the
            // currency format.
            money.text += "+";
        }
        money.text += amount.ToString("C");
        if (amount > 0)
        {
            money.color = Color.green;
            text_go.GetComponent<CanvasRenderer>().SetAlpha(1f);
        }
        else {
            money.color = Color.red;
            text_go.GetComponent<CanvasRenderer>().SetAlpha(1f);
        }
        money.fontStyle = FontStyle.Bold;
        StartCoroutine(Fade(money));
    }

    private IEnumerator Fade(Text text_go) {

        // The fade ignores time scale and the wait uses real time, so the item disappears after
        // five seconds even while the game is paused.
        text_go.CrossFadeAlpha(0f, 5.0f, true);
        yield return new WaitForSecondsRealtime(5.0f);
        text_go.gameObject.SetActive(false);
        Destroy(text_go.gameObject);

    }
}
