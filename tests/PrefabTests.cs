using UnityEngine;
using Xunit;

public class PrefabTests
{
    [Fact]
    public void PooledAgentsHaveTheComponentsTheirClassesNeed()
    {
        Start.NewGame();
        var pool = ObjectPool.current;

        var passenger = pool.Fetch<Agent.Passenger>("Staff/Passenger", false);
        Assert.Equal("Staff/Passenger", passenger.GetComponent<Prefab>().path);
        Assert.NotNull(passenger.needs);
        Assert.NotNull(passenger.satisfaction);
        Assert.NotNull(passenger.mm);
        Assert.NotNull(passenger.SMR);

        var bus = pool.Fetch<Agent.Vehicle>("Vehicles/Passenger Bus", false);
        Assert.Equal("Vehicles/Passenger Bus", bus.GetComponent<Prefab>().path);
        Assert.NotNull(bus.vm);
        Assert.Same(bus.vm, bus.mm);
        Assert.NotNull(bus.SMR);

        var aircraft = pool.Fetch<Agent.Aircraft>("Vehicles/Aircraft/比奇飞机1900", false);
        Assert.NotNull(aircraft.am);
        Assert.Same(aircraft.am, aircraft.mm);
        Assert.NotNull(aircraft.SMR);
        Assert.NotNull(aircraft.GetComponent<SpriteRenderer>());
        var placeable = aircraft.GetComponent<PlaceableObject>();
        Assert.NotNull(placeable.GetMarker("中心"));
        Assert.NotNull(placeable.GetMarker("边侧"));
        Assert.Equal(0, Debug.exceptionCount);
    }
}
