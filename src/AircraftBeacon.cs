/*
 * Animates an aircraft's lights: each cycle reapplies the particle material, sets both navigation
 * lights to half opacity, fades the red beacon out, then keeps it dark for a randomized pause
 * before repeating.
 */
using UnityEngine;
using System.Collections;

public class AircraftBeacon : MonoBehaviour {
    public Material ParticleMat;
    public SpriteRenderer beaconLight;        //--The alpha channel of this sprite guides the timing of the beacon
    public SpriteRenderer leftNavLight;
    public SpriteRenderer rightNavLight;
    public float BeaconTimeOff = 4f;
    public float BeaconDecreaseSpeed = 0.05f;
    private Color color_to_use;

    void OnEnable()
    {
        color_to_use = new Color(1f, 0f, 0f, 0.8f);

        // Randomized on each enable, between 2.9 and 4.3, so beacons on different aircraft drift
        // out of step.
        BeaconTimeOff = UnityEngine.Random.Range(2.9f, 4.3f);
        StartCoroutine(TweenRenderer());
    }
    void OnDisable()
    {
        // Ends the fade loop; the next OnEnable restarts it from the top.
        StopAllCoroutines();
    }
    void SetOpacity(SpriteRenderer sr, float opacity) {
        Color o = sr.color;
        o.a = opacity;
        sr.color = o;
    }
    void SetMaterials() {
        leftNavLight.material = ParticleMat;
        rightNavLight.material = ParticleMat;
        beaconLight.material = ParticleMat;

        SetOpacity(leftNavLight, 0.5f);
        SetOpacity(rightNavLight, 0.5f);
    }
    IEnumerator TweenRenderer()
    {
        while (true) {
            SetMaterials();

            color_to_use.a = 0.6f;
            beaconLight.color = color_to_use;

            // Fades one step per frame: at the default 0.05 from 0.6 that is about 12 frames, and
            // Clamp01 makes the alpha land on exactly 0 so the loop ends.
            while (color_to_use.a > 0) {
                color_to_use.a = Mathf.Clamp01(color_to_use.a - BeaconDecreaseSpeed);
                beaconLight.color = color_to_use;
                yield return null;
            }

            float timer = 0;
            while (timer < BeaconTimeOff) {
                timer += GameTimer.tick;
                yield return null;
            }
        }
    }
}
