/*
 * Runs the in-game clock: each frame Update advances totalGameSeconds at secondsPerSecond, fires
 * the hourly, noon and midnight callback lists when their due times pass, redraws the clock text,
 * and sets sun direction, light color and a sound parameter from the hour. The static properties
 * read the instance that Awake stores in Game.current.timer, so they work only after Awake. Clock
 * readings add timeOfDayOffset to totalGameSeconds, while the due times compare against
 * totalGameSeconds alone. SetSpeed, driven by buttons and number keys, changes both the game-time
 * rate and Time.timeScale.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class GameTimer : MonoBehaviour {
    /// <summary>
    /// DEBUG DAYLIGHT ONLY overrides the day / night cycle
    /// to keep full daylight at all times
    /// </summary>
    public static bool DEBUG_DAYLIGHTONLY;
    /// <summary>
    /// DEBUG NIGHT ONLY does the same thing, but strictly at night
    /// </summary>
    public static bool DEBUG_NIGHTONLY;

    [NonSerialized]
    public double totalGameSeconds;
    [NonSerialized]
    public double totalRealTimeSeconds;

    /// <summary>
    /// Hours of the day: dusk is hour 18 and dawn hour 6, each lasting DAWN_DUSK_LENGTH hours.
    /// </summary>
    protected static int GET_DARK_TIME = 18;
    protected static int GET_LIGHT_TIME = 6;
    protected static int DAWN_DUSK_LENGTH = 1;

    [NonSerialized]
    public double next_hourly_update;
    [NonSerialized]
    public double next_daily_noon_update;
    [NonSerialized]
    public double next_daily_midnight_update;

    public Button btnGameSpeed3;
    public Button btnGameSpeed2;
    public Button btnGameSpeed1;
    public Button btnGameSpeed0;

    Text txt;

    /// <summary>
    /// 28800 s is 8 hours, so the clock starts on day 1 at 08:00.
    /// </summary>
    [NonSerialized]
    public double timeOfDayOffset = 28800.0f;
    /// <summary>
    /// Game seconds per real second; SetSpeed sets it to speed × 30, so it is 0 while paused.
    /// </summary>
    double secondsPerSecond = 30.0f;

    double _seconds;
    double _minutes;
    double hours;
    double days;

    [HideInInspector]
    public int speed;
    int previous_speed;
    int previous_btn;

    [HideInInspector]
    public int currentTimeStep;

    public static float TimeFactor = 0.015627898f;

    public static GameTimer instance {
        get { return Game.current.timer; }
    }

    public static float tick
    {
        get { return instance.speed * Time.deltaTime; }
    }

    public static float fixedTick
    {
        get { return instance.speed * Time.fixedDeltaTime; }
    }

    public static float secondsDelta
    {
        // Game seconds elapsed this frame, e.g. 120 × 0.016 ≈ 1.9 at speed 4.
        get { return (float)instance.secondsPerSecond * Time.deltaTime; }
    }

    public static int Speed {
        get { return instance.speed; }
    }

    /// <summary>
    /// The total game seconds based on Game Speed.
    /// </summary>
    public static int Second {
        get { return (int)(instance.totalGameSeconds + instance.timeOfDayOffset); }
    }

    public static int Minute {
        get { return (int)((instance.totalGameSeconds + instance.timeOfDayOffset)) / 60; }
    }

    public static int MinuteOfDay {
        get { return (int)(instance.totalGameSeconds + instance.timeOfDayOffset) % (24*60*60) / 60; }
    }

    public static int midnight_Minute {
        get { return Minute / 1440 * 1440; }
    }

    /// <summary>
    /// Integer, Number of full days passed
    /// </summary>
    public static int Day {
        // Starts at 1: Second 28800 gives Minute 480 and Day 1, and Day 2 begins when Minute
        // reaches 1440.
        get { return (Minute / 1440) + 1; }
    }

    public static int Tomorrow {
        get { return Day + 1; }
    }

    public static int MidnightForDay(int _day) {
        // Returns a count of minutes, not seconds, matching midnight_Minute.
        return 1440 * (_day - 1);
    }

    public static int CurrentTimeStep {
        get { return Mathf.FloorToInt(Second * TimeFactor); }
    }

    public static float FloatTimeStep {
        get { return Second * TimeFactor; }
    }

    public static float TimeStepsToRealSeconds(float steps) {
        // secondsPerSecond is 0 while paused, so this float division then gives infinity.
        return TimeStepsToGameSeconds(steps) / (float)instance.secondsPerSecond;
    }

    public static float TimeStepsToGameSeconds(float steps) {
        return steps * (1f / TimeFactor);
    }

    public static float GameToRealSeconds(float gs)
    {
        return gs / (float)instance.secondsPerSecond;
    }

    /// <summary>
    /// button_num 0 is the pause button and is not stored in previous_btn, so Space can restore the
    /// last running speed and button. The pressed button becomes non-interactable and the others
    /// interactable.
    /// </summary>
    public void SetSpeed(int n, int button_num) {
		previous_speed = speed;
        if (button_num != 0) {
            previous_btn = button_num;
        }
        speed = n;
        secondsPerSecond = n * 30.0f;
        Time.timeScale = ( n == 0 ) ? 0 : 1;
        // Toggle button interactability
        btnGameSpeed0.interactable = button_num != 0;
        btnGameSpeed1.interactable = button_num != 1;
        btnGameSpeed2.interactable = button_num != 2;
        btnGameSpeed3.interactable = button_num != 3;
    }

    public int SpeedMultiplier() {
        return speed;
    }

    public int CurrentMinute() {
        return Second / 60;
    }

    public int CurrentMinuteOfDay() {
        return (( Second % (24*60*60) ) / 60);
    }

    public int CurrentSecondOfHour() {
        return ( Second % (60*60) );
    }

    void Awake() {
        Game.current.timer = this;
        // These due times count from totalGameSeconds 0, which the offset places at 08:00, so they
        // land at 09:00, 12:00 and 24:00 on the clock.
        next_hourly_update = 1 * 60 * 60; // first update after 1 hour
        next_daily_noon_update = 4 * 60 * 60; // day time work done after 4 hours
        next_daily_midnight_update = 16 * 60 * 60; // night time work done after 16 hours
    }

	void Start () {
		txt = gameObject.GetComponent<Text>();
		SetSpeed(1, 1);
    }

    /// <summary>
    /// Centers both lights and the Base Underlay object on the map, and sizes the lights to cover
    /// it.
    /// </summary>
    public void PositionLights() {
        
        theSunLight.transform.position = new Vector2( Game.current.size_x / 2, Game.current.size_y / 2 );
        theSunLight.GetComponent<RectTransform>().sizeDelta = new Vector2( Game.current.size_x, Game.current.size_y );
        theIndoorLight.transform.position = new Vector2( Game.current.size_x / 2, Game.current.size_y / 2 );
        theIndoorLight.GetComponent<RectTransform>().sizeDelta = new Vector2( Game.current.size_x, Game.current.size_y );
        GameObject.Find("Base Underlay").transform.position = new Vector3( Game.current.size_x / 2, Game.current.size_y / 2 );
    }

    public void RunHourlyUpdates() {
        foreach (GameTimeIntervalUpdates update in HourlyUpdates)
            update();
    }
    public void RunDailyNoonUpdates()
    {
        foreach (GameTimeIntervalUpdates update in DailyNoonUpdates)
            update();
    }
    public void RunDailyMidnightUpdates()
    {
        foreach (GameTimeIntervalUpdates update in DailyMidnightUpdates)
            update();
        // Day has already rolled over when this runs, so Day - 1 is the day that just ended.
        Game.current.GetReportData(Day - 1).Finalize();
    }

    void Update() {
        // UpdateSun and checkNightTime read hours as set by the last Display, before this frame's
        // time advance.
        UpdateSun(); // update ingame lighting fx according to current time

        checkNightTime();
    	AkSoundEngine.SetRTPCValue("DaylightAmount", Mathf.Round(daylightAmount() * 100f));

        if ( UIKeybinding.KeybindingsEnabled ) {
            if (Input.GetKeyDown(KeyCode.Alpha1)) SetSpeed(1, 1);
            else if (Input.GetKeyDown(KeyCode.Alpha2)) SetSpeed(4, 2);
            else if (Input.GetKeyDown(KeyCode.Alpha3)) SetSpeed(10, 3);
            else if (Input.GetKeyDown(KeyCode.Space)) {
                // Space toggles pause, restoring the speed and button saved before pausing.
                if (speed == 0) {
                    SetSpeed(previous_speed, previous_btn);
                } else {
                    SetSpeed(0 , 0);
                }
            }
        }

        TechTreeLevel.Update_All_InProgress(secondsDelta);

        // Time.deltaTime is 0 while timeScale is 0, so game time stops when paused, whereas
        // unscaledDeltaTime keeps real time counting.
        totalGameSeconds += (secondsPerSecond * Time.deltaTime);
        totalRealTimeSeconds += Time.unscaledDeltaTime;
        Display();
        

        // Each schedule fires at most once per frame and advances by a fixed interval, so
        // overshoot within a frame carries over and a large jump catches up over later frames.
        if (next_hourly_update <= totalGameSeconds)
        {
            next_hourly_update += 1 * 60 * 60;
            RunHourlyUpdates();
        }
        if (next_daily_noon_update <= totalGameSeconds)
        {
            next_daily_noon_update += 1 * 24 * 60 * 60;
            RunDailyNoonUpdates();
        }
        if (next_daily_midnight_update <= totalGameSeconds)
        {
            next_daily_midnight_update += 1 * 24 * 60 * 60 ;
            RunDailyMidnightUpdates();
        }

    }

    public string GameTimerHoverText() {
		var t = TimeSpan.FromSeconds( totalRealTimeSeconds );
		string floatdays = string.Format("{0:D1}小时，{1:D1}分钟，{2:D1}秒", t.Hours, t.Minutes, t.Seconds,t.Milliseconds);
        return "<b>总游戏时间:</b>\n" + floatdays;
    }

    public void checkNightTime() {
        int curTime = currentHour();
        // Night covers hour 19 through hour 5; hours 6 and 18 count as day here even though
        // daylightAmount ramps during them.
        if (curTime >= GET_DARK_TIME + DAWN_DUSK_LENGTH || curTime <= GET_LIGHT_TIME - DAWN_DUSK_LENGTH) {
            if ( !IsNightTime ) {
                // Just entering nighttime
                IsNightTime = true;
            }
        } else {
            if ( IsNightTime ) {
                // Just entering daytime
                IsNightTime = false;
            }
        }
    }

    public int currentHour() {
        // hours is refreshed only inside Display, once per game minute or speed change.
        return ( (int)hours % 24 );
    }

    public static string FormattedGameTime(int gt_seconds) {
        var t = TimeSpan.FromSeconds( gt_seconds );
        return "Day " + Day + " at " + t.Hours.ToString().PadLeft(2,'0') + ":" + t.Minutes.ToString().PadLeft(2,'0');
    }

    public static string FormattedGameTimeOfDay(int gt_seconds) {
        var t = TimeSpan.FromSeconds( gt_seconds );
        // TimeSpan.Hours wraps at 24, so 95400 seconds shows as 02:30.
        return t.Hours.ToString().PadLeft(2,'0') + ":" + t.Minutes.ToString().PadLeft(2,'0');
    }

    void Display() {
        _minutes = Second / 60;
        // lastSpeed and lastMinutes start at -1, so the first call always writes the text; after
        // that it rewrites only when the minute or speed changes.
        if ( Speed != lastSpeed || (lastMinutes != (int)_minutes) ) {
            hours = _minutes / 60f;
            lastMinutes = (int)_minutes;
            lastSpeed = Speed;
            // The speed figure is secondsPerSecond / 60, e.g. 120 shows as 2.
            txt.text = string.Format("<b>天{0}</b>\n{1}:{2}\n<size=26>{3}{4}</size>", Day, ((int)(hours) % 24).ToString("00"), ((int)(_minutes) % 60).ToString("00"), (secondsPerSecond == 0.0f ? string.Empty : (secondsPerSecond / 60.0f).ToString("0")), (secondsPerSecond == 0.0f ? "Paused" : "X Speed"));
        }
    }

    [HideInInspector]
    public bool IsNightTime;
    public SFDirectionalLight theSunLight;

    public SFDirectionalLight theIndoorLight;
    public List<Material> shadowReceivingMaterials = new List<Material>();
    [HideInInspector]
    public float shadowLength = -3f;
    [HideInInspector]
    public Color nightColor;
    [HideInInspector]
    public Color dayColor;

    private int lastSpeed = -1;
    private int lastMinutes = -1;

    public List<GameTimeIntervalUpdates> DailyNoonUpdates = new List<GameTimeIntervalUpdates> ();
    public List<GameTimeIntervalUpdates> DailyMidnightUpdates = new List<GameTimeIntervalUpdates>();
    public List<GameTimeIntervalUpdates> HourlyUpdates = new List<GameTimeIntervalUpdates>();

    void UpdateSun() {
        theSunLight.lightDirection = GetLightDirection();

        // The same blended color goes to the sun and to every listed material's _Glow.
        Color c = Color.Lerp(nightColor,dayColor,daylightAmount());

        for (int i = 0; i < shadowReceivingMaterials.Count; i++)
            shadowReceivingMaterials[i].SetColor("_Glow",c);
        theSunLight.color = c;
    }

    Vector2 GetLightDirection() {
        // At night the direction is fixed. By day x sweeps -8 to 8 over the day, and y is the
        // negated distance of a -5 to 5 sweep, capped at -1. Noon (t = 0.5) gives (0, -1); 08:00
        // (t ≈ 0.333) gives about (-2.67, -1.67).
        if (daylightAmount() == 0) return new Vector2(0.5f, -0.5f);
        float x = Mathf.Lerp(-8f, 8f, CurrentMinuteOfDay() / 1440f);
        float y = Mathf.Min(Mathf.Abs(Mathf.Lerp(-5f, 5f, CurrentMinuteOfDay() / 1440f)) * -1f, -1);
        return new Vector2(x, y);
    }

    public float daylightAmount() {
        if (DEBUG_DAYLIGHTONLY) return 1;
        if (DEBUG_NIGHTONLY) return 0;

        // Hours 19 to 5 give 0. Hour 18 fades from 1 to 0 and hour 6 from 0 to 1 by second of the
        // hour; 18:30 gives 1 - 1800/3600 = 0.5.
        if (currentHour() >= GET_DARK_TIME + DAWN_DUSK_LENGTH || currentHour() < GET_LIGHT_TIME)
            return 0;
        if (currentHour() >= GET_DARK_TIME) //dusk
            return 1-CurrentSecondOfHour()/(60.0f*60.0f);
        if (currentHour() >= GET_LIGHT_TIME && currentHour() < GET_LIGHT_TIME + DAWN_DUSK_LENGTH) //dawn
            return CurrentSecondOfHour() / (60.0f * 60.0f);
        return 1;
    }
}
