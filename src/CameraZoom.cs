using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Zooms the orthographic main camera with the mouse wheel between minZoom (closest) and maxZoom
/// (the whole map in view), and tints the fog overlay, thicker the further out the camera is.
/// </summary>
public class CameraZoom : MonoBehaviour {

    public static CameraZoom instance;

    public float minZoom = 5f;
    public float maxZoom = 60f;
    public float zoomSpeed = 2f;

    /// <summary>
    /// Set by the "Mouse Position" choice of the zoom centring menu: the point under the pointer
    /// stays put while zooming. Otherwise the zoom keeps the camera's centre.
    /// </summary>
    public bool ZoomCenterOnCamera = false;

    /// <summary>
    /// Fog colour when zoomed fully out; Weather_Precipitation fades it.
    /// </summary>
    public Color MaxFogColor = Color.clear;
    public SpriteRenderer fogOverlay;

    private Camera cam;

    void Awake() {
        instance = this;
        cam = GetComponent<Camera>();
    }

    /// <summary>
    /// 1 when zoomed fully in, 0 when fully out.
    /// </summary>
    public static float percentZoomed() {
        return 1f - Mathf.Clamp01((instance.cam.orthographicSize - instance.minZoom) / (instance.maxZoom - instance.minZoom));
    }

    /// <summary>
    /// Fits the widest zoom to the map's size, called once the map exists.
    /// </summary>
    public void ResetMaxZoom() {
        float aspect = (float)Screen.width / Screen.height;
        maxZoom = Mathf.Max(minZoom, Mathf.Max(Game.current.size_y / 2f, Game.current.size_x / 2f / aspect));
        cam.orthographicSize = Mathf.Clamp(cam.orthographicSize, minZoom, maxZoom);
    }

    void Update() {
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (scroll != 0f && !EventSystem.current.IsPointerOverGameObject()) {
            Vector3 before = cam.ScreenToWorldPoint(Input.mousePosition);
            // Each wheel step changes the view by a share of its size, so zooming feels the same
            // near and far.
            cam.orthographicSize = Mathf.Clamp(cam.orthographicSize * (1f - scroll * zoomSpeed * 0.25f), minZoom, maxZoom);
            if (ZoomCenterOnCamera) {
                Vector3 after = cam.ScreenToWorldPoint(Input.mousePosition);
                transform.position += new Vector3(before.x - after.x, before.y - after.y, 0f);
            }
        }

        if (fogOverlay != null) {
            Color fog = MaxFogColor;
            fog.a *= 1f - percentZoomed();
            fogOverlay.color = fog;
        }
    }
}
