/*
 * Global switch for the underground view; onToggle fires only when the value actually changes, and
 * instance returns the current map's underground layer.
 */
using UnityEngine;

public static class UndergroundLayer {

    public static UndergroundLayerDelegate onToggle;

    private static bool _isActive = false;
    public static bool isActive {
        get { return _isActive; }
        set {
            if (value != _isActive) {
                _isActive = value;
                if (onToggle != null) {
                    onToggle(_isActive);
                }
            }
        }
    }

    public static void Toggle() {
        isActive = !isActive;
    }

    public static GameMapLayer instance {
        get { return Game.current.Map().layers[GameMapLayer.UNDERGROUND]; }
    }
}
