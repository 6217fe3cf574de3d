/*
 * Tracks functional components, grouped by the game object they belong to, and flashes a warning
 * icon over any object with a component reporting it is not functional. Register and UnRegister
 * keep each per-object list free of duplicates and drop lists that become empty. Awake publishes
 * this component as Game.current.functionalObjectManager, which every static member reaches
 * through. Awake also schedules CheckObjects every 5 seconds after a 10 second delay. Icons live
 * in alerts, one per game object, and only SetWarning creates or destroys them.
 */
using CooperativeAstar;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FunctionalObjectManager : MonoBehaviour {
    private static FunctionalObjectManager instance { get { return Game.current.functionalObjectManager; } }
    public static void Register(IFunctionalObject obj) {
        if (!instance.objects.ContainsKey(obj.gameObject)) {
            instance.objects[obj.gameObject] = new List<IFunctionalObject>();
        }
        if (!instance.objects[obj.gameObject].Contains(obj)) {
            instance.objects[obj.gameObject].Add(obj);
        }
    }

    public static void UnRegister(IFunctionalObject obj) {
        if (instance.objects.ContainsKey(obj.gameObject)) {
            instance.objects[obj.gameObject].Remove(obj);
            // Unregistering any component clears the object's warning, and the next CheckObjects
            // pass brings it back if another registered component still fails.
            SetWarning(obj.gameObject, false);
            if (instance.objects[obj.gameObject].Count == 0) {
                instance.objects.Remove(obj.gameObject);
            }
        }
    }

    Dictionary<GameObject, List<IFunctionalObject>> objects = new Dictionary<GameObject, List<IFunctionalObject>>();
    Dictionary<GameObject, GameObject> alerts = new Dictionary<GameObject, GameObject>();
    private static void SetWarning(GameObject key, bool enabled) {
        if (!enabled) {
            if (instance.alerts.ContainsKey(key)) {
                Destroy(instance.alerts[key]);
                instance.alerts.Remove(key);
            }
        } else {
            if (!instance.alerts.ContainsKey(key)) {
                instance.alerts.Add(key, instance.CreateWarningIcon(key));
            }
        }
    }

    void Awake() {
        Game.current.functionalObjectManager = this;
        InvokeRepeating("CheckObjects", 10, 5);
    }
    /// <summary>
    /// Only alerts is changed by SetWarning, so the objects dictionary being enumerated here stays
    /// unmodified. Null entries are skipped.
    /// </summary>
    void CheckObjects() {
        foreach (var kv in objects) {
            bool enabled = false;
            foreach (var io in kv.Value) {
                if (io != null && !io.IsFunctional(true)) {
                    enabled = true;
                    break;
                }
            }
            SetWarning(kv.Key, enabled);
        }
    }

    GameObject CreateWarningIcon(GameObject obj) {
        SpriteRenderer ren = obj.GetComponent<SpriteRenderer>();
        GameObject warning = Util.Create2D("ObjectWarning", obj.transform.position, null);
        warning.GetComponent<SpriteRenderer>().sortingOrder = (ren == null ? 0 : ren.sortingOrder) + 1;
        warning.GetComponent<SpriteRenderer>().sortingLayerName = "Entities";
        warning.transform.localScale = new Vector3(1, 1, 1);
        if (ren != null) {
            Vector3 size = ren.bounds.size;
            // Scale is a quarter of the sprite's larger side, clamped to 1..5; an 8 by 2 sprite
            // gives 2.
            float scaling = Mathf.Clamp(Mathf.Max(size.x, size.y) / 4, 1, 5);
            warning.transform.localScale = scaling * warning.transform.localScale;
        }
        StartCoroutine(AnimateWarningIcon(warning));
        return warning;
    }

    IEnumerator AnimateWarningIcon(GameObject obj) {
        SpriteRenderer renderer = obj.GetComponent<SpriteRenderer>();
        // Fades from white to red over one second and back over the next, stopping once SetWarning
        // destroys the icon.
        while (obj != null && renderer != null) {
            renderer.color = Color.Lerp(Color.white, Color.red, Mathf.PingPong(Time.time, 1f));
            yield return null;
        }
    }
}
