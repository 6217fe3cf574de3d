/*
 * Wires two buttons that take or repay a fixed 50,000 loan through Game.current._money. Every
 * frame it updates the buttons, their tooltips and the loan labels from the money state. Until the
 * BankLoans tech level is reached, both buttons stay locked.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIBankLoans : MonoBehaviour
{
    public Text CurrentBankLoan;
    public Text CurrentBankInterest;
    public Text CurrentMaxLoan;
    public Button IncreaseLoan;
    public Button DecreaseLoan;

    HoverTooltip increase_tt;
    HoverTooltip decrease_tt;

    /// <summary>
    /// The display text and the numeric amount are separate and must be changed together.
    /// </summary>
    private string LOAN_AMOUNT_TEXT = "$50k";
    private double LOAN_AMOUNT_DBLE = 50000d;

    void Awake()
    {
        increase_tt = IncreaseLoan.gameObject.GetComponent<HoverTooltip>();
        decrease_tt = DecreaseLoan.gameObject.GetComponent<HoverTooltip>();

        decrease_tt.Heading = "归还" + LOAN_AMOUNT_TEXT + "至银行";
        decrease_tt.OtherText = "你的可用资金将减少" + LOAN_AMOUNT_TEXT + "你的超支银行贷款将减少" + LOAN_AMOUNT_TEXT + ".";

        increase_tt.Heading = "增加银行贷款" + LOAN_AMOUNT_TEXT;
        increase_tt.OtherText = "你的可用资金将增加" + LOAN_AMOUNT_TEXT + "你将欠银行" + LOAN_AMOUNT_TEXT;

        IncreaseLoan.onClick.AddListener(() => {
            Game.current._money.TakeLoan(LOAN_AMOUNT_DBLE);
        });

        DecreaseLoan.onClick.AddListener(() => {
            Game.current._money.RepayLoan(LOAN_AMOUNT_DBLE);
        });
    }
    void Update()
    {
        if(!TechTreeLevel.TechLevelReached(TechTreeLevel.TechTreeLevels.BankLoans))
        {
            IncreaseLoan.interactable = false;
            DecreaseLoan.interactable = false;
            CurrentMaxLoan.text = "<b>当前贷款最大限额:</b> <color=red><b>锁定</b></color> <b>需要研究！</b>";
            increase_tt.SubHeading = "<color=red><b>锁定！</b> 研究银行贷款解锁。</color>";
            decrease_tt.SubHeading = "<color=red><b>锁定！</b> 研究银行贷款解锁。</color>";
        }
        else
        {
	        increase_tt.Heading = "增加银行贷款" + LOAN_AMOUNT_TEXT;
	        increase_tt.OtherText = "你的可用资金将增加" + LOAN_AMOUNT_TEXT + "你将欠银行" + LOAN_AMOUNT_TEXT + ".";
	
	        decrease_tt.Heading = "归还" + LOAN_AMOUNT_TEXT + "至银行";
	        decrease_tt.OtherText = "你的可用资金将减少" + LOAN_AMOUNT_TEXT + "你的超支银行贷款将减少" + LOAN_AMOUNT_TEXT + ".";

            // Increase is disabled once the current loan reaches or exceeds the maximum.
            if(Game.current._money.current_bank_loan >= Game.current._money.max_bank_loan)
            {
                IncreaseLoan.interactable = false;
                increase_tt.SubHeading = "<b><color=red>信用卡已刷爆！</color></b>";
            }
            else
            {
                IncreaseLoan.interactable = true;
                increase_tt.SubHeading = "";
            }

            // Repaying needs a loan and at least the full amount in cash; a balance of 40,000
            // disables the button.
            if(Game.current._money.current_bank_loan == 0)
            {
                decrease_tt.SubHeading = "<b>当前没有贷款活动！</b>";
                DecreaseLoan.interactable = false;
            }
            else if(Game.current._money.current_bank_loan > 0 && LOAN_AMOUNT_DBLE > Game.current._money.current_balance)
            {
                decrease_tt.SubHeading = "<b>没有足够的金钱归还贷款！</b>";
                DecreaseLoan.interactable = false;
            }
            else
            {
                DecreaseLoan.interactable = true;
                decrease_tt.SubHeading = "";
            }

            CurrentMaxLoan.text = "<b>当前最大贷款:</b>  $" + Game.current._money.max_bank_loan.ToString("N0");

            increase_tt.ForceUpdate(false);
            decrease_tt.ForceUpdate(false);
        }

        CurrentBankLoan.text = "<b>当前银行贷款:</b>  $" + Game.current._money.current_bank_loan.ToString("N0");
        // Multiplies loan by rate, so 100,000 at 0.01 shows 1,000. N0 rounds to whole units.
        CurrentBankInterest.text = "<b>当前每日收益:</b>  $" + (Game.current._money.current_bank_loan * Game.current._money.bank_interest_rate).ToString("N0");
    }
}
