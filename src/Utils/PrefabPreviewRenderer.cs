/*
 * Renders clutter prefabs into transparent-background textures and sprites for UI icons. For a
 * DiscoveredClutter entry it first rebuilds any InstanceRenderer definitions at a representative
 * scale. If that yields nothing usable, it renders a stripped copy of the prefab instead. Both
 * paths build objects under a hidden temporary root, and RenderRoot frames them with a throwaway
 * camera and two lights, then reads the image back. IsUsablePreview rejects near-empty captures,
 * and the temporary objects, the render texture and rejected textures are destroyed before each
 * call returns.
 */
using System;
using System.Collections.Generic;
using FlowerPainter.Data;
using UnityEngine;

namespace FlowerPainter.Utils
{
    /// <summary>
    /// Creates UI preview sprites from the real prefab hierarchy.
    ///
    /// This renderer uses a separate preview camera, disables behaviours on a temporary copy,
    /// and re-enables its renderers for visual capture. InstanceRenderer definitions are rebuilt
    /// as plain mesh renderers for the capture.
    /// </summary>
    public static class PrefabPreviewRenderer
    {
        /// <summary>
        /// Given to every preview object and used as the camera's only culling bit, so the capture
        /// includes only objects on this layer.
        /// </summary>
        private const int PreviewLayer = 31;

        /// <summary>
        /// No visibility check is needed here because CreatePreviewTexture(DiscoveredClutter)
        /// already rejects unusable captures; only null has to be handled.
        /// </summary>
        public static Sprite CreatePreviewSprite(DiscoveredClutter entry, int size = 128)
        {
            Texture2D tex = CreatePreviewTexture(entry, size);
            if (tex == null) return null;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// The raw GameObject path returns unchecked textures, so a near-empty one is tested and
        /// destroyed here before null is returned.
        /// </summary>
        public static Sprite CreatePreviewSprite(GameObject sourcePrefab, int size = 128)
        {
            Texture2D tex = CreatePreviewTexture(sourcePrefab, size);
            if (!IsUsablePreview(tex)) { DestroyTexture(tex); return null; }
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Returns null when both attempts fail; a failed instanced capture is destroyed before the
        /// fallback runs.
        /// </summary>
        public static Texture2D CreatePreviewTexture(DiscoveredClutter entry, int size = 128)
        {
            if (entry == null || entry.Prefab == null) return null;

            InstanceRenderer[] instanced = entry.Prefab.GetComponentsInChildren<InstanceRenderer>(true);
            if (instanced != null && instanced.Length > 0)
            {
                Texture2D instancedPreview = RenderInstancedDefinition(instanced, RepresentativeScale(entry), size);
                if (IsUsablePreview(instancedPreview)) return instancedPreview;
                DestroyTexture(instancedPreview);
            }

            Texture2D standard = CreatePreviewTexture(entry.Prefab, size);
            if (IsUsablePreview(standard)) return standard;
            DestroyTexture(standard);
            return null;
        }

        /// <summary>
        /// Returns null for a prefab with no renderers, or on any exception, which is logged.
        /// Callers must check visibility themselves.
        /// </summary>
        public static Texture2D CreatePreviewTexture(GameObject sourcePrefab, int size = 128)
        {
            if (sourcePrefab == null) return null;

            GameObject previewRoot = null;
            GameObject copy = null;
            try
            {
                previewRoot = CreatePreviewRoot();
                // Parented under a hidden root so the finally block removes the copy and
                // everything it spawned with a single DestroyImmediate. The root stays inactive
                // until the copy's scripts are gone, so instantiating the copy starts none of them.
                previewRoot.SetActive(false);
                copy = UnityEngine.Object.Instantiate(sourcePrefab, previewRoot.transform);
                copy.hideFlags = HideFlags.HideAndDontSave;
                Behaviour[] behaviours = copy.GetComponentsInChildren<Behaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    // Behaviours are disabled first so game scripts on the copy do not run while
                    // it is activated for capture; scripts are removed too, since activation would
                    // still run Awake on a disabled script.
                    if (behaviours[i] != null) behaviours[i].enabled = false;
                    if (behaviours[i] is MonoBehaviour) UnityEngine.Object.DestroyImmediate(behaviours[i]);
                }
                // Every descendant is activated so renderers under children saved inactive are
                // captured. This happens while the root is still inactive, and the built-in
                // behaviours that remain stay disabled.
                SetPreviewHierarchyActive(copy.transform);
                previewRoot.SetActive(true);
                SetLayerRecursively(copy, PreviewLayer);

                Renderer[] renderers = copy.GetComponentsInChildren<Renderer>(true);
                if (renderers == null || renderers.Length == 0) return null;
                for (int i = 0; i < renderers.Length; i++)
                {
                    // Renderers that are switched off on the prefab are turned on, so the icon
                    // shows every mesh the hierarchy holds.
                    if (renderers[i] != null) renderers[i].enabled = true;
                }
                return RenderRoot(previewRoot, renderers, size);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("FlowerPainter standard icon preview failed for '" + sourcePrefab.name + "': " + ex.Message);
                return null;
            }
            finally
            {
                if (previewRoot != null) UnityEngine.Object.DestroyImmediate(previewRoot);
            }
        }

        /// <summary>
        /// Builds one child per definition at the root origin, so all of them overlap in one spot,
        /// each scaled by its m_scale times scaleMultiplier. Definitions missing a mesh or material
        /// are skipped, and null is returned if none remain.
        /// </summary>
        private static Texture2D RenderInstancedDefinition(InstanceRenderer[] sources, float scaleMultiplier, int size)
        {
            GameObject previewRoot = null;
            try
            {
                previewRoot = CreatePreviewRoot();
                List<Renderer> renderers = new List<Renderer>();

                for (int i = 0; i < sources.Length; i++)
                {
                    InstanceRenderer source = sources[i];
                    if (source == null || source.m_mesh == null || source.m_material == null) continue;

                    GameObject child = new GameObject("FP_InstancedPreview_" + i);
                    child.hideFlags = HideFlags.HideAndDontSave;
                    child.layer = PreviewLayer;
                    child.transform.SetParent(previewRoot.transform, false);
                    child.transform.localPosition = Vector3.zero;
                    child.transform.localRotation = Quaternion.identity;
                    child.transform.localScale = source.m_scale * scaleMultiplier;

                    MeshFilter mf = child.AddComponent<MeshFilter>();
                    mf.sharedMesh = source.m_mesh;

                    MeshRenderer mr = child.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = source.m_material;
                    mr.shadowCastingMode = source.m_shadowCasting;
                    mr.receiveShadows = true;
                    renderers.Add(mr);
                }

                if (renderers.Count == 0) return null;
                return RenderRoot(previewRoot, renderers.ToArray(), size);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("FlowerPainter InstanceRenderer icon preview failed: " + ex.Message);
                return null;
            }
            finally
            {
                if (previewRoot != null) UnityEngine.Object.DestroyImmediate(previewRoot);
            }
        }

        /// <summary>
        /// HideAndDontSave keeps preview objects out of the hierarchy view and out of saved scenes.
        /// </summary>
        private static GameObject CreatePreviewRoot()
        {
            GameObject root = new GameObject("FP_PreviewRoot");
            root.hideFlags = HideFlags.HideAndDontSave;
            return root;
        }

        /// <summary>
        /// Frames the union of the renderers' bounds from a fixed diagonal direction and renders
        /// once into a size×size target with a fully transparent clear. It then copies the result
        /// into a new readable Texture2D. The camera and render texture are destroyed here; the
        /// lights stay under root for the caller's cleanup.
        /// </summary>
        private static Texture2D RenderRoot(GameObject root, Renderer[] renderers, int size)
        {
            Camera cam = null;
            RenderTexture rt = null;
            // ReadPixels reads from the global RenderTexture.active, so the previous value is
            // saved and restored in finally even if capture throws.
            RenderTexture oldRT = RenderTexture.active;

            try
            {
                Bounds bounds = GetCombinedBounds(renderers);

                GameObject camGo = new GameObject("FP_PreviewCamera");
                cam = camGo.AddComponent<Camera>();
                camGo.hideFlags = HideFlags.HideAndDontSave;
                camGo.transform.SetParent(root.transform, false);
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = 1000f;
                cam.cullingMask = 1 << PreviewLayer;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                CreateLight(root.transform, new Vector3(35f, -35f, 0f), 1.05f);
                CreateLight(root.transform, new Vector3(340f, 35f, 0f), 0.65f);

                Vector3 center = bounds.center;
                // The largest half-extent serves as a radius, so tall, wide and flat objects all
                // fit. The 0.05 floor keeps degenerate bounds from putting the camera inside the
                // object.
                float radius = Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z));
                radius = Mathf.Max(radius, 0.05f);
                Vector3 dir = new Vector3(-0.9f, 0.55f, -0.9f).normalized;
                float fov = cam.fieldOfView * Mathf.Deg2Rad;
                // The distance is the larger of 2.8 radii and the distance at which the radius
                // fills the vertical field of view, padded by 25%. With Unity's default 60° field
                // of view, 1.25 / tan(30°) ≈ 2.17, so the 2.8 term wins: a radius of 1 m puts the
                // camera 2.8 m from the centre.
                float distance = Mathf.Max(radius * 2.8f, radius / Mathf.Tan(fov * 0.5f) * 1.25f);
                cam.transform.position = center - dir * distance;
                cam.transform.LookAt(center);

                // ARGB32 keeps the alpha channel that IsUsablePreview counts, and the 24-bit depth
                // buffer sorts overlapping meshes.
                rt = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32);
                rt.hideFlags = HideFlags.HideAndDontSave;
                cam.targetTexture = rt;

                RenderTexture.active = rt;
                cam.Render();

                Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
                texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                // No mipmaps are built and the texture stays readable, which GetPixels32 in
                // IsUsablePreview requires.
                texture.Apply(false, false);
                return texture;
            }
            finally
            {
                RenderTexture.active = oldRT;
                if (cam != null) cam.targetTexture = null;
                if (rt != null) UnityEngine.Object.DestroyImmediate(rt);
                if (cam != null) UnityEngine.Object.DestroyImmediate(cam.gameObject);
            }
        }

        /// <summary>
        /// Takes the midpoint of the scale range, treats a non-positive end as missing, and
        /// tolerates a reversed range. For example, 0.8..1.2 gives 1.0, 0..1.5 gives 1.5, 1.2..0.8
        /// gives 1.0, and both ends non-positive gives 1.
        /// </summary>
        private static float RepresentativeScale(DiscoveredClutter entry)
        {
            float min = entry.ScaleMin;
            float max = entry.ScaleMax;
            if (min <= 0f && max <= 0f) return 1f;
            if (max <= 0f) max = min;
            if (min <= 0f) min = max;
            if (max < min) { float t = min; min = max; max = t; }
            return (min + max) * 0.5f;
        }

        private static Light CreateLight(Transform parent, Vector3 euler, float intensity)
        {
            GameObject go = new GameObject("FP_PreviewLight");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(parent, false);
            go.transform.rotation = Quaternion.Euler(euler);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = Color.white;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Starts from the first non-null renderer's world bounds and grows to cover the rest. If
        /// every entry is null, the result is a 0.1 m cube at the origin.
        /// </summary>
        private static Bounds GetCombinedBounds(Renderer[] renderers)
        {
            bool found = false;
            Bounds combined = new Bounds(Vector3.zero, Vector3.one * 0.1f);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                if (!found) { combined = r.bounds; found = true; }
                else combined.Encapsulate(r.bounds);
            }
            return combined;
        }

        private static void SetPreviewHierarchyActive(Transform root)
        {
            if (root == null) return;
            root.gameObject.SetActive(true);
            for (int i = 0; i < root.childCount; i++) SetPreviewHierarchyActive(root.GetChild(i));
        }

        private static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null) return;
            go.layer = layer;
            for (int i = 0; i < go.transform.childCount; i++) SetLayerRecursively(go.transform.GetChild(i).gameObject, layer);
        }

        /// <summary>
        /// Counts pixels with alpha above 8 and accepts once the count reaches max(12, pixels /
        /// 1024). A 128×128 capture needs 16 such pixels and a 64×64 one needs 12. A null texture,
        /// an empty pixel array or a failed read counts as unusable.
        /// </summary>
        private static bool IsUsablePreview(Texture2D texture)
        {
            if (texture == null) return false;
            try
            {
                Color32[] px = texture.GetPixels32();
                if (px == null || px.Length == 0) return false;
                int visible = 0;
                int needed = Mathf.Max(12, px.Length / 1024);
                for (int i = 0; i < px.Length; i++)
                {
                    if (px[i].a <= 8) continue;
                    visible++;
                    if (visible >= needed) return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("FlowerPainter icon visibility check failed: " + ex.Message);
            }
            return false;
        }

        private static void DestroyTexture(Texture2D texture)
        {
            if (texture != null) UnityEngine.Object.DestroyImmediate(texture);
        }
    }
}
