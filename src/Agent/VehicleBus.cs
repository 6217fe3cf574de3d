namespace Agent
{
    /// <summary>
    /// Passenger bus ("Vehicles/Passenger Bus"); unlike a car it keeps taking waiting passengers at
    /// the pickup zone while it has free seats.
    /// </summary>
    public class VehicleBus : Vehicle
    {
    }
}
