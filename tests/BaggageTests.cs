using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Conveyors drawn in the utilities panel, built by workmen, joining desks, routing stations and
/// carousels, and bags carried along them.
/// </summary>
public class BaggageTests
{
    /// <summary>Runs frames, ten at a time, until done or out of frames.</summary>
    static bool RunUntil(Func<bool> done, int maxFrames = 1500)
    {
        for (int frames = 0; frames < maxFrames && !done(); frames += 10) EngineLoop.RunFrames(10);
        return done();
    }


    static T Place<T>(string path, int x, int y) where T : Component
    {
        return Util.AddObjectProcedurally(path, new Vector3(x, y), PlaceableObject.Orientation.Front).GetComponent<T>();
    }

    /// <summary>
    /// What the utilities panel does for a click on one of its buttons and a mouse drag from one
    /// tile to another: its Update hands the dragged tiles to Draw on release. Gives the project
    /// queued, if any.
    /// </summary>
    static ConstructionProject DrawAsPlayer(string button, Vector2 from, Vector2 to)
    {
        var panel = GameObject.Find("UI").GetComponentInChildren<UIModal_Utilities>(true);
        panel.ShowModal();
        EngineLoop.RunFrame();
        panel._buttons.First(b => b.name == button).onClick.Invoke();
        var indicator = Game.current._PlacementIndicator;
        indicator.SetDragStart(from);
        indicator.SetDragEnd(to);
        var positions = indicator.CoveredGameCoords();
        indicator.SetDrag(false);
        int before = Game.current.ConstructionProjects.Count;
        typeof(UIModal_Utilities).GetMethod("Draw", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { positions });
        return Game.current.ConstructionProjects.Count > before ? Game.current.ConstructionProjects.Last() : null;
    }

    [Fact]
    public void ABeltDrawnFromAStationToACarouselIsBuiltAndCarriesArrivingBagsToIt()
    {
        // The default game, with the settings' instant build, once its baggage claim hall is built.
        var game = Start.NewGame();
        game.globalGameSettings.InstantBuild.isOn = true;
        game.timer.SetSpeed(10, 3);
        var hall = Enumerable.Range(14, 11).SelectMany(x => Enumerable.Range(26, 4).Select(y => new Vector2(x, y))).ToList();
        Assert.True(RunUntil(() => hall.All(v => game.Map().IsProperty(Cell.Property.Indoors, v)
            && !game.Map().IsProperty(Cell.Property.PendingConstruction, v)), 3000));

        // In the baggage claim hall: the station's producer end is right of it, the carousel's
        // consumer end above its top-left corner.
        var station = Place<LuggageRoutingStation>("Placeable/Luggage Routing Station", 14, 28);
        var carousel = Place<BaggageCarousel>("Placeable/行李传送带", 20, 26);
        Assert.Equal(new Vector2(16, 29), station.connection.producer.position);
        Assert.Equal(new Vector2(20, 29), carousel.connection.consumer.position);

        var project = DrawAsPlayer("Conveyor Belt", new Vector2(16, 29), new Vector2(20, 29));
        Assert.NotNull(project);
        Assert.True(UndergroundLayer.isActive);
        Assert.True(game.Map().IsProperty(Cell.Property.PendingUndergroundConstruction, new Vector2(18, 29)));
        Assert.False(station.connection.producer.isActive);

        Assert.True(RunUntil(() => project.isFinished));
        Assert.Equal(5, game.c2.VectorList.Count);
        Assert.True(station.connection.producer.isActive);
        Assert.True(carousel.connection.consumer.isActive);
        Assert.Contains(carousel.gameObject, station.connection.AllConnectedConsumers());

        // What the luggage car's unloading does with each bag it takes off the car at the station.
        var bag = ObjectPool.current.Fetch<Luggage>("无可放置处/包裹", true, l => l.state = Luggage.State.AgentArrival);
        bag.transform.position = new Vector3(17, 31);
        bag.renderer.enabled = true;
        bag.StartConveyor(station.connection.producer, carousel.connection.consumer);
        bag.mm.resetPosition = true;
        Assert.Equal(Luggage.State.MoveToCarousel, bag.state);
        EngineLoop.RunFrames(3);
        Assert.Equal(29, game.WorldToGameCoords(bag.transform.position).y);

        Assert.True(RunUntil(() => bag.state != Luggage.State.MoveToCarousel, 300));
        Assert.Equal(Luggage.State.ReadyCarousel, bag.state);
        Assert.Contains(bag, carousel.bags);
        Assert.Same(carousel.transform, bag.transform.parent);
        Assert.Equal(0, game.TodaysReportData().LuggageLost);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void ABagCheckedAtADeskWhoseStationCannotSendBagsOutWaitsAtTheDesk()
    {
        Start.CleanSlateWithWorkmen();
        var desk = Place<TicketingDesk>("Placeable/Ticketing Desk", 40, 40);
        var station = Place<LuggageRoutingStation>("Placeable/Luggage Routing Station", 44, 41);
        Assert.Equal(new Vector2(41, 42), desk.connection.producer.position);
        Assert.Equal(new Vector2(43, 42), station.connection.consumer.position);

        var project = DrawAsPlayer("Conveyor Belt", new Vector2(41, 42), new Vector2(43, 42));
        Assert.True(RunUntil(() => project.isFinished));
        Assert.True(desk.connection.producer.isActive);
        Assert.Contains(station.gameObject, desk.connection.AllConnectedConsumers());
        // Out in the open, with no road beside it and no luggage car, the station can't send bags on.
        Assert.False(station.OutdoorConsumerCapable());

        // What the desk's weighing does with a passenger's bag.
        var bag = ObjectPool.current.Fetch<Luggage>("无可放置处/包裹", true, l => l.state = Luggage.State.AgentDeparture);
        bag.Check(desk.connection);
        Assert.Null(bag.mm);
        Assert.Equal(Luggage.State.Checked, bag.state);
        Assert.Same(desk.connection, bag.destination);
        Assert.False(bag.renderer.enabled);
        Assert.Equal(0, Debug.exceptionCount);
    }

    [Fact]
    public void ABeltMayNotJoinADeskStraightToACarousel()
    {
        var game = Start.NewGame();
        var desk = Place<TicketingDesk>("Placeable/Ticketing Desk", 100, 20);
        var carousel = Place<BaggageCarousel>("Placeable/行李传送带", 106, 19);
        Assert.Equal(new Vector2(106, 22), carousel.connection.consumer.position);

        Assert.Null(DrawAsPlayer("Conveyor Belt", new Vector2(101, 22), new Vector2(106, 22)));
        Assert.Empty(game.c2.VectorList);
        // Short of the carousel the belt is a desk's belt with no end yet.
        Assert.NotNull(DrawAsPlayer("Conveyor Belt", new Vector2(101, 22), new Vector2(104, 22)));
        Assert.False(game.Map().IsProperty(Cell.Property.PendingUndergroundConstruction, new Vector2(106, 22)));
    }

    [Fact]
    public void RemovingABeltCutsTheDeskOffItsStation()
    {
        var game = Start.CleanSlateWithWorkmen();
        var desk = Place<TicketingDesk>("Placeable/Ticketing Desk", 40, 40);
        var station = Place<LuggageRoutingStation>("Placeable/Luggage Routing Station", 46, 41);
        var project = DrawAsPlayer("Conveyor Belt", new Vector2(41, 42), new Vector2(45, 42));
        Assert.True(RunUntil(() => project.isFinished));
        Assert.True(desk.connection.producer.isActive);

        var removal = DrawAsPlayer("Remove Conveyor", new Vector2(43, 42), new Vector2(43, 42));
        Assert.NotNull(removal);
        Assert.True(RunUntil(() => removal.isFinished));
        Assert.DoesNotContain(new Vector2(43, 42), game.c2.VectorList);
        Assert.Equal(4, game.c2.VectorList.Count);
        Assert.False(desk.connection.producer.isActive);
        Assert.False(station.connection.consumer.isActive);
        Assert.Equal(0, Debug.exceptionCount);
    }
}
