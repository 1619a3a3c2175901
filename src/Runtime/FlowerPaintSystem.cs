/*
 * Component whose per-frame update drives the runtime bootstrap tick, plus a helper that projects
 * a position onto the ground. TryGetTerrainPoint first tries a physics raycast against the terrain
 * layer and falls back to the zone system's ground height.
 */
using FlowerPainter.Components;
using FlowerPainter.Managers;
using FlowerPainter.Utils;
using UnityEngine;

namespace FlowerPainter.Runtime
{
    public sealed class FlowerPaintSystem : MonoBehaviour
    {
        private void Update()
        {
            RuntimeBootstrap.Tick();
        }

        public static void RequestImmediateRefresh()
        {
        }

        public static bool TryGetTerrainPoint(Vector3 input, out Vector3 point, out Vector3 normal)
        {
            point = input;
            normal = Vector3.up;

            int terrainLayer = LayerMask.NameToLayer("terrain");
            int terrainMask = terrainLayer >= 0 ? (1 << terrainLayer) : 0;
            // The ray starts 2000 units above the input and travels 5000, so it finds terrain from
            // 2000 above down to 3000 below the input. It skips the raycast when no terrain layer
            // exists and ignores trigger colliders.
            Vector3 origin = new Vector3(input.x, input.y + 2000f, input.z);

            if (terrainMask != 0 && Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 5000f, terrainMask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }

            // The height fallback gives no slope, so the normal stays straight up.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(input, out float groundHeight))
            {
                point = new Vector3(input.x, groundHeight, input.z);
                normal = Vector3.up;
                return true;
            }

            // On failure, point is the unchanged input and normal points up.
            return false;
        }
    }
}
