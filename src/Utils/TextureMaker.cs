/*
 * Generates icon sprites entirely in code. CreateBrushIcon fills a 64×64 square with a
 * seed-derived colour and a black border, then draws a two-letter tag with 5×5 bitmap glyphs
 * scaled three times. CreateFlowerGlyphIcon paints a stylised flower from discs and disc-stamped
 * lines on a transparent background. Both write pixels with SetPixel and call Apply once at the
 * end to upload the drawing.
 */
using UnityEngine;

namespace FlowerPainter.Utils
{
    public static class TextureMaker
    {
        /// <summary>
        /// Creates a square 64x64 brush icon with stylised text.
        /// </summary>
        public static Sprite CreateBrushIcon(string text, int seed)
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Point filtering keeps the 3-pixel glyph blocks sharp when the sprite is scaled.
            tex.filterMode = FilterMode.Point;

            // A seeded System.Random makes the hue repeatable: the same seed always gives the same
            // background, at saturation 0.55 and value 0.9.
            System.Random rng = new System.Random(seed);
            Color bg = Color.HSVToRGB((float)rng.NextDouble(), 0.55f, 0.9f);
            Color border = Color.black;
            Color fg = Color.white;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Gives a four-pixel border: columns and rows 0–3 and 60–63.
                    bool edge = x < 4 || y < 4 || x > size - 5 || y > size - 5;
                    tex.SetPixel(x, y, edge ? border : bg);
                }
            }

            string tag = MakeTag(text);
            DrawBlockLetters(tex, tag, fg);

            tex.Apply();
            // Pixels-per-unit equals the size, so the sprite is one world unit across.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        }

        public static Sprite CreateFlowerGlyphIcon(int size = 64)
        {
            // Sizes below 32 are raised to 32.
            size = Mathf.Max(32, size);
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color transparent = new Color(0f, 0f, 0f, 0f);
            Color petal = new Color(0.95f, 0.95f, 0.95f, 1f);
            Color center = new Color(1f, 0.72f, 0.12f, 1f);
            Color stem = new Color(0.28f, 0.72f, 0.28f, 1f);

            // Every pixel is cleared to transparent first so only the drawn shapes are opaque.
            Color[] clear = new Color[size * size];
            for (int i = 0; i < clear.Length; i++) clear[i] = transparent;
            texture.SetPixels(clear);

            // The layout is in fractions of size. At 64 px the head is centred at (32, 38.4), and
            // six petal discs of radius about 7.4 sit about 9 px out at 60° steps. The centre disc
            // of radius about 6.7 is drawn afterwards, so it covers their inner ends.
            float cx = size * 0.5f;
            float cy = size * 0.6f;
            float petalRadius = size * 0.14f;
            float petalSize = size * 0.115f;
            for (int i = 0; i < 6; i++)
            {
                float angle = i * Mathf.PI * 2f / 6f;
                DrawDisc(texture, cx + Mathf.Cos(angle) * petalRadius, cy + Mathf.Sin(angle) * petalRadius, petalSize, petal);
            }
            DrawDisc(texture, cx, cy, size * 0.105f, center);
            // The stem runs from 0.6 − 0.1 = half the height down to 17% of it, and is at least 2
            // px thick. At 64 px that is y 32 to 10.9, about 2.9 px wide.
            DrawThickLine(texture, cx, cy - size * 0.10f, cx, size * 0.17f, Mathf.Max(2f, size * 0.045f), stem);
            // The leaves sit on opposite sides at different heights: direction −1 points left and
            // +1 points right.
            DrawLeaf(texture, cx - size * 0.03f, size * 0.34f, -1f, stem);
            DrawLeaf(texture, cx + size * 0.03f, size * 0.27f, 1f, stem);

            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        }

        /// <summary>
        /// Fills pixels whose integer coordinates lie within radius of (cx, cy). The scan box is
        /// clamped to the texture, so only in-range pixels are visited and shapes crossing the edge
        /// are clipped.
        /// </summary>
        private static void DrawDisc(Texture2D texture, float cx, float cy, float radius, Color color)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - radius));
            int maxX = Mathf.Min(texture.width - 1, Mathf.CeilToInt(cx + radius));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - radius));
            int maxY = Mathf.Min(texture.height - 1, Mathf.CeilToInt(cy + radius));
            float r2 = radius * radius;
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    if (dx * dx + dy * dy <= r2) texture.SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Stamps discs of half the width along the segment. Steps is the length rounded up, so
        /// disc centres are at most 1 px apart and the stroke has no gaps. A zero-length line still
        /// takes one step and stamps two discs at the same point.
        /// </summary>
        private static void DrawThickLine(Texture2D texture, float x0, float y0, float x1, float y1, float width, Color color)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(new Vector2(x0, y0), new Vector2(x1, y1))));
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                DrawDisc(texture, Mathf.Lerp(x0, x1, t), Mathf.Lerp(y0, y1, t), width * 0.5f, color);
            }
        }

        /// <summary>
        /// The leaf is a stroke 15% of the texture width long that rises 0.45 of that length. At 64
        /// px it spans 9.6 px sideways and 4.3 px up, and is about 4.2 px thick.
        /// </summary>
        private static void DrawLeaf(Texture2D texture, float x, float y, float direction, Color color)
        {
            float length = texture.width * 0.15f;
            float width = texture.width * 0.065f;
            float endX = x + direction * length;
            float endY = y + length * 0.45f;
            DrawThickLine(texture, x, y, endX, endY, width, color);
        }

        /// <summary>
        /// Takes the first two letters of a single word, or the initials of two words after
        /// treating _ and - as spaces. "blue_flower" gives "BF", "rose" gives "RO", and "x" gives
        /// "X". Null, empty or separator-only text gives "FP".
        /// </summary>
        private static string MakeTag(string source)
        {
            if (string.IsNullOrEmpty(source)) return "FP";
            string[] parts = source.Replace("_", " ").Replace("-", " ").Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "FP";
            if (parts.Length == 1)
            {
                string p = parts[0];
                return p.Length >= 2 ? p.Substring(0, 2).ToUpperInvariant() : p.ToUpperInvariant();
            }
            // Only the first two words contribute.
            return (parts[0][0].ToString() + parts[1][0].ToString()).ToUpperInvariant();
        }

        /// <summary>
        /// Draws two ultra-simple blocky letters with no font dependency.
        /// The uppercase set is enough for ASCII prefab labels.
        /// </summary>
        private static void DrawBlockLetters(Texture2D tex, string tag, Color color)
        {
            // Each glyph is 15 px square (5 cells of 3 px), so on the 64-px icon the letters fill
            // rows 16–30. The first starts at x 14 and the second at x 28.
            const int originX = 14;
            const int originY = 16;
            const int spacing = 14;
            for (int i = 0; i < tag.Length && i < 2; i++)
            {
                DrawGlyph(tex, tag[i], originX + (i * spacing), originY, color);
            }
        }

        /// <summary>
        /// Scales each set cell to a 3×3 pixel block. Glyph rows are stored top row first, while
        /// texture y grows upward, so row gy goes to (h − 1 − gy). Row 0 therefore lands highest,
        /// at y + 12, and letters stay upright.
        /// </summary>
        private static void DrawGlyph(Texture2D tex, char c, int x, int y, Color color)
        {
            bool[,] g = GlyphFor(c);
            int w = g.GetLength(0);
            int h = g.GetLength(1);
            for (int gx = 0; gx < w; gx++)
            {
                for (int gy = 0; gy < h; gy++)
                {
                    if (!g[gx, gy]) continue;
                    for (int px = 0; px < 3; px++)
                    {
                        for (int py = 0; py < 3; py++)
                        {
                            tex.SetPixel(x + (gx * 3) + px, y + (((h - 1) - gy) * 3) + py, color);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lowercase input maps to its uppercase glyph; digits and any character outside A–Z get
        /// the default pattern.
        /// </summary>
        private static bool[,] GlyphFor(char c)
        {
            string[] rows;
            switch (char.ToUpperInvariant(c))
            {
                case 'A': rows = new string[] { "01110","10001","11111","10001","10001" }; break;
                case 'B': rows = new string[] { "11110","10001","11110","10001","11110" }; break;
                case 'C': rows = new string[] { "01111","10000","10000","10000","01111" }; break;
                case 'D': rows = new string[] { "11110","10001","10001","10001","11110" }; break;
                case 'E': rows = new string[] { "11111","10000","11110","10000","11111" }; break;
                case 'F': rows = new string[] { "11111","10000","11110","10000","10000" }; break;
                case 'G': rows = new string[] { "01111","10000","10011","10001","01111" }; break;
                case 'H': rows = new string[] { "10001","10001","11111","10001","10001" }; break;
                case 'I': rows = new string[] { "11111","00100","00100","00100","11111" }; break;
                case 'J': rows = new string[] { "00111","00010","00010","10010","01100" }; break;
                case 'K': rows = new string[] { "10001","10010","11100","10010","10001" }; break;
                case 'L': rows = new string[] { "10000","10000","10000","10000","11111" }; break;
                case 'M': rows = new string[] { "10001","11011","10101","10001","10001" }; break;
                case 'N': rows = new string[] { "10001","11001","10101","10011","10001" }; break;
                case 'O': rows = new string[] { "01110","10001","10001","10001","01110" }; break;
                case 'P': rows = new string[] { "11110","10001","11110","10000","10000" }; break;
                case 'Q': rows = new string[] { "01110","10001","10001","10011","01111" }; break;
                case 'R': rows = new string[] { "11110","10001","11110","10010","10001" }; break;
                case 'S': rows = new string[] { "01111","10000","01110","00001","11110" }; break;
                case 'T': rows = new string[] { "11111","00100","00100","00100","00100" }; break;
                case 'U': rows = new string[] { "10001","10001","10001","10001","01110" }; break;
                case 'V': rows = new string[] { "10001","10001","10001","01010","00100" }; break;
                case 'W': rows = new string[] { "10001","10001","10101","11011","10001" }; break;
                case 'X': rows = new string[] { "10001","01010","00100","01010","10001" }; break;
                case 'Y': rows = new string[] { "10001","01010","00100","00100","00100" }; break;
                case 'Z': rows = new string[] { "11111","00010","00100","01000","11111" }; break;
                default: rows = new string[] { "11111","10001","00110","00000","00100" }; break;
            }

            bool[,] result = new bool[5, 5];
            for (int y = 0; y < 5; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    // Rows are read top-first and stored transposed as [x, y], so DrawGlyph walks
                    // columns through the first dimension.
                    result[x, y] = rows[y][x] == '1';
                }
            }
            return result;
        }
    }
}
