/*
 * Builds each scene's objects in code and activates them once they are wired. Launch installs
 * Build as the engine's scene loader and loads the loader scene. Build empties the static roots
 * list, lets Root, Child, Widget, Template and Panel create and link objects, then activates the
 * roots in the order they were added. Only Root registers objects, so children wait for their
 * root, and Template holders are never activated at all. BuildDemo's steps run in a fixed order
 * because later ones look up objects made by earlier ones, by type or by name. VisibleTexts reads
 * the built UI back as lines of text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Does the engine's part of starting the game: the scene files are not shipped, so the objects of
/// each scene are built here in code, with the inspector fields the scene sets. Objects are made
/// inactive and switched on once wired, Game first, as the project's execution order has it.
/// </summary>
public static class GameScenes
{
    /// <summary>
    /// Roots of the scene being built, in creation order. Root appends to it, and Build empties it
    /// first and activates each entry in turn, so it only lists objects of the latest Build call.
    /// </summary>
    static readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>Hands the scene loader to the engine and loads the first scene.</summary>
    public static void Launch()
    {
        // The loader is set before the first load so that this load is built by Build too.
        SceneManager.sceneLoader = Build;
        SceneManager.LoadScene("Scenes/GameLoader");
    }

    /// <summary>
    /// Takes the scene's path as given to LoadScene. For an unknown path it logs an error and
    /// returns before the activation loop, and because roots was just emptied and nothing was
    /// added, no object is created.
    /// </summary>
    public static void Build(string scene)
    {
        // Emptying comes first so the roots of an earlier scene are not switched on again. Those
        // objects are not destroyed here.
        roots.Clear();
        switch (scene) {
            case "Scenes/GameLoader":
                Root("GameLoader", typeof(GameLoader));
                break;
            case "Scenes/Demo":
                BuildDemo();
                break;
            default:
                Debug.LogError("No such scene: " + scene);
                return;
        }
        // Activation follows creation order. In the demo scene the four plain objects come first,
        // then Game, then the camera, pools, spawner and the rest, with UI last. So Game's
        // components wake before the others read Game.current.
        foreach (var go in roots) go.SetActive(true);
    }

    /// <summary>
    /// Creates the object inactive, adds the components while it is off, registers it in roots for
    /// Build to activate, and returns it so callers can fetch components and set fields.
    /// </summary>
    static GameObject Root(string name, params Type[] components)
    {
        var go = new GameObject(name);
        // Switched off before any component is added, so no component's Awake or OnEnable runs
        // until Build activates the object after every field is set.
        go.SetActive(false);
        foreach (var t in components) go.AddComponent(t);
        roots.Add(go);
        return go;
    }

    /// <summary>
    /// Makes a child under parent. The child stays active itself and is off only while its parent
    /// is off. Passing false to SetParent keeps the new object's local position, rotation and scale
    /// as they are rather than adjusting them to hold the world position.
    /// </summary>
    static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>
    /// Adds a RectTransform before the UI component, so the component sits on a rect transform, and
    /// returns the component rather than the object.
    /// </summary>
    static T Widget<T>(GameObject parent, string name) where T : Component
    {
        return Child(parent, name, typeof(RectTransform), typeof(T)).GetComponent<T>();
    }

    /// <summary>
    /// The steps are ordered: Game's fields are set before the UI builders read them, BuildSettings
    /// makes the settings object that BuildPanels looks up, and the panels exist before the toolbar
    /// and report charts look for them.
    /// </summary>
    static void BuildDemo()
    {
        // The plain objects that Game.Awake and the others look up by name are there before them.
        Root("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        Root("RoadNodes Container");
        Root("Base Underlay", typeof(SpriteRenderer));
        Root("Zone Text Layer");
        // The Game object comes first of the scripts: the others read Game.current in their Awake.
        var gameObject = Root("Game", typeof(Game), typeof(GameMoney), typeof(FlowFieldMovement), typeof(SFX));
        // The map is a child of Game, so it wakes with Game when the Game root is activated.
        Child(gameObject, "Map", typeof(GameMap));
        var game = gameObject.GetComponent<Game>();
        game.tileResolution = 32;
        // The curve runs from 0 at 0 to -1 at 1. With the default flat tangents at both keys it
        // passes -0.5 at 0.5.
        game.airlineConcernNegative = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, -1));

        var camera = Root("Main Camera", typeof(Camera), typeof(CameraZoom), typeof(CameraMove));
        // The MainCamera tag is what Camera.main looks for.
        camera.tag = "MainCamera";
        // Back from the map, which lies at z 0, so the camera's rays reach the ground.
        camera.transform.position = new Vector3(0, 0, -10);

        Root("ObjectPool", typeof(ObjectPool));
        Root("ObjectCache", typeof(ObjectCache));
        var spawner = Root("Spawner", typeof(Spawner)).GetComponent<Spawner>();
        // Departing passengers come over the hours before departure, all of them by 90 minutes before it.
        spawner.flightPassengerSpawnCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.7f, 1));
        Root("FunctionalObjectManager", typeof(FunctionalObjectManager));
        Root("DirtyFloorManager", typeof(DirtyFloorManager));
        Root("TilePropertyDisplay", typeof(TilePropertyDisplay));
        Root("Wind", typeof(Wind));
        BuildWeather(game);
        // Builds one root per tile type, named from the enum value, for example "Wall Polygons"
        // and "Fence Polygons". Each root links its WallPolygons to the SFPolygon on the same
        // object.
        foreach (var type in new[] { WallPolygons.WallTileTypes.Wall, WallPolygons.WallTileTypes.Fence }) {
            var walls = Root(type + " Polygons", typeof(WallPolygons), typeof(SFPolygon)).GetComponent<WallPolygons>();
            walls.WallTileType = type;
            walls.SFPolygonInstance = walls.GetComponent<SFPolygon>();
        }

        // The UI canvas and its keyboard shortcuts, with the UIManager and the placement indicator on one object.
        var ui = Root("UI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup), typeof(UIButtons), typeof(UIKeybinding));
        // The mouse controllers sit beside it, off until the UIManager turns them on.
        var manager = Child(ui, "UIManager", typeof(RectTransform), typeof(UIManager), typeof(PlacementIndicator),
            typeof(ObjectPlacementMouseController), typeof(StaffPlacementMouseController), typeof(RoadPlacementController),
            typeof(QueuesMouseController), typeof(ObjectExtendMouseController), typeof(TerrainToolMouse), typeof(UISelectableObject));
        // Every MonoBehaviour on the object except UIManager starts disabled. That includes the
        // placement indicator and the inspector as well as the mouse controllers. The
        // RectTransform is not a MonoBehaviour and is untouched.
        foreach (var controller in manager.GetComponents<MonoBehaviour>()) {
            if (!(controller is UIManager)) controller.enabled = false;
        }
        // Game reaches the UI through this reference rather than by searching.
        game.ui = manager.GetComponent<UIManager>();
        var indicator = manager.GetComponent<PlacementIndicator>();
        // The indicator's labels are world-space TextMeshPro objects, not canvas text, placed as
        // children of the manager.
        indicator.x_text = Child(manager, "x", typeof(TMPro.TextMeshPro));
        indicator.y_text = Child(manager, "y", typeof(TMPro.TextMeshPro));
        indicator.arbitrary_text = Child(manager, "text", typeof(TMPro.TextMeshPro));
        // The indicator starts with its free-text label as the current one.
        indicator.IndicatorText = indicator.arbitrary_text;

        // The clock, with its speed buttons and the lights it moves.
        var timer = Child(ui, "GameTimer", typeof(RectTransform), typeof(Text), typeof(GameTimer)).GetComponent<GameTimer>();
        // The speed buttons are children of the canvas, not of the clock. Their click handlers are
        // added in BuildPanels, once UIButtons has been wired.
        timer.btnGameSpeed0 = Widget<Button>(ui, "Pause");
        timer.btnGameSpeed1 = Widget<Button>(ui, "Speed 1");
        timer.btnGameSpeed2 = Widget<Button>(ui, "Speed 2");
        timer.btnGameSpeed3 = Widget<Button>(ui, "Speed 3");
        // Both lights are roots, so Build activates them along with the rest. They are listed
        // after the UI root and wake after it.
        timer.theSunLight = Root("Sun Light", typeof(RectTransform), typeof(SFDirectionalLight)).GetComponent<SFDirectionalLight>();
        timer.theIndoorLight = Root("Indoor Light", typeof(RectTransform), typeof(SFDirectionalLight)).GetComponent<SFDirectionalLight>();
        game.timer = timer;

        // The balance at the top, and the line items that show each change.
        var money = gameObject.GetComponent<GameMoney>();
        // The balance text hangs under the TopMoneyDisplay container, which GameMoney holds rather
        // than the text itself.
        money.TopMoneyDisplay = Child(ui, "Money", typeof(RectTransform));
        Child(money.TopMoneyDisplay, "Balance", typeof(RectTransform), typeof(Text), typeof(Outline));
        money.txtMoneyIndicatorContainer = Child(ui, "Money Changes", typeof(RectTransform));
        money.prefab_MoneyIndicatorLineItem = Child(ui, "Money Change", typeof(RectTransform), typeof(Text), typeof(CanvasRenderer));
        // This line-item template lives on the canvas rather than under a Template holder. It is
        // switched off here so the template itself never shows.
        money.prefab_MoneyIndicatorLineItem.SetActive(false);

        game.txtPassengerSatisfaction = Widget<Text>(ui, "Passenger Satisfaction");
        game.txtAirlineSatisfaction = Widget<Text>(ui, "Airline Satisfaction");

        // BuildSettings must run before BuildPanels, which finds the UIGlobalSettings among the
        // canvas's children.
        BuildSettings(ui, game, camera);
        BuildPanels(ui, manager.GetComponent<UIManager>(), camera);
        BuildGameMenu(ui, game);
        BuildContextMenu(ui);
        BuildTodoList(ui, game);
    }

    /// <summary>
    /// Makes a closed panel of type T under the canvas with an empty Content container. Each call
    /// also creates its own "&lt;name&gt; Prefabs" holder with a button template that has a Text
    /// child, for example "Objects Prefabs" for the Objects panel.
    /// </summary>
    static T Panel<T>(GameObject ui, string name) where T : UIModal
    {
        var panel = Child(ui, name, typeof(RectTransform), typeof(T));
        // Switched off before its component is fetched and wired. The canvas is still off at this
        // point too, so nothing wakes early.
        panel.SetActive(false);
        var modal = panel.GetComponent<T>();
        modal.ContentContainer = Child(panel, "Content", typeof(RectTransform));
        // The button prefab: an active template, kept under an object that is never shown.
        modal.prefabButton = Template(name + " Prefabs", "Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIModalButton));
        Widget<Text>(modal.prefabButton, "Text");
        return modal;
    }

    /// <summary>
    /// Reads the UIButtons on the canvas and the UIManager made in BuildDemo, and ends by building
    /// the sub-dialogs and finally the toolbar, which needs every panel made here and in
    /// BuildResearchPanel.
    /// </summary>
    static void BuildPanels(GameObject ui, UIManager manager, GameObject camera)
    {
        var hover = Child(ui, "Hover Box", typeof(RectTransform), typeof(UIHoverBox), typeof(LayoutElement));
        var box = hover.GetComponent<UIHoverBox>();
        box.txtHeading = Widget<Text>(hover, "Heading");
        box.txtSubHeading = Widget<Text>(hover, "Sub Heading");
        box.txtOtherText = Widget<Text>(hover, "Other Text");
        Widget<LayoutElement>(hover, "Layout");
        // The hover box is closed after its texts and layout child are made, ready for the manager
        // to open it.
        hover.SetActive(false);
        manager.HoverBox = box;

        var note = Child(ui, "Notification", typeof(RectTransform), typeof(UINotification));
        var notification = note.GetComponent<UINotification>();
        notification.txtTitle = Widget<Text>(note, "Title");
        notification.txtMessage = Widget<Text>(note, "Message");
        notification.btnDismiss = Widget<Button>(note, "Dismiss");
        note.SetActive(false);
        manager.notification = notification;

        // The inspector's dialog is in the scene, closed, so closing it before the first selection works.
        var inspector = manager.GetComponent<UISelectableObject>();
        // The dialog comes from a Resources prefab, not from code. A missing resource would leave
        // nothing to instantiate.
        inspector.dialog = (GameObject)UnityEngine.Object.Instantiate(Resources.Load("UI/Prefabs/SelectedObjectDialog"));
        // Passing false keeps the prefab's own local layout when it is placed under the canvas.
        inspector.dialog.transform.SetParent(ui.transform, false);
        inspector.dialog.SetActive(false);
        // These paths must exist inside the prefab. Transform.Find returns null for a missing
        // path, and the next member access would then throw.
        inspector.txtTitle = inspector.dialog.transform.Find("MainWindow/Heading/Title").GetComponent<Text>();
        inspector.BtnContainer = inspector.dialog.transform.Find("MainWindow/TabButtons").gameObject;
        inspector.TabContainer = inspector.dialog.transform.Find("MainWindow/Tabs").gameObject;

        var buttons = ui.GetComponent<UIButtons>();
        buttons.cameraMove = camera.GetComponent<CameraMove>();
        buttons.cameraZoom = camera.GetComponent<CameraZoom>();
        // Some panels are stored as objects on UIButtons. Staff, Tileset, Queues and Reports are
        // not stored; BuildToolbar finds them by type and BuildReportCharts finds Reports by name.
        buttons.objectsModal = Panel<UIModal_Objects>(ui, "Objects").gameObject;
        Panel<UIModal_Staff>(ui, "Staff");
        Panel<UIModal_Tileset>(ui, "Tileset");
        Panel<UIModal_Queues>(ui, "Queues");
        Panel<UIModal_Reports>(ui, "Reports");
        buttons.rwyupgradesModal = Panel<UIModal_RunwayUpgrades>(ui, "Runway Upgrades");
        buttons.zonesModal = Panel<UIModal_Zones>(ui, "Zones");
        // Passing true includes inactive objects in the search, and it returns the first
        // UIGlobalSettings found under the canvas: the Preferences object from BuildSettings.
        ui.GetComponentInChildren<UIGlobalSettings>(true).zonesController = buttons.zonesModal;
        var utilities = Panel<UIModal_Utilities>(ui, "Utilities");
        // The Underground toggle's object, not the Toggle component, is handed to the utilities
        // panel.
        utilities.toggleUnderground = Widget<Toggle>(utilities.gameObject, "Underground").gameObject;
        buttons.utilitiesModal = utilities.gameObject;
        manager.utilityController = utilities;

        // The tutorial, with its steps off until it turns them on one by one. It starts before the
        // game, which may set its step from a save, as the project's script execution order has it.
        EngineLoop.executionOrder[typeof(SimAirportTutorial)] = -1;
        var tutorialObject = Child(ui, "Tutorial", typeof(RectTransform), typeof(SimAirportTutorial));
        var tutorial = tutorialObject.GetComponent<SimAirportTutorial>();
        tutorial.Heading = Widget<Text>(tutorialObject, "Heading");
        tutorial.Body = Widget<Text>(tutorialObject, "Body");
        tutorial.NextBtn = Widget<Button>(tutorialObject, "Next");
        // The Next and Previous buttons call the tutorial's own step methods, so the tutorial does
        // the paging itself.
        tutorial.NextBtn.onClick.AddListener(tutorial.NextStep);
        tutorial.PrevBtn = Widget<Button>(tutorialObject, "Previous");
        tutorial.PrevBtn.onClick.AddListener(tutorial.PrevStep);
        // Each pair is a heading and then a body. Each pair becomes its own TutorialStep on the
        // tutorial object, added in array order and disabled.
        foreach (var page in new[] {
            new[] { "Welcome", "Build an airport that passengers and airlines want to use." },
            new[] { "Terminal", "Lay a foundation and floors, then zone Ticketing and Security." },
            new[] { "Flights", "Add a runway and a gate, then accept flights from the airlines." } }) {
            var step = tutorialObject.AddComponent<TutorialStep>();
            step.Heading = page[0];
            step.Body = page[1];
            step.enabled = false;
        }
        buttons.tutorial = tutorialObject;

        // The clock's speed buttons call the toolbar's handlers, as the scene wires them.
        var timer = ui.GetComponentInChildren<GameTimer>(true);
        // The toolbar handlers are wired to the buttons here, once UIButtons is known. The clock
        // only holds the buttons.
        timer.btnGameSpeed0.onClick.AddListener(buttons.Pause);
        timer.btnGameSpeed1.onClick.AddListener(buttons.Speed1);
        timer.btnGameSpeed2.onClick.AddListener(buttons.Speed2);
        timer.btnGameSpeed3.onClick.AddListener(buttons.Speed3);
        BuildFinancePanels(ui);

        // The queue editor's desk settings: how a desk picks from its queues.
        var queueSettings = Child(ui, "Queue Manager Settings", typeof(RectTransform));
        queueSettings.SetActive(false);
        var modes = Widget<Dropdown>(queueSettings, "Mode");
        // Assigning the list replaces any existing options, so index 0 is FIFO and index 1 is
        // Priority.
        modes.options = new List<Dropdown.OptionData> { new Dropdown.OptionData("FIFO"), new Dropdown.OptionData("Priority") };
        // The dialog component is added after its dropdown exists. The settings object is already
        // closed, so its wake-up is deferred.
        queueSettings.AddComponent<QueueManagerSettingsDialog>();
        manager.GetComponent<QueuesMouseController>().managerSettingsDialog = queueSettings;
        // BuildReportCharts runs after the Reports panel is made above, and BuildToolbar runs last
        // because it needs the Research panel from BuildResearchPanel.
        BuildHangarMenu(ui);
        BuildAirlinesView(ui);
        BuildScheduleEditor(ui);
        BuildFlightStatus(ui);
        BuildResearchPanel(ui);
        BuildReportCharts(ui);
        BuildToolbar(ui);
    }

    /// <summary>The toolbar's buttons, one for each build and management panel, each opening its panel.</summary>
    static void BuildToolbar(GameObject ui)
    {
        // Covers eight panels, each found by type. Runway Upgrades gets no toolbar button here.
        var toolbar = Child(ui, "Toolbar", typeof(RectTransform));
        foreach (var type in new[] { typeof(UIModal_Objects), typeof(UIModal_Tileset), typeof(UIModal_Zones), typeof(UIModal_Utilities),
            typeof(UIModal_Staff), typeof(UIModal_Queues), typeof(UIModal_Reports), typeof(UIModal_Research) }) {
            // Passing true finds the panels although they are closed. A type with no panel would
            // give null and make panel.name throw.
            var panel = (UIModal)ui.GetComponentInChildren(type, true);
            // The button is named after the panel's object, for example "Objects", and opens it
            // through ShowModal.
            Widget<Button>(toolbar, panel.name).onClick.AddListener(panel.ShowModal);
        }
    }

    /// <summary>An active template kept under an object that is never shown, as the scene keeps its prefabs.</summary>
    static GameObject Template(string holder, string name, params Type[] components)
    {
        // The holder is not registered with Root, so Build never activates it. The returned child
        // stays active itself and is off only through its holder, so copies of it made with
        // Instantiate start active.
        var assets = new GameObject(holder);
        assets.SetActive(false);
        return Child(assets, name, components);
    }

    /// <summary>
    /// The airlines list (key U), closed, with the detail view of one airline inside it: its terms,
    /// fleet and offers, each offer with its accept button, and the accept-all button.
    /// </summary>
    static void BuildAirlinesView(GameObject ui)
    {
        var panel = Child(ui, "Airlines", typeof(RectTransform));
        panel.SetActive(false);
        // The view component is added after the panel is closed, so its wake-up waits until the
        // panel is opened.
        var view = panel.AddComponent<UIAirlinesView>();
        view.EntryContainer = Child(panel, "Entries", typeof(RectTransform));
        view.EntryPrefab = Template("Airlines Prefabs", "Airline", typeof(RectTransform), typeof(Image), typeof(Button), typeof(HoverTooltip));
        // Four text columns, one child each, on every airline entry template.
        foreach (var column in new[] { "Name", "Accepted", "Offers", "Interest" }) Widget<Text>(view.EntryPrefab, column);

        var details = Child(panel, "Airline Details", typeof(RectTransform));
        details.SetActive(false);
        var detail = details.AddComponent<UIAirlineDetailView>();
        Widget<Text>(details, "Name");
        // The detail view points back to the list, and the list points to the detail view at the
        // end, so each can reach the other.
        detail.IndexView = view;
        detail.KVEntriesContainer = Child(details, "Terms", typeof(RectTransform));
        detail.KVEntry_Prefab = Template("Airline Details Prefabs", "Term", typeof(RectTransform));
        Widget<Text>(detail.KVEntry_Prefab, "Key");
        Widget<Text>(detail.KVEntry_Prefab, "Value");
        detail.FleetContainer = Child(details, "Fleet", typeof(RectTransform));
        detail.DailyFlightsContainer = Child(details, "Offers", typeof(RectTransform));
        detail.DailyFlightEntry_Prefab = Template("Airline Details Prefabs", "Offer", typeof(RectTransform));
        Widget<Text>(detail.DailyFlightEntry_Prefab, "Aircraft");
        Widget<Text>(detail.DailyFlightEntry_Prefab, "Time Block");
        // Each offer template gets an Accept button with a Text child.
        Widget<Text>(Widget<Button>(detail.DailyFlightEntry_Prefab, "Accept").gameObject, "Text");
        detail.AddAllBtn = Widget<Button>(details, "Accept All");
        Widget<Text>(detail.AddAllBtn.gameObject, "Text");
        view.DetailViewer = detail;
        ui.GetComponent<UIButtons>().airlinesMenu = panel;
    }

    /// <summary>
    /// The master schedule (key I), closed: a scrolling timeline with a row per gate, the gate
    /// headings in a header row kept in view, and the box that confirms a cancellation.
    /// </summary>
    static void BuildScheduleEditor(GameObject ui)
    {
        var panel = Child(ui, "Flight Schedule", typeof(RectTransform));
        panel.SetActive(false);
        var editor = panel.AddComponent<UIMasterScheduleEditor>();
        editor.scrollRect = Widget<ScrollRect>(panel, "Scroll View");
        // The scroll content sits under Scroll View, then Viewport, then Content. The rows and the
        // header are both built under Content.
        var content = Child(Child(editor.scrollRect.gameObject, "Viewport", typeof(RectTransform)), "Content", typeof(RectTransform));
        editor.RowContainer = Child(content, "Rows", typeof(RectTransform));
        editor.HeaderRow = Child(Child(content, "Header", typeof(RectTransform)), "Header Row", typeof(RectTransform));
        editor.gateHeadingContainer = Child(editor.HeaderRow, "Gates", typeof(RectTransform));
        editor.Row_Prefab = Template("Flight Schedule Prefabs", "Row", typeof(RectTransform), typeof(UIMasterScheduleRow));
        // The row template is 3000 by 40 units.
        editor.Row_Prefab.GetComponent<RectTransform>().sizeDelta = new Vector2(3000, 40);

        editor.Cancellation_ConfirmBox = Child(panel, "Confirm Cancellation", typeof(RectTransform));
        editor.Cancellation_Text = Widget<TMPro.TextMeshProUGUI>(editor.Cancellation_ConfirmBox, "Text");
        editor.Cancellation_ConfirmBtn = Widget<Button>(editor.Cancellation_ConfirmBox, "Confirm");
        editor.Cancellation_DoNotConfirmBtn = Widget<Button>(editor.Cancellation_ConfirmBox, "Keep");
        // The confirm box is closed after its children are made. Child works the same under an
        // inactive parent.
        editor.Cancellation_ConfirmBox.SetActive(false);
        ui.GetComponent<UIButtons>().flightScheduleEditor = panel;
    }

    /// <summary>The flight status board (key E), closed: a line per flight of today.</summary>
    static void BuildFlightStatus(GameObject ui)
    {
        var panel = Child(ui, "Flight Status", typeof(RectTransform));
        panel.SetActive(false);
        var board = panel.AddComponent<UIFlightStatus>();
        board.EntryContainer = Child(panel, "Flights", typeof(RectTransform));
        board.EntryPrefab = Template("Flight Status Prefabs", "Flight", typeof(RectTransform));
        // Three text columns, one child each, on every flight line template.
        foreach (var column in new[] { "Flight", "Times", "Status" }) Widget<Text>(board.EntryPrefab, column);
        ui.GetComponent<UIButtons>().flightStatusDialog = panel;
    }

    /// <summary>The research panel, closed until opened as the other build menus are.</summary>
    static void BuildResearchPanel(GameObject ui)
    {
        // The panel is found by type in BuildToolbar, which gives it its button.
        Panel<UIModal_Research>(ui, "Research");
    }

    /// <summary>
    /// The cash-flow and passenger-outcome charts, closed, inside the reports panel, with the
    /// panel's buttons that show them.
    /// </summary>
    static void BuildReportCharts(GameObject ui)
    {
        // Transform.Find with a bare name searches only the canvas's direct children. That matches
        // the Reports panel Panel made under the canvas.
        var reports = ui.transform.Find("Reports").gameObject;
        var cashflow = Child(reports, "Cash Flow Chart", typeof(RectTransform), typeof(UI_Reports_Cashflow));
        // Both charts start closed. Only their buttons below open them, and nothing here closes
        // them again.
        cashflow.SetActive(false);
        Child(cashflow, "Income", typeof(RectTransform), typeof(WMG_Pie_Graph));
        Child(cashflow, "Expenses", typeof(RectTransform), typeof(WMG_Pie_Graph));
        var outcomes = Child(reports, "Passenger Outcomes Chart", typeof(RectTransform), typeof(UI_Reports_PassengerOutcomes));
        outcomes.SetActive(false);
        Child(outcomes, "Departures", typeof(RectTransform), typeof(WMG_Pie_Graph));

        var showCashflow = Widget<Button>(reports, "Cash Flow");
        Widget<Text>(showCashflow.gameObject, "Text").text = "Cash Flow";
        // The lambdas capture the chart objects, so a click opens the exact objects made here.
        showCashflow.onClick.AddListener(() => cashflow.SetActive(true));
        var showOutcomes = Widget<Button>(reports, "Passenger Outcomes");
        Widget<Text>(showOutcomes.gameObject, "Text").text = "Passenger Outcomes";
        showOutcomes.onClick.AddListener(() => outcomes.SetActive(true));
    }

    /// <summary>The hangar's vehicle dialog, closed: five slot rows (number, name, action button) and the buy submenu.</summary>
    static void BuildHangarMenu(GameObject ui)
    {
        // The panel and its submenu each carry their own Canvas component.
        var panel = Child(ui, "Hangar Menu", typeof(RectTransform), typeof(Canvas));
        panel.SetActive(false);
        var menu = panel.AddComponent<HangarMenu>();
        menu.title = Widget<Text>(panel, "Title");
        menu.submenu = Child(panel, "Submenu", typeof(RectTransform), typeof(Canvas));
        menu.submenuTitle = Widget<Text>(menu.submenu, "Title");
        menu.submenuButtons = Child(menu.submenu, "Buttons", typeof(RectTransform));
        menu.slots = Child(panel, "Slots", typeof(RectTransform));
        // Five rows: i from 0 to 4 gives "Slot 1" to "Slot 5", each with its Number text set to
        // the same 1 to 5.
        for (int i = 0; i < 5; i++) {
            var row = Child(menu.slots, "Slot " + (i + 1), typeof(RectTransform));
            Widget<Text>(row, "Number").text = (i + 1).ToString();
            Widget<Text>(row, "Name");
            Widget<Text>(Widget<Button>(row, "Action").gameObject, "Text");
        }
        // The hangar's button template has no UIModalButton, unlike the templates made by Panel.
        menu.prefabButton = Template("Hangar Menu Prefabs", "Button", typeof(RectTransform), typeof(Image), typeof(Button));
        Widget<Text>(menu.prefabButton, "Text");
    }

    /// <summary>The bank-loan and pricing panels, closed until the player opens them.</summary>
    static void BuildFinancePanels(GameObject ui)
    {
        // The loan and pricing panels are not wired to UIButtons here.
        var bank = Child(ui, "Bank Loans", typeof(RectTransform));
        bank.SetActive(false);
        var loans = bank.AddComponent<UIBankLoans>();
        loans.CurrentBankLoan = Widget<Text>(bank, "Current Loan");
        loans.CurrentBankInterest = Widget<Text>(bank, "Current Interest");
        loans.CurrentMaxLoan = Widget<Text>(bank, "Max Loan");
        loans.IncreaseLoan = Widget<Button>(bank, "Increase");
        // Both loan buttons carry a HoverTooltip on the button's own object.
        loans.IncreaseLoan.gameObject.AddComponent<HoverTooltip>();
        loans.DecreaseLoan = Widget<Button>(bank, "Decrease");
        loans.DecreaseLoan.gameObject.AddComponent<HoverTooltip>();

        var prices = Child(ui, "Pricing", typeof(RectTransform));
        prices.SetActive(false);
        var pricing = prices.AddComponent<UIPricing>();
        pricing.RunwayUsage = Widget<Slider>(prices, "Runway Usage");
        // A new Slider's minimum stays at 0, so runway usage runs from 0 to 3000 and terminal
        // usage from 0 to 150.
        pricing.RunwayUsage.maxValue = 3000;
        pricing.RunwayUsage_Amount = Widget<Text>(prices, "Runway Usage Amount");
        pricing.TerminalUsage = Widget<Slider>(prices, "Terminal Usage");
        pricing.TerminalUsage.maxValue = 150;
        pricing.TerminalUsage_Amount = Widget<Text>(prices, "Terminal Usage Amount");
        pricing.SaveBtn = Widget<Button>(prices, "Save");
        pricing.SaveBtn.gameObject.AddComponent<HoverTooltip>();
        Widget<Text>(pricing.SaveBtn.gameObject, "Text");
    }

    /// <summary>
    /// The setting widgets are made as direct children of the canvas, not of the Preferences
    /// object. The Preferences object is left active, while the new-game and graphics dialogs are
    /// closed.
    /// </summary>
    static void BuildSettings(GameObject ui, Game game, GameObject camera)
    {
        var settings = Child(ui, "Preferences", typeof(RectTransform), typeof(UIGlobalSettings)).GetComponent<UIGlobalSettings>();
        settings.zoomController = camera.GetComponent<CameraZoom>();
        settings.moveController = camera.GetComponent<CameraMove>();
        settings.ZoomCentering = Widget<Dropdown>(ui, "Zoom Centering");
        settings.CameraZoomSpeed = Widget<Slider>(ui, "Zoom Speed");
        // Zoom speed runs from the slider's default minimum of 0 up to 4.
        settings.CameraZoomSpeed.maxValue = 4;
        settings.CameraPanSpeed = Widget<Slider>(ui, "Pan Speed");
        settings.EdgeScrolling = Widget<Switch>(ui, "Edge Scrolling");
        settings.EdgeScrolling.isOn = true;
        settings.ZoneOverlays = Widget<Switch>(ui, "Zone Overlays");
        settings.ZoneOverlays.isOn = true;
        settings.GameVolume = Widget<Slider>(ui, "Game Volume");
        settings.GameVolume.maxValue = 100;
        settings.CrowdVolume = Widget<Slider>(ui, "Crowd Volume");
        settings.CrowdVolume.maxValue = 100;
        settings.Autosave = Widget<Switch>(ui, "Autosave");
        settings.AutosaveInterval = Widget<Dropdown>(ui, "Autosave Interval");
        settings.InstantBuild = Widget<Switch>(ui, "Instant Build");
        settings.DebugView = Widget<Dropdown>(ui, "Debug View");
        game.globalGameSettings = settings;

        var newGame = Child(ui, "New Game", typeof(RectTransform), typeof(UINewGame)).GetComponent<UINewGame>();
        var modes = Widget<Dropdown>(ui, "Game Mode");
        // AddOptions appends to the dropdown's list in the order given.
        modes.AddOptions(new List<string> { "Sandbox", "Normal" });
        newGame.GameMode_Dropdown = modes.gameObject;
        var sizes = Widget<Dropdown>(ui, "Map Size");
        sizes.AddOptions(new List<string> { "Medium", "Large", "Extra Large" });
        newGame.MapSize_Dropdown = sizes.gameObject;
        newGame.Weather_Toggle = Widget<Switch>(ui, "Weather").gameObject;
        newGame.Events_Toggle = Widget<Switch>(ui, "Events").gameObject;
        newGame.Tutorial_Toggle = Widget<Switch>(ui, "Tutorial").gameObject;
        newGame.CleanSlateStart_Toggle = Widget<Switch>(ui, "Clean Slate").gameObject;
        // The dialog is closed after its widgets are linked, and stays closed until the game
        // menu's New Game button opens it.
        newGame.gameObject.SetActive(false);
        game.newGameDialog = newGame;

        var video = Child(ui, "Graphics", typeof(RectTransform), typeof(UIGraphicsSettings)).GetComponent<UIGraphicsSettings>();
        video.fullScreen = Widget<Switch>(ui, "Full Screen");
        video.vsync = Widget<Switch>(ui, "VSync");
        video.resolutionDropdown = Widget<Dropdown>(ui, "Resolution");
        video.qualityDropdown = Widget<Dropdown>(ui, "Quality");
        video.UIScale = Widget<Dropdown>(ui, "UI Scale");
        // The Keep and Revert buttons get no listeners here. The countdown text is added after the
        // box is closed, which Child allows.
        video.confirmationBox = Child(ui, "Confirm Resolution", typeof(RectTransform));
        Widget<Button>(video.confirmationBox, "Keep");
        Widget<Button>(video.confirmationBox, "Revert");
        video.confirmationBox.SetActive(false);
        video.text = Widget<TMPro.TextMeshProUGUI>(video.confirmationBox, "Countdown");
        game.videoSettingsDialog = video;
    }

    /// <summary>
    /// The weather: the rain emitter, with its splashes, under a container that Weather_Precipitation
    /// switches off at its start, and the lightning's light beside it.
    /// </summary>
    static void BuildWeather(Game game)
    {
        // Weather is a root of its own and so is activated by Build, after Wind.
        var weather = Root("Weather", typeof(Weather_Precipitation)).GetComponent<Weather_Precipitation>();
        // The Precipitation container has no components of its own. It holds the rain emitter and
        // the splash emitter under it.
        var rain = Child(Child(weather.gameObject, "Precipitation"), "Rain", typeof(ParticleSystem));
        weather.RainSplashPS = Child(rain, "Rain Splash", typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        weather.LightningLight = Child(weather.gameObject, "Lightning", typeof(SFLight), typeof(Lightning)).GetComponent<Lightning>();
        // Game and the weather share the same Lightning instance.
        game.Weather_Lightning = weather.LightningLight;
    }

    /// <summary>
    /// The game menu, closed, with its toolbar button: save and load, the airport status, and the
    /// buttons to the new-game, settings and graphics dialogs and to quit.
    /// </summary>
    static void BuildGameMenu(GameObject ui, Game game)
    {
        var buttons = ui.GetComponent<UIButtons>();
        var menu = Child(ui, "Game Menu", typeof(RectTransform));
        menu.SetActive(false);
        var saves = menu.AddComponent<UISaveGameMenu>();
        saves.SaveGameList_ScrollView = Child(menu, "Saved Games", typeof(RectTransform));
        saves.SaveGameList_PrefabButton = Template("Game Menu Prefabs", "Saved Game", typeof(RectTransform), typeof(Image), typeof(Button));
        Widget<Text>(saves.SaveGameList_PrefabButton, "Name");
        Widget<Text>(saves.SaveGameList_PrefabButton, "Date");
        saves.TextInput = Widget<InputField>(menu, "Save Name").gameObject;
        saves.PreviewImage = Widget<Image>(menu, "Preview").gameObject;
        // A lambda wraps the call because SaveGameAs takes a parameter that may be omitted, and a
        // method with such a parameter does not convert directly to the no-argument listener that
        // AddListener takes. The overwrite button passes true instead.
        Widget<Button>(menu, "Save").onClick.AddListener(() => saves.SaveGameAs());
        Widget<Button>(menu, "Load").onClick.AddListener(saves.LoadSelectedGame);
        saves.ConfirmOverwriteScreen = Child(menu, "Confirm Overwrite", typeof(RectTransform));
        Widget<Button>(saves.ConfirmOverwriteScreen, "Overwrite").onClick.AddListener(() => saves.SaveGameAs(true));
        // Cancel only hides the overwrite screen and leaves the menu open.
        Widget<Button>(saves.ConfirmOverwriteScreen, "Cancel").onClick.AddListener(() => saves.ConfirmOverwriteScreen.SetActive(false));
        saves.SavingNotify = Child(menu, "Saving", typeof(RectTransform), typeof(CanvasGroup));
        Widget<Text>(saves.SavingNotify, "Text");

        var status = Child(menu, "Airport Status", typeof(RectTransform));
        status.SetActive(false);
        var requirements = status.AddComponent<GameSettingsDialog>();
        requirements.AirportRequirementsHeading = Widget<Text>(status, "Heading");
        requirements.AirportRequirements = Widget<Text>(status, "Requirements");
        Widget<Button>(status, "Close").onClick.AddListener(() => status.SetActive(false));
        // The Status and Close buttons open and close the status box directly, without going
        // through UIButtons.
        Widget<Button>(menu, "Status").onClick.AddListener(() => status.SetActive(true));

        // These lambdas read Game's dialog fields when clicked, so they use the dialogs
        // BuildSettings stored.
        Widget<Button>(menu, "New Game").onClick.AddListener(() => game.newGameDialog.gameObject.SetActive(true));
        Widget<Button>(menu, "Settings").onClick.AddListener(() => game.globalGameSettings.gameObject.SetActive(true));
        Widget<Button>(menu, "Graphics").onClick.AddListener(() => game.videoSettingsDialog.gameObject.SetActive(true));
        Widget<Button>(menu, "Quit").onClick.AddListener(buttons.OnQuit);
        buttons.gameMenu = menu;
        // The menu's toggle button sits on the canvas, outside the closed menu, so it can be seen
        // and used while the menu is shut.
        Widget<Button>(ui, "Menu").onClick.AddListener(buttons.Toggle_GameMenu);
    }

    /// <summary>The right-click menu: its panel is made on the UI canvas at its start, a button for each item.</summary>
    static void BuildContextMenu(GameObject ui)
    {
        var menu = Child(ui, "Context Menu", typeof(RectTransform), typeof(ContextMenuGame)).GetComponent<ContextMenuGame>();
        menu.canvas = ui.GetComponent<Canvas>();
        // Template makes a new holder on each call, so the panel and item templates sit under two
        // separate holders with the same name.
        menu.prefabPanel = Template("Context Menu Prefabs", "Panel", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        menu.prefabButton = Template("Context Menu Prefabs", "Item", typeof(RectTransform), typeof(Button)).GetComponent<Button>();
        Widget<Text>(menu.prefabButton.gameObject, "Text");
    }

    /// <summary>The to-do list, closed, with its toolbar button.</summary>
    static void BuildTodoList(GameObject ui, Game game)
    {
        var buttons = ui.GetComponent<UIButtons>();
        var panel = Child(ui, "To-do List", typeof(RectTransform), typeof(TodoList));
        panel.SetActive(false);
        buttons.todoList = panel;
        // Game holds the list's component while UIButtons holds its object, both pointing at the
        // same panel.
        game.todoList = panel.GetComponent<TodoList>();
        Widget<Button>(ui, "To-do").onClick.AddListener(buttons.Toggle_TodoList);
    }

    /// <summary>
    /// The texts of the UI that are showing, one line each, since nothing is drawn; rich-text tags
    /// are left out, as the text would show them.
    /// </summary>
    public static IEnumerable<string> VisibleTexts()
    {
        // FindObjectsOfType skips inactive objects, and isActiveAndEnabled also drops disabled
        // Text components. Empty texts are skipped.
        foreach (var text in UnityEngine.Object.FindObjectsOfType<Text>()) {
            if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
                yield return text.name + ": " + System.Text.RegularExpressions.Regex.Replace(text.text, "<[^>]*>", "").Replace("\n", " ");
        }
    }
}
