/*
 * Each time the panel is enabled, fills two pie graphs with today's cash changes: negative entries
 * go to the expenses graph, zero and positive ones to income. Each graph is fetched from the child
 * components on first use and initialised once.
 */
using UnityEngine;

public class UI_Reports_Cashflow : MonoBehaviour {

	protected WMG_Pie_Graph _pieGraphIncome;
	protected WMG_Pie_Graph _pieGraphExpenses;

	private WMG_Pie_Graph pieGraphExpenses ()
	{
		if (_pieGraphExpenses == null)
		{
			// This relies on child order: the second pie graph found is expenses and the first is
			// income, so at least two must exist.
			_pieGraphExpenses = this.GetComponentsInChildren<WMG_Pie_Graph> () [1];
			_pieGraphExpenses.Init ();
		}

		return _pieGraphExpenses;
	}

	private WMG_Pie_Graph pieGraphIncome ()
	{
		if (_pieGraphIncome == null)
		{
			_pieGraphIncome = this.GetComponentsInChildren<WMG_Pie_Graph> () [0];
			_pieGraphIncome.Init ();
		}

		return _pieGraphIncome;
	}


	void OnEnable()
	{
		// The old slices are cleared first, so enabling the panel again does not append
		// duplicates.
		pieGraphIncome ().sliceLabels.Clear ();
		pieGraphIncome ().sliceValues.Clear ();

		pieGraphExpenses ().sliceLabels.Clear ();
		pieGraphExpenses ().sliceValues.Clear ();


		foreach (var key in Game.current.TodaysReportData().CashChanges.Keys)
		{
			if (Game.current.TodaysReportData().CashChanges [key] < 0)
			{
				pieGraphExpenses ().sliceLabels.Add (key);
				// Expense values keep the negative sign they were stored with.
				pieGraphExpenses ().sliceValues.Add ((float)Game.current.TodaysReportData().CashChanges [key]);
			} else {
				pieGraphIncome ().sliceLabels.Add (key);
				pieGraphIncome ().sliceValues.Add ((float)Game.current.TodaysReportData().CashChanges [key]);
			}
		}
	}

}
