using UnityEngine;

/// <summary>
/// Map-wide wind. The current vector eases toward a target over game time; the target changes
/// every game midnight and, now and then, on the hour. avgVector trails the current vector by
/// about a game hour, so runways do not swap their landing direction on every gust.
/// </summary>
public class Wind : MonoBehaviour
{
    /// <summary>
    /// Wind speed at which Intensity01 reaches 1. Above 0.3 it storms, above 0.7 landings need ILS.
    /// </summary>
    const float MAX_SPEED = 35f;
    /// <summary>
    /// Most the current vector moves toward the target in one game hour, so calm to a full storm
    /// takes about four and a half hours.
    /// </summary>
    const float CHANGE_PER_GAME_HOUR = 8f;
    /// <summary>
    /// Game seconds over which avgVector follows the current vector.
    /// </summary>
    const float AVERAGING_GAME_SECONDS = 3600f;
    /// <summary>
    /// Chance that the target changes on any game hour besides midnight.
    /// </summary>
    const float HOURLY_CHANGE_CHANCE = 0.25f;

    public static Wind instance { get { return Game.current.wind; } }

    public static Vector2 vector;
    public static Vector2 avgVector;

    public static float speed { get { return vector.magnitude; } }

    public static float Intensity01 { get { return Mathf.Clamp01(speed / MAX_SPEED); } }

    /// <summary>
    /// Where the wind is heading; saved with the averaged vector by WindSurrogate.
    /// </summary>
    public Vector2 target;

    void Awake() {
        Game.current.wind = this;
        // The statics outlive a scene reload, so a new game starts from a fresh wind. A load
        // overrides all three through WindSurrogate.
        target = NewTarget();
        vector = avgVector = target;
    }

    void Start() {
        GameTimer.instance.HourlyUpdates.Add(OnHour);
        GameTimer.instance.DailyMidnightUpdates.Add(OnMidnight);
    }

    void Update() {
        // secondsDelta is 0 while paused, so the wind holds still.
        float dt = GameTimer.secondsDelta;
        if (dt <= 0f) {
            return;
        }
        vector = Vector2.MoveTowards(vector, target, CHANGE_PER_GAME_HOUR * dt / 3600f);
        avgVector = Vector2.Lerp(avgVector, vector, Mathf.Clamp01(dt / AVERAGING_GAME_SECONDS));
    }

    void OnHour() {
        if (Random.value < HOURLY_CHANGE_CHANCE) {
            target = NewTarget();
        }
    }

    void OnMidnight() {
        target = NewTarget();
    }

    /// <summary>
    /// A random direction; the speed is skewed toward calm by cubing, so about one target in three
    /// is stormy (intensity above 0.3) and one in nine needs ILS (above 0.7).
    /// </summary>
    static Vector2 NewTarget() {
        float strength = MAX_SPEED * Mathf.Pow(Random.value, 3f);
        return Random.insideUnitCircle.normalized * strength;
    }
}
