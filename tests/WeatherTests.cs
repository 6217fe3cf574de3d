using UnityEngine;
using Xunit;

/// <summary>The weather object as the scene builds it: its precipitation off at the start, its own updates running.</summary>
public class WeatherTests
{
    [Fact]
    public void WeatherKeepsRunningWithItsPrecipitationOffAndLightningFlashesTheLight()
    {
        var game = Start.NewGame();
        var weather = game.Weather_Precipitation;
        Assert.True(weather.isActiveAndEnabled);
        Assert.False(weather.GetComponentInChildren<ParticleSystem>(true).transform.parent.gameObject.activeSelf);

        // Its LateUpdate runs: the splashes follow the game's speed.
        game.timer.SetSpeed(4, 2);
        EngineLoop.RunFrame();
        Assert.Equal(GameTimer.Speed * 1.5f, weather.RainSplashPS.playbackSpeed);

        var light = game.Weather_Lightning.GetComponent<SFLight>();
        Assert.False(light.enabled);
        Lightning.LightningStrike();
        Assert.True(light.enabled);
        EngineLoop.RunFrames(60);
        Assert.False(light.enabled);
        Assert.Equal(0, Debug.exceptionCount);
    }
}
