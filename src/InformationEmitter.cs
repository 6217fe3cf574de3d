/*
 * Adds an information effect to nearby map tiles while this object stands. On placement it records
 * the tiles within `EffectDistance` of its first covered tile. When construction completes it adds
 * a distance-weighted amount to each tile in the map's `informationEffect` grid. On destroy it
 * subtracts the same amounts, unless the game is quitting or the effect was never applied.
 */
using UnityEngine;
using System.Collections.Generic;

public class InformationEmitter : SmartObject {
    public float EffectIntensity;
    public int EffectDistance;
    public AnimationCurve EffectFalloff;
    private List<Vector2> effectedTiles;
    private bool effectApplied;

    private void OnConstructionComplete() {
        SetTilesAsInfo();
        effectApplied = true;
    }

    private void OnPlacement() {
        effectedTiles = TileCache.FloodfillOut(placeableObject.CoveredGameTiles()[0], EffectDistance);
    }

    private void SetTilesAsInfo(bool isNowInfo = true) {
        if(effectedTiles == null || effectedTiles.Count == 0) {
            Debug.Log("Nothing to info-inate hrmph...");
            return;
        }
        foreach(var tile in effectedTiles) {
            if (isNowInfo) {
                // Each tile's amount is `EffectFalloff` sampled at distance ÷ `EffectDistance`,
                // times `EffectIntensity`; a tile 2 from the center with `EffectDistance` 4
                // samples the curve at 0.5. The subtract branch uses the same formula, so removal
                // cancels the earlier addition while `Center` and `EffectDistance` are unchanged.
                Game.current.Map().informationEffect[(int)tile.x, (int)tile.y] += EffectFalloff.Evaluate( Vector2.Distance(tile, placeableObject.Center()) / EffectDistance) * EffectIntensity;
            }
            else {
                Game.current.Map().informationEffect[(int)tile.x, (int)tile.y] -= EffectFalloff.Evaluate(Vector2.Distance(tile, placeableObject.Center()) / EffectDistance) * EffectIntensity;
            }
        }
    }

    private void OnDestroy() {
        if (Game.isQuitting) return;
        // Removal happens only after construction completed, so an effect that was never added is
        // never subtracted.
        if (!effectApplied) return;
        SetTilesAsInfo(false);
    }
}
