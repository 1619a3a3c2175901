// Stand-in for the Unity engine's clock, input, log, physics queries and layers. The host sets
// the wheel and held keys; Physics has no colliders to hit, as the gaps list says, so callers fall
// back to the game's ground height.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { LeftShift = 304, RightShift = 303, LeftControl = 306, RightControl = 305 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Time
    {
        /// <summary>Seconds since start; the frame loop moves it on.</summary>
        public static float time { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        /// <summary>This frame's wheel movement; the host sets it.</summary>
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>Host entry: holds or releases a key.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key);
            else Held.Remove(key);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.Error.WriteLine("[Info] " + message);
        public static void LogWarning(object message) => System.Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.Error.WriteLine("[Error] " + message);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "terrain", "piece", "piece_nonsolid" };
        public static int NameToLayer(string layerName) => System.Array.IndexOf(Layers, layerName);
    }
}
