/*
 * Configures and drives a rain or snow particle system that falls across the map. Start registers
 * the component as Game.current.Weather_Precipitation, which the static instance reads, then
 * places the emitter above the map. It sets the rain type with zero strength, which deactivates
 * the child system, and deactivates the parent as well. SetAsRain and SetAsSnow set the material,
 * size, colour, lifetime range and splash sub-emitter. LateUpdate then rebuilds velocity, tilt,
 * lifetime and playback speed from Wind and GameTimer on every frame. Update rolls for lightning
 * and feeds the storm intensity to the sound engine. The fade coroutines step the emission rate or
 * the camera's fog colour toward a target over game time.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class Weather_Precipitation : MonoBehaviour
{
	/* The type of precipitation */
	public enum PrecipType { Rain, Snow }

	/* Singleton */
	public static Weather_Precipitation instance { get { return Game.current.Weather_Precipitation; } }

	/* The particle system found among this object's children */
	private ParticleSystem PrecipParticleSystem;
	public Gradient		  RainGradient;
	public Material		  RainMaterial;
	public Material		  SnowMaterial;
	public ParticleSystem RainSplashPS;
	public Lightning 	LightningLight;
	public bool  DoLightning;

	/// <summary>
	/// Written by SetAsRain and SetAsSnow and sampled every LateUpdate; with size_y 90, rain gives
	/// 2 to 30 and snow gives a fixed 30.
	/// </summary>
	private Vector2		StartLifetimeRange;

	void Start() {
		Game.current.Weather_Precipitation = this;

		// Centred horizontally and placed half a map height above the top of the map.
		this.gameObject.transform.position = new Vector3(Game.current.size_x / 2f, Game.current.size_y * 1.5f, 0f);

		// Find the child particle system.
		PrecipParticleSystem = GetComponentInChildren<ParticleSystem>();
		GameObject ps_go = PrecipParticleSystem.gameObject;

		// Set world space bounds end position to reflect map size.
		ParticleSystem.ShapeModule ps_sm = PrecipParticleSystem.shape;
		ps_sm.shapeType  = ParticleSystemShapeType.SingleSidedEdge;
		// The edge radius scales with map width: size_x 100 gives a radius of 400.
		ps_sm.radius   = Game.current.size_x * 4f;

		// Only an initial value; LateUpdate replaces it from StartLifetimeRange.
		PrecipParticleSystem.startLifetime = Game.current.size_y / 3f;

		// Set sorting layer.
		ps_go.GetComponent<ParticleSystemRenderer>().sortingLayerName = "Entities";
		PrecipParticleSystem.maxParticles = 30000;

		// Set velocity
		SetPrecipVelocity(new Vector2(0.5f, -10f), new Vector2(1.5f, -20f));
		// Set strength
		SetPrecipStrength(0, 0);
		// Set type
		SetPrecipType(PrecipType.Rain);

		// Deactivate parent.
		PrecipParticleSystem.gameObject.transform.parent.gameObject.SetActive(false);
	}

	float fog_fade_timer, precip_fade_timer;
	Color original_fog_color;
	Coroutine FogFade;
	bool isRaining;

	Coroutine PrecipFade;

	void Update() {
		if (DoLightning) {
			// A roll above 99.99 out of 100 succeeds about once in 10000 frames, and only while
			// emission is enabled.
			if (PrecipParticleSystem.emission.enabled && UnityEngine.Random.Range(0f, 100f) > 99.99f) {
				Lightning.LightningStrike();
			}
		}

		// Play only if storming
		if (Wind.Intensity01 > .3f) {
			// Intensity above 0.3 maps linearly: 0.8 gives (0.8 - 0.3) * 142 = 71, and 1.0 gives
			// about 99.4.
			AkSoundEngine.SetRTPCValue("Storm_Intensity", (Wind.Intensity01 - .3f) * 142f, Game.current.gameObject);
		} else {
			AkSoundEngine.SetRTPCValue("Storm_Intensity", 0, Game.current.gameObject);
		}
	}

	private void SetRotationBasedOnWind() {
	// Rotation
		if (Wind.vector.x == 0f) {
			PrecipParticleSystem.startRotation = 0;
			return;
		} else if (Wind.vector.x < 0f) {
			PrecipParticleSystem.startRotation = Mathf.SmoothStep (0, 35, Wind.speed/35) / 57.2958f;
		} else if (Wind.vector.x > 0f) {
			PrecipParticleSystem.startRotation = Mathf.SmoothStep (0, -35, Wind.speed/35) / 57.2958f;
		}
	}
		
	void LateUpdate() {
		// Precipitation plays at no less than 2.5x; splashes have no floor and run at 1.5x game
		// speed.
		PrecipParticleSystem.playbackSpeed = Mathf.Max(2.5f, (float)GameTimer.Speed);
		RainSplashPS.playbackSpeed = GameTimer.Speed * 1.5f;

		// Replaces the velocity set in Start each frame: a wind x of 4 gives a horizontal speed of
		// 6 to 10 and a vertical speed of -30 to -35.
		SetPrecipVelocity(new Vector2(Wind.vector.x * 1.5f, -30f), new Vector2(Wind.vector.x * 2.5f, -35f));
		SetRotationBasedOnWind();
		PrecipParticleSystem.startLifetime = UnityEngine.Random.Range(StartLifetimeRange.x, StartLifetimeRange.y);
	}

	/// <summary>
	/// Holds the min and max rate last passed to SetPrecipStrength.
	/// </summary>
	public static Vector2 precip = Vector2.zero;

	public void FadePrecipitationTo(PrecipType type, int min, int max, float fade_time = 30f) {
	}

	/// <summary>
	/// Interpolates from the current rate to the targets over game seconds; fading 0 to 100 over 30
	/// seconds gives 50 at 15 seconds. Once the timer passes fade_time, Lerp returns the exact
	/// targets and the loop ends.
	/// </summary>
	private IEnumerator FadePrecipitation(int min, int max, float fade_time = 30f) {
		precip_fade_timer = 0f;
		ParticleSystem.EmissionModule emit = PrecipParticleSystem.emission;
		float original_min = emit.rate.constantMin;
		float original_max = emit.rate.constantMax;

		// The loop stops only when both the min and the max have reached their targets.
		while (emit.rate.constantMin != min || emit.rate.constantMax != max) {
			SetPrecipStrength((int)Mathf.Lerp(original_min, (float)min, Mathf.Clamp01(precip_fade_timer / fade_time)), 
							  (int)Mathf.Lerp(original_max, (float)max, Mathf.Clamp01(precip_fade_timer / fade_time)));
			precip_fade_timer += GameTimer.secondsDelta;
			yield return null;
		}
	}

	public void FadeFogTo(Color color, float intensity = 0.4f, float fade_time = 30f) {
	}

	private IEnumerator FadeFog(Color color, float intensity, float fade_time) {
		fog_fade_timer = 0f;
		// The target alpha is capped at intensity before the fade begins from the camera's current
		// MaxFogColor.
		color.a = Mathf.Clamp(color.a, 0f, intensity);
		original_fog_color = Camera.main.gameObject.GetComponent<CameraZoom>().MaxFogColor;

		while (Camera.main.gameObject.GetComponent<CameraZoom>().MaxFogColor != color) {
			SetFog(Color.Lerp(original_fog_color, color, Mathf.Clamp01(fog_fade_timer / fade_time)));
			fog_fade_timer += GameTimer.secondsDelta;
			yield return null;
		}
	}

	/* Fog color should be set to a clear color. */
	private void SetFog(Color color = default(Color)) 
	{
		// Fog alpha never exceeds 0.4, whatever is passed.
		color.a = Mathf.Clamp(color.a, 0f, 0.4f);
		Camera.main.gameObject.GetComponent<CameraZoom>().MaxFogColor = color;
	}

	/* Sets the type of precipitation, this function is local. */
	private void SetPrecipType(PrecipType type) {
		if (type == PrecipType.Rain) {
			SetAsRain();
		}
		if (type == PrecipType.Snow) {
			SetAsSnow();
		}
	}

	/* Sets the precipitation type to snow, Changes: Material, Color over Life, Size over Life */
	private void SetAsSnow() {
		// Snow flakes get x and y sizes drawn separately between 0.2 and 0.8, fade from white to
		// grey, and have splashes turned off.
		PrecipParticleSystem.gameObject.GetComponent<ParticleSystemRenderer>().material = SnowMaterial;
		ParticleSystem.SizeOverLifetimeModule sol = PrecipParticleSystem.sizeOverLifetime;
		ParticleSystem.MinMaxCurve ss = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
		ParticleSystem.MinMaxCurve sso = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
		ParticleSystem.MinMaxCurve z = new ParticleSystem.MinMaxCurve(1f, 1f);

		sol.separateAxes = true;
		sol.x = ss;
		sol.y = sso;
		sol.z = z;

		ParticleSystem.ColorOverLifetimeModule cl = PrecipParticleSystem.colorOverLifetime;
		ParticleSystem.MinMaxGradient grad = new ParticleSystem.MinMaxGradient(Color.white, Color.gray);
		cl.color = grad;

		StartLifetimeRange.x = Game.current.size_y / 3f;
		StartLifetimeRange.y = Game.current.size_y / 3f;

	// Sub emitters
		ParticleSystem.SubEmittersModule subem = PrecipParticleSystem.subEmitters;
		subem.enabled = false;
	}

	/* Sets the precipitation type to rain, Changes: Material, Color over Life, Size over Life */
	private void SetAsRain() {
		// Rain drops are narrow (x 0.5 down to 0) and tall (y 5 to 2), take their colour from
		// RainGradient and may live as briefly as 2 seconds.
		PrecipParticleSystem.gameObject.GetComponent<ParticleSystemRenderer>().material = RainMaterial;
		ParticleSystem.SizeOverLifetimeModule sol = PrecipParticleSystem.sizeOverLifetime;
		ParticleSystem.MinMaxCurve ss = new ParticleSystem.MinMaxCurve(0.5f, 0f);
		ParticleSystem.MinMaxCurve sso = new ParticleSystem.MinMaxCurve(5f, 2f);
		ParticleSystem.MinMaxCurve z = new ParticleSystem.MinMaxCurve(1f, 1f);

		sol.separateAxes = true;
		sol.x = ss;
		sol.y = sso;
		sol.z = z;;

		ParticleSystem.ColorOverLifetimeModule cl = PrecipParticleSystem.colorOverLifetime;
		ParticleSystem.MinMaxGradient grad = new ParticleSystem.MinMaxGradient(RainGradient);
		cl.color = grad;

		// Lifetime
		StartLifetimeRange.x = 2;
		StartLifetimeRange.y = Game.current.size_y / 3f;

		// Splash particles
		ParticleSystem.SubEmittersModule subem = PrecipParticleSystem.subEmitters;
		subem.enabled = true;
		// Each raindrop that dies spawns a burst from RainSplashPS.
		subem.death0 = RainSplashPS;
	}

	/* Setting the strength of precipitation, set the max and the min between min, max */
	private void SetPrecipStrength(int min = 25, int max = 50) {
		ParticleSystem.EmissionModule e = PrecipParticleSystem.emission;
		ParticleSystem.MinMaxCurve newrate = new ParticleSystem.MinMaxCurve(min, max);
		e.rate = newrate;
		precip = new Vector2(min, max);

		// The child system stays active only when both values are positive and max is at least 2:
		// (0, 50) and (1, 1) deactivate it, and (1, 2) keeps it active.
		if (min == 0 || max == 0 || max <= 1) {
			PrecipParticleSystem.gameObject.SetActive(false);
		} else {
			PrecipParticleSystem.gameObject.SetActive(true);
		}
	}
	/* Setting the velocity of precipitation, set between min and max of velocity_min, and velocity_max */
	private void SetPrecipVelocity(Vector2 velocity_min = default(Vector2), Vector2 velocity_max = default(Vector2)) {
		// A zero vector, whether passed or defaulted, is replaced with the fallback velocity.
		if (velocity_min == default(Vector2)) {
			velocity_min = new Vector2(0f, -10f);
		}
		if (velocity_max == default(Vector2)) {
			velocity_max = new Vector2(0f, -20f);
		}
		// Setting velocity
		ParticleSystem.VelocityOverLifetimeModule vel = PrecipParticleSystem.velocityOverLifetime;
		ParticleSystem.MinMaxCurve new_speed_x = new ParticleSystem.MinMaxCurve(velocity_min.x, velocity_max.x);
		ParticleSystem.MinMaxCurve new_speed_y = new ParticleSystem.MinMaxCurve(velocity_min.y, velocity_max.y);
		vel.x = new_speed_x;
		vel.y = new_speed_y;
	}

}
