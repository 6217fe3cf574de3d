using Newtonsoft.Json;

/// <summary>
/// Kerbside zone where cars and buses collect arriving passengers; vehicles drive to the first one
/// found.
/// </summary>
[JsonObject(MemberSerialization.OptIn, IsReference = true)]
public class PickupsZone : Zone {
	public PickupsZone(ZoneType t) : base(t) {}
}
