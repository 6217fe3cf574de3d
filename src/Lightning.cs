using System.Collections;
using UnityEngine;

/// <summary>
/// The light that flashes across the map when lightning strikes during a storm. Weather_Precipitation
/// calls LightningStrike while it rains with lightning on.
/// </summary>
public class Lightning : MonoBehaviour
{
    /// <summary>
    /// Light intensity at the peak of a flash.
    /// </summary>
    public float flashIntensity = 2f;
    /// <summary>
    /// Seconds the light takes to fade after the flickers.
    /// </summary>
    public float fadeSeconds = 0.5f;

    private SFLight flash;
    private Coroutine strike;

    void Awake() {
        flash = GetComponent<SFLight>();
        if (flash != null) {
            flash.enabled = false;
        }
    }

    /// <summary>
    /// A strike during a running flash starts it over.
    /// </summary>
    public static void LightningStrike() {
        Lightning lightning = Game.current.Weather_Lightning;
        if (lightning == null || !lightning.isActiveAndEnabled || lightning.flash == null) {
            return;
        }
        if (lightning.strike != null) {
            lightning.StopCoroutine(lightning.strike);
        }
        lightning.strike = lightning.StartCoroutine(lightning.Flash());
    }

    /// <summary>
    /// Two short flickers, then a fade to dark.
    /// </summary>
    IEnumerator Flash() {
        flash.enabled = true;
        for (int i = 0; i < 2; i++) {
            flash.intensity = flashIntensity;
            yield return new WaitForSeconds(0.05f);
            flash.intensity = 0f;
            yield return new WaitForSeconds(0.08f);
        }
        for (float t = 0f; t < fadeSeconds; t += Time.deltaTime) {
            flash.intensity = flashIntensity * (1f - t / fadeSeconds);
            yield return null;
        }
        flash.intensity = 0f;
        flash.enabled = false;
        strike = null;
    }
}
