/*
 * Each test starts a fresh game with Start.NewGame and drives it through the buttons, panels and
 * inspector actions a player would use. It then steps the engine with EngineLoop until the effect
 * shows in the balance, the day's report, the agents or an object's state. Three helpers act on
 * GameTimer directly. Research runs the clock at top speed until a tech level completes.
 * NearMidnight parks the clock just before the midnight update. SkipDays moves the clock and all
 * its update marks by the same amount, so each mark stays the same distance ahead. Most waits are
 * loops capped at a frame count, followed by an assertion on the condition the loop waited for.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Staff, money, prices, research, the clock and reports, driven as the player drives them.</summary>
public class EconomyTests
{
    /// <summary>Runs the clock at top speed, in frames of a second, until a research level finishes.</summary>
    static void Research(Game game, TechTreeLevel.TechTreeLevels level)
    {
        // First throws if the map has no such level. BeginResearch returns false for a level whose
        // prerequisite is not done, as the Pricing-before-Finance test shows, and the assertion
        // then fails.
        var tech = game.Map().TechTreeLevels.First(t => t.tech_level == level);
        Assert.True(tech.BeginResearch());
        // Button 3 is the top speed, and frameStep 1f makes every RunFrame advance a whole second
        // rather than a thirtieth.
        GameTimer.instance.btnGameSpeed3.onClick.Invoke();
        EngineLoop.frameStep = 1f;
        try {
            // The cap of 100 frames ends a research that never completes, and the assertion below
            // then fails instead of the loop hanging.
            for (int i = 0; i < 100 && tech.Status != TechTreeLevel.TechLevelStatus.Completed; i++) EngineLoop.RunFrame();
        } finally {
            // The finally restores the 1/30 step even when a frame throws, so frame counts written
            // later in the same test keep their meaning.
            EngineLoop.frameStep = 1f / 30f;
        }
        Assert.Equal(TechTreeLevel.TechLevelStatus.Completed, tech.Status);
    }

    /// <summary>Puts the clock a few game seconds before the next midnight.</summary>
    static void NearMidnight(GameTimer timer)
    {
        // The clock sits 20 game seconds before midnight, so a few frames cross it; the loan test
        // runs 5 frames and expects Day 2.
        timer.totalGameSeconds = timer.next_daily_midnight_update - 20;
        // Putting the hourly mark on midnight keeps it from being left behind the clock after the
        // jump forward.
        timer.next_hourly_update = timer.next_daily_midnight_update;
    }

    /// <summary>Moves the clock and its hourly, noon and midnight marks on by whole days.</summary>
    static void SkipDays(GameTimer timer, int days)
    {
        // One day is 86,400 seconds; for example, 30 days gives 2,592,000.
        double seconds = days * 24 * 60 * 60;
        timer.totalGameSeconds += seconds;
        // Each mark moves by the same amount as the clock, so none of them falls behind it.
        timer.next_hourly_update += seconds;
        timer.next_daily_noon_update += seconds;
        timer.next_daily_midnight_update += seconds;
    }

    [Fact]
    public void TheSpeedButtonsSetTheClockAndPauseStopsIt()
    {
        Start.NewGame();
        var timer = GameTimer.instance;
        // A new game starts at speed 1.
        Assert.Equal(1, GameTimer.Speed);
        timer.btnGameSpeed2.onClick.Invoke();
        // Button 2 sets speed 4 and becomes non-interactable, which marks the speed in use.
        Assert.Equal(4, GameTimer.Speed);
        Assert.False(timer.btnGameSpeed2.interactable);
        double before = timer.totalGameSeconds;
        EngineLoop.RunFrames(30);
        // Thirty frames at speed 4 should add 120 game seconds; precision 1 compares both values
        // rounded to one decimal place.
        Assert.Equal(120d, timer.totalGameSeconds - before, 1);

        timer.btnGameSpeed0.onClick.Invoke();
        before = timer.totalGameSeconds;
        EngineLoop.RunFrames(30);
        Assert.Equal(before, timer.totalGameSeconds);
        // Pause stops the clock and also sets Unity's Time.timeScale to 0, which button 1
        // restores.
        Assert.Equal(0f, Time.timeScale);
        timer.btnGameSpeed1.onClick.Invoke();
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void NightFallsAfterDuskAndTheSunLightDims()
    {
        Start.NewGame();
        var timer = GameTimer.instance;
        Assert.False(timer.IsNightTime);
        Assert.Equal(1f, timer.daylightAmount());
        // From 08:00 to 19:30, with the hourly marks kept in step.
        timer.totalGameSeconds += 11.5 * 60 * 60;
        // The hourly mark moves 11 hours, not 11.5. The noon mark moves a whole day.
        timer.next_hourly_update += 11 * 60 * 60;
        timer.next_daily_noon_update += 24 * 60 * 60;
        EngineLoop.RunFrames(3);
        // Three frames let the timer update, and the clock then reads hour 19.
        Assert.Equal(19, timer.currentHour());
        Assert.True(timer.IsNightTime);
        // At night the daylight amount drops from 1 to 0, and the sun light's direction reads
        // (0.5, -0.5).
        Assert.Equal(0f, timer.daylightAmount());
        Assert.Equal(new Vector2(0.5f, -0.5f), timer.theSunLight.lightDirection);
    }

    [Fact]
    public void StaffWagesArePaidEveryHour()
    {
        var game = Start.NewGame();
        var timer = GameTimer.instance;
        double balance = game._money.current_balance;
        // Each staff member's HourlyPrice is negative, so the sum is the hour's total wage charge.
        double wages = game.staff.Sum(s => s.HourlyPrice);
        Assert.True(wages < 0);
        // One second before the mark, two frames cross it once, so one wage payment runs.
        timer.totalGameSeconds = timer.next_hourly_update - 1;
        EngineLoop.RunFrames(2);
        Assert.Equal(wages, game.TodaysReportData().CashChanges["工作人员工资"]);
        // The balance falls by exactly the summed wages, so no other charge landed in that hour.
        Assert.Equal(balance + wages, game._money.current_balance);
    }

    [Fact]
    public void FinalisingADaysReportDropsReportsOlderThanThirtyDays()
    {
        var game = Start.NewGame();
        var timer = GameTimer.instance;
        // Day 1 has a report at the start.
        Assert.NotNull(game.GetReportData(1));
        SkipDays(timer, 30);
        timer.totalGameSeconds = timer.next_hourly_update - 1;
        // The skip plus one hourly update makes the day read 31.
        EngineLoop.RunFrames(2);
        Assert.Equal(31, GameTimer.Day);
        NearMidnight(timer);
        timer.btnGameSpeed3.onClick.Invoke();
        EngineLoop.RunFrames(5);
        // Crossing midnight at top speed moves the day to 32. Finalising there drops day 1's
        // report, which is over 30 days old, and keeps day 31's.
        Assert.Equal(32, GameTimer.Day);
        Assert.Null(game.GetReportData(1));
        Assert.NotNull(game.GetReportData(31));
    }

    [Fact]
    public void ResearchCompletesAfterItsTimeAndUnlocksWhatRequiresIt()
    {
        var game = Start.NewGame();
        var pricing = game.Map().TechTreeLevels.First(t => t.tech_level == TechTreeLevel.TechTreeLevels.Pricing);
        Assert.Equal(TechTreeLevel.TechLevelStatus.Unavailable, pricing.Status);
        // Pricing needs Finance first, so it starts Unavailable and BeginResearch refuses it.
        Assert.False(pricing.BeginResearch());
        double start = GameTimer.instance.totalGameSeconds;
        Research(game, TechTreeLevel.TechTreeLevels.Finance);
        // Finance takes at least 3,600 game seconds.
        Assert.True(GameTimer.instance.totalGameSeconds - start >= 3600);
        Assert.Equal(TechTreeLevel.TechLevelStatus.Available, pricing.Status);
        // Completion makes Pricing available and leaves nothing queued.
        Assert.Empty(TechTreeLevel.ResearchQueue);
    }

    [Fact]
    public void ALoanRaisesTheBalanceAndIsChargedInterestAtMidnight()
    {
        var game = Start.NewGame();
        // transform.Find reaches the inactive Bank Loans child, which GameObject.Find would not
        // return.
        var bank = GameObject.Find("UI").transform.Find("Bank Loans").gameObject;
        bank.SetActive(true);
        var loans = bank.GetComponent<UIBankLoans>();
        // One frame lets the panel set its buttons' interactable state.
        EngineLoop.RunFrame();
        Assert.False(loans.IncreaseLoan.interactable);
        // onClick.Invoke ignores interactable, so the loan staying at 0 shows the handler itself
        // refuses before research.
        loans.IncreaseLoan.onClick.Invoke();
        Assert.Equal(0d, game._money.current_bank_loan);

        // Finance goes first because Research asserts that BeginResearch succeeds.
        Research(game, TechTreeLevel.TechTreeLevels.Finance);
        Research(game, TechTreeLevel.TechTreeLevels.BankLoans);
        EngineLoop.RunFrame();
        Assert.True(loans.IncreaseLoan.interactable);
        double balance = game._money.current_balance;
        loans.IncreaseLoan.onClick.Invoke();
        // One click borrows 50,000 and credits the balance by the same amount.
        Assert.Equal(50000d, game._money.current_bank_loan);
        Assert.Equal(balance + 50000d, game._money.current_balance);

        NearMidnight(GameTimer.instance);
        EngineLoop.RunFrames(5);
        Assert.Equal(2, GameTimer.Day);
        // Midnight charges 4,000 against the 50,000 loan under the report's interest key.
        Assert.Equal(-4000d, game.TodaysReportData().CashChanges["银行贷款利息"]);
        loans.DecreaseLoan.onClick.Invoke();
        // One decrease click repays the whole 50,000.
        Assert.Equal(0d, game._money.current_bank_loan);
    }

    [Fact]
    public void TwoDaysInTheRedEndTheGame()
    {
        var game = Start.NewGame();
        // Subtracting the balance plus 1,000 leaves the balance at -1,000, and m_failsAt is then
        // set.
        game._money.ChangeBalance(-game._money.current_balance - 1000, "建造");
        Assert.NotNull(game._money.m_failsAt);
        SkipDays(GameTimer.instance, 2);
        EngineLoop.RunFrames(2);
        // Two skipped days in the red stop the game at speed 0 and show the notification.
        Assert.Equal(0, GameTimer.Speed);
        Assert.True(game.ui.notification.gameObject.activeSelf);

        game.ui.notification.btnDismiss.onClick.Invoke();
        EngineLoop.RunFrames(5);
        // Dismissing the notification replaces Game.current within five frames.
        Assert.NotSame(game, Game.current);
    }

    [Fact]
    public void SavedPricesNeedResearchAndReachTheFees()
    {
        var game = Start.NewGame();
        var panel = GameObject.Find("UI").transform.Find("Pricing").gameObject;
        var pricing = panel.GetComponent<UIPricing>();
        pricing.Toggle();
        EngineLoop.RunFrame();
        // Before Pricing is researched, the runway fee slider cannot be used.
        Assert.False(pricing.RunwayUsage.interactable);

        Research(game, TechTreeLevel.TechTreeLevels.Finance);
        Research(game, TechTreeLevel.TechTreeLevels.Pricing);
        EngineLoop.RunFrame();
        pricing.RunwayUsage.value = 1234;
        // The slider stores 1200 for an input of 1234.
        Assert.Equal(1200f, pricing.RunwayUsage.value);
        Assert.True(pricing.SaveBtn.interactable);
        pricing.SaveBtn.onClick.Invoke();
        // Saving copies the slider value into the static RunwayUsageFee.
        Assert.Equal(1200d, UIPricing.RunwayUsageFee);
        pricing.TerminalUsage.value = 20;
        EngineLoop.RunFrame();
        Assert.False(pricing.SaveBtn.interactable);
    }

    [Fact]
    public void TheStaffMenuPutsAnAgentOnTheCursorAndChecksTheFunds()
    {
        var game = Start.NewGame();
        var staffModal = GameObject.Find("UI").transform.Find("Staff").GetComponent<UIModal_Staff>();
        staffModal.ShowModal();
        Assert.Contains(staffModal._buttons, b => b.name == "Staff");
        // Clicking the Staff button enables the placement controller and creates a staff agent
        // that is not yet in game.agents; this is the agent on the cursor.
        staffModal.ButtonOnClick("Staff/Staff");
        var controller = game.ui.GetComponent<StaffPlacementMouseController>();
        Assert.True(controller.enabled);
        var carried = Object.FindObjectsOfType<Agent.Staff>().Single(j => !game.agents.Contains(j));
        Assert.True(controller.Validate());

        // If CreatePrice is negative, like the wages above, the balance ends one short of the
        // price: a price of -500 leaves 499.
        game._money.ChangeBalance(-game._money.current_balance - carried.CreatePrice - 1, "建造");
        Assert.False(controller.Validate());

        UIModal.SetSelectedButton(null);
        Assert.False(controller.enabled);
        // Clearing the selected button disables the controller and hides the carried agent.
        Assert.False(carried.gameObject.activeInHierarchy);
    }

    [Fact]
    public void FiringFromTheInspectorChargesAndSendsTheWorkerHome()
    {
        var game = Start.NewGame();
        EngineLoop.RunFrames(30);
        // After 30 frames, the first staff member with a rank is taken.
        var worker = game.staff.OfType<Agent.Staff>().First(s => s.rank != null);

        // The inspector opens on the worker and offers to fire it.
        var dialog = game.ui.GetComponent<UISelectableObject>().dialog;
        dialog.SetActive(true);
        var tab = dialog.GetComponentInChildren<UITab>();
        // The dialog is activated first so its tab exists. InspectActivate then fills the action
        // container with buttons named by their labels, which Find looks up by name.
        worker.InspectActivate(tab.gameObject);
        tab.ActionContainer.transform.Find("Fire ($" + worker.FirePrice + ")").GetComponent<Button>().onClick.Invoke();
        EngineLoop.RunFrame();
        Assert.True(worker.isFired);
        // The firing charge appears under a key built from the worker's name and equals FirePrice.
        Assert.Equal(worker.FirePrice, game.TodaysReportData().CashChanges["解雇" + worker.name]);
        GameTimer.instance.btnGameSpeed3.onClick.Invoke();
        // At top speed, up to 900 frames are allowed for the worker to walk off and leave the
        // staff list.
        for (int i = 0; i < 900 && game.staff.Contains(worker); i++) EngineLoop.RunFrame();
        Assert.DoesNotContain(worker, game.staff);
        Assert.DoesNotContain(worker, game.agents);
    }

    [Fact]
    public void TheAssignmentEditorUnassignsAndAssignsAGateToItsDesk()
    {
        var game = Start.NewGame();
        var desk = Object.FindObjectsOfType<GateAgentDesk>().First();
        // The starting desk has exactly one gate edge; Single fails otherwise.
        var gate = game.assignments.GetEdges(desk).OfType<AircraftGate>().Single();

        var dialog = game.ui.GetComponent<UISelectableObject>().dialog;
        dialog.SetActive(true);
        var tab = dialog.GetComponentInChildren<UITab>();
        desk.InspectActivate(tab.gameObject);
        tab.ActionContainer.transform.Find("分配至……").GetComponent<Button>().onClick.Invoke();
        var toGate = Object.FindObjectsOfType<AssignmentDialog>().Single(d => d.target == (IAssignable)gate);
        // The editor shows one AssignmentDialog per candidate target. The gate's button reads
        // Unassign because the edge already exists.
        Assert.Equal("Unassign", toGate.btn.GetComponentInChildren<Text>().text);
        toGate.btn.onClick.Invoke();
        Assert.False(game.assignments.EdgeExists(desk, gate));
        // Unassigning removes the edge in both directions.
        Assert.False(game.assignments.EdgeExists(gate, desk));

        EngineLoop.RunFrame();
        // After a frame the dialogs are rebuilt, so the gate's dialog is looked up again.
        toGate = Object.FindObjectsOfType<AssignmentDialog>().Single(d => d.target == (IAssignable)gate);
        Assert.Equal("Assign", toGate.btn.GetComponentInChildren<Text>().text);
        toGate.btn.onClick.Invoke();
        Assert.True(game.assignments.EdgeExists(gate, desk));
        EngineLoop.RunFrame();
        // Clicking the dialog with no target removes every assignment dialog by the next frame.
        Object.FindObjectsOfType<AssignmentDialog>().Single(d => d.target == null).btn.onClick.Invoke();
        EngineLoop.RunFrame();
        Assert.Empty(Object.FindObjectsOfType<AssignmentDialog>());
    }

    [Fact]
    public void TheDeskSettingsDialogSetsHowTheDeskTakesFromItsQueues()
    {
        var game = Start.NewGame();
        var desk = Object.FindObjectsOfType<GateAgentDesk>().First();
        Assert.Equal(SmartQueueManager.Mode.Priority, desk.manager.mode);
        var settings = game.ui.GetComponent<QueuesMouseController>().managerSettingsDialog;
        settings.SetActive(true);
        settings.GetComponent<QueueManagerSettingsDialog>().SetManager(desk.manager);
        // The Dropdown value setter fires its change callback at once, and index 0 sets FIFO.
        settings.GetComponentInChildren<Dropdown>().value = 0;
        Assert.Equal(SmartQueueManager.Mode.FIFO, desk.manager.mode);
    }

    [Fact]
    public void AJanitorCleansASpillOnTheFloor()
    {
        var game = Start.NewGame();
        var janitor = game.agents.OfType<Agent.Janitor>().First();
        // Fetch activates the pooled spill and places it three units right of the janitor as a
        // water spill, and the spill is then listed in game.objects.
        var spill = ObjectPool.current.Fetch<DirtyFloor>("NonPlaceable/DirtyFloor", true, df => {
            df.transform.position = janitor.transform.position + new Vector3(3, 0);
            df.isWaterSpill = true;
        });
        Assert.Contains(spill.gameObject, game.objects);
        GameTimer.instance.btnGameSpeed3.onClick.Invoke();
        for (int i = 0; i < 900 && spill.gameObject.activeSelf; i++) EngineLoop.RunFrame();
        Assert.DoesNotContain(spill.gameObject, game.objects);
        // After cleaning, the janitor no longer holds a reference to the floor.
        Assert.Null(janitor.sourceFloor);
    }

    [Fact]
    public void AJanitorBagsAFullTrashCanAndTheMidnightTruckTakesTheBagAway()
    {
        var game = Start.NewGame();
        var garbage = Util.GetBoundRect(Zone.FindAll<GarbageZone>().Single().coordinates);
        // The dumpster goes at the garbage zone's bounding-rect origin.
        Util.AddObjectProcedurally("Placeable/Dumpster", new Vector3(garbage.x, garbage.y), PlaceableObject.Orientation.Front);
        var can = Util.AddObjectProcedurally("Placeable/Trash Can", new Vector3(22, game.size_y - 85), PlaceableObject.Orientation.Front).GetComponent<TrashContainer>();
        // The can is filled to capacity before the janitor is let loose.
        can.AddTrash(can.Capacity);
        var janitor = game.agents.OfType<Agent.Janitor>().First();
        GameTimer.instance.btnGameSpeed3.onClick.Invoke();
        // The loop waits until the can is empty and the janitor is idle again, so the bag has been
        // dropped.
        for (int i = 0; i < 900 && (can.Size > 0 || janitor.fsm.State != Agent.BaseAgent.State.Idle); i++) EngineLoop.RunFrame();
        Assert.Equal(0, can.Size);
        Assert.Single(Object.FindObjectsOfType<TrashBag>());

        NearMidnight(GameTimer.instance);
        EngineLoop.RunFrames(5);
        // Midnight charges 100 under the report's garbage-service key.
        Assert.Equal(-100d, game.TodaysReportData().CashChanges["垃圾服务"]);
        bool truckCame = false;
        for (int i = 0; i < 900 && Object.FindObjectsOfType<TrashBag>().Length > 0; i++) {
            EngineLoop.RunFrame();
            // The check is OR-ed every frame because the truck can leave game.agents before the
            // bag count reaches zero.
            truckCame |= game.agents.Any(a => a is Agent.GarbageTruck);
        }
        Assert.True(truckCame);
        Assert.Empty(Object.FindObjectsOfType<TrashBag>());
    }

    [Fact]
    public void ACafeAssignedToItsKitchenSellsFoodAndOrdersMoreStock()
    {
        var game = Start.NewGame();
        int y = game.size_y;
        var tool = game.Map().GetTerrainTool("Kitchen");
        tool.SetPosition(12, y - 80);
        tool.SetSize(6, 4);
        // Kitchen and cafe zones, each 6 by 4, share the row y - 80, at x 12 and x 20.
        tool.Draw(false);
        tool = game.Map().GetTerrainTool("Cafe");
        tool.SetPosition(20, y - 80);
        tool.SetSize(6, 4);
        tool.Draw(false);
        var store = Util.AddObjectProcedurally("Placeable/仓库", new Vector3(12, y - 80), PlaceableObject.Orientation.Front).GetComponent<RetailObject>();
        Util.AddObjectProcedurally("Placeable/Pizza Oven", new Vector3(15, y - 80), PlaceableObject.Orientation.Front);
        Util.AddObjectProcedurally("Placeable/Prep Cart", new Vector3(12, y - 78), PlaceableObject.Orientation.Front);
        // The store, oven and cart stand in the kitchen; the register at x 21 stands in the cafe.
        var register = Util.AddObjectProcedurally("Placeable/Cash Register", new Vector3(21, y - 79), PlaceableObject.Orientation.Front).GetComponent<RetailCashRegister>();
        var kitchen = Zone.FindAll<KitchenZone>().Single();
        var cafe = Zone.FindAll<CafeZone>().Single();
        // Each zone gets its textObject once it is set up, up to 900 frames.
        for (int i = 0; i < 900 && (kitchen.textObject == null || cafe.textObject == null); i++) EngineLoop.RunFrame();
        Assert.False(register.IsFunctional(true));
        // An unassigned register is not functional, and this error is listed.
        Assert.Contains("必须分配至厨房区", register.FunctionalErrors);

        // The register's inspector offers the kitchen in the assignment editor.
        var dialog = game.ui.GetComponent<UISelectableObject>().dialog;
        dialog.SetActive(true);
        var tab = dialog.GetComponentInChildren<UITab>();
        register.InspectActivate(tab.gameObject);
        tab.ActionContainer.transform.Find("分配至……").GetComponent<Button>().onClick.Invoke();
        // The kitchen's dialog makes the assignment, which shows on both the register and the
        // kitchen.
        Object.FindObjectsOfType<AssignmentDialog>().Single(d => d.target == (IAssignable)kitchen).btn.onClick.Invoke();
        Assert.Same(kitchen, register.Kitchen);
        Assert.Contains(register, kitchen.CashRegistersServed);
        GameTimer.instance.btnGameSpeed3.onClick.Invoke();
        for (int i = 0; i < 300 && !register.IsFunctional(true); i++) EngineLoop.RunFrame();
        Assert.True(register.IsFunctional(true));

        // An order is paid at the register and collected with the hour's income.
        var order = FoodManager.instance.GenerateOrder(kitchen, register, null);
        // The kitchen's first order is number 1; the null customer is accepted.
        Assert.Equal(1, order.number);
        order.CaptureSale();
        double owed = register.money_owed;
        Assert.True(owed > 0);
        var timer = GameTimer.instance;
        timer.totalGameSeconds = timer.next_hourly_update - 1;
        EngineLoop.RunFrames(2);
        Assert.Equal(owed, game.TodaysReportData().CashChanges["Retail Food Income"]);
        // The next hourly update moves money_owed into the day's food income and resets it to 0.
        Assert.Equal(0d, register.money_owed);

        // Stock running low sends for the delivery truck.
        var pizza = store.Inventory().First(f => f.name == "披萨");
        // Taking 15 pizzas leaves stock low enough to mark the kitchen pending delivery and spawn
        // the truck.
        Assert.True(store.Take(pizza, 15));
        Assert.Contains(kitchen, FoodManager.instance.zonesPendingDelivery);
        Assert.True(FoodManager.instance.deliveryTruckSpawned);

        // A worker who put an uncooked item on the tray at the prep cart carries it to the customer.
        var worker = game.AddAgent("Staff/RetailWorker", new Vector2(14, y - 77)).GetComponent<Agent.RetailWorker>();
        // Exceptions are counted from here, so only those raised by the delivery count.
        int exceptions = Debug.exceptionCount;
        game.airlines[0].IsAvailable();
        var customer = ObjectPool.current.Fetch<Agent.Passenger>("Staff/Passenger", true, p => {
            p.transform.position = new Vector3(22, y - 77);
            // The passenger's flight is concretised at tomorrow's midnight.
            p.flight = game.airlines[0].offers[0].Concretize(GameTimer.MidnightForDay(GameTimer.Day + 1));
            p.needs.AddDefault();
            p.needs.Add<Needs.LifecycleDeparture>();
        }).GetComponent<Agent.Passenger>();
        var served = FoodManager.instance.GenerateOrder(kitchen, register, customer);
        // The prepare task's check finds the prep cart and its marker, as the worker's queue does.
        Assert.True(new RetailPrepareOrderTask(served).ValidateAgent(worker));
        // The tray is placed on the prep cart, standing in for a finished prepare step.
        served.tray = ObjectPool.current.Fetch("NonPlaceable/FoodTray", true).GetComponent<Prefab>();
        served.tray.transform.position = served.PrepCart.transform.position;
        game.tasks.Enqueue(Task.QueueType.RetailWorker, new RetailDeliverOrderTask(served, worker), 1060);
        for (int i = 0; i < 600 && !served.ready; i++) EngineLoop.RunFrame();
        // The order becomes ready within 600 frames without adding any exception.
        Assert.True(served.ready);
        Assert.Equal(exceptions, Debug.exceptionCount);
    }
}
