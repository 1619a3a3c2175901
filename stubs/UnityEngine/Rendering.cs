// Stand-in for the Unity engine's rendering and physics components. Not a renderer: textures keep
// real pixels, a camera's Render() clears its target and draws nothing, line renderers keep their
// points and colours, and colliders keep their settings.
namespace UnityEngine.Rendering
{
    /// <summary>
    /// Textures hold one Color per pixel in rows starting at y = 0. SetPixel, ReadPixels and
    /// Camera.Render write these pixels, and GetPixels32 reads them back as bytes.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        internal Color[] m_pixels;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int width { get; }
        public int height { get; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height) { }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors) => colors.CopyTo(m_pixels, 0);

        public Color32[] GetPixels32() => System.Array.ConvertAll(m_pixels, c => (Color32)c);

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture, as the engine does.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture the engine reads from the screen. Here from is null,
            // so the first pixel read throws a NullReferenceException.
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x]);
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here. The engine's Find returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { }
        public bool enableInstancing;
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f;
        public int cullingMask = -1;
        public bool allowHDR, allowMSAA;
        public RenderTexture targetTexture;

        /// <summary>Clears the target; the stand-in draws no geometry.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
                System.Array.Fill(targetTexture.m_pixels, backgroundColor);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial;
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        /// <summary>Nothing is drawn, so the bounds are the point where the renderer stands.</summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool loop, useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => System.Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
    }

    public sealed class Rigidbody : Component
    {
    }
}
