using Newtonsoft.Json;

/// <summary>
/// Seating area served by cash registers; a register works only inside one that meets its
/// requirements, and takes as many customers as the zone has "Cafe Chair" objects.
/// </summary>
[JsonObject(MemberSerialization.OptIn, IsReference = true)]
public class CafeZone : Zone {
	public CafeZone(ZoneType t) : base(t) {}
}
