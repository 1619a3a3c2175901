/*
 * Register ignores null markers and markers already in the list, and Unregister only counts a
 * marker it actually removed. The counter therefore moves only on a real change or on MarkDirty,
 * and callers can cache Revision and rebuild their state when it differs.
 */
using System.Collections.Generic;
using FlowerPainter.Components;

namespace FlowerPainter.Managers
{
    // Central registry of active markers; Revision changes whenever the set changes or is marked dirty.
    public static class FlowerPaintRegistry
    {
        public static readonly List<FlowerPaintMarker> All = new List<FlowerPaintMarker>();
        private static int _revision;

        public static int Revision => _revision;

        public static void Register(FlowerPaintMarker marker)
        {
            if (marker == null || All.Contains(marker)) return;
            All.Add(marker);
            _revision++;
        }

        public static void Unregister(FlowerPaintMarker marker)
        {
            if (marker == null) return;
            if (All.Remove(marker)) _revision++;
        }

        public static void MarkDirty() => _revision++;
    }
}
