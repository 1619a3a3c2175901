/*
 * Intercepts the player's piece placement so that a brush flagged for removal erases painted
 * clutter instead of placing anything. Ordinary pieces, and brushes that are not in remove mode,
 * fall through to the game. For the eraser, the radius from the shared brush settings is tested
 * against every registered paint marker. Markers wholly inside the circle are destroyed, and
 * markers it only partly covers are trimmed.
 */
using FlowerPainter.Components;
using FlowerPainter.Managers;
using HarmonyLib;
using UnityEngine;

namespace FlowerPainter.Patches
{
    [HarmonyPatch(typeof(Player), "PlacePiece", new System.Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) })]
    public static class PlayerPlacePiecePatch
    {
        // Returning true lets the game's PlacePiece run; returning false skips it, so the eraser
        // never places a piece of its own.
        private static bool Prefix(Piece piece, Vector3 pos)
        {
            if (piece == null)
            {
                return true;
            }

            FlowerPaintBrush brush = piece.GetComponent<FlowerPaintBrush>();
            if (brush == null)
            {
                return true;
            }

            if (!brush.RemoveMode)
            {
                return true;
            }

            FlowerPaintBrushSettings.EnsureInitialized();
            ErasePaintedClutter(pos, FlowerPaintBrushSettings.Radius);
            return false;
        }

        private static void ErasePaintedClutter(Vector3 position, float radius)
        {
            // Small radii are raised to 0.25, so a configured radius of 0.1 erases a circle of
            // 0.25.
            radius = Mathf.Max(0.25f, radius);

            // Iterating from the end keeps the remaining indices valid if destroying a marker
            // removes it from FlowerPaintRegistry.All.
            for (int index = FlowerPaintRegistry.All.Count - 1; index >= 0; index--)
            {
                FlowerPaintMarker marker = FlowerPaintRegistry.All[index];
                if (marker == null)
                {
                    continue;
                }

                if (!marker.OverlapsHorizontalCircle(position, radius))
                {
                    continue;
                }

                // Only markers that overlap the circle get here; full containment removes the
                // whole marker, partial overlap cuts a hole in it.
                if (marker.IsFullyInsideHorizontalCircle(position, radius))
                {
                    marker.DestroyNetworked();
                }
                else
                {
                    marker.ApplyEraseCircle(position, radius);
                }
            }
        }
    }
}
