/*
 * Supplies the neon color palette, two procedurally meshed UI graphics and a theme asset of shared
 * art, audio and volumes. Neon parses its hex colors once into static fields. NeonPanel builds a
 * rounded gradient panel. With the shader named DiamondArrow/Neon Surface it emits one quad and
 * packs size, radius and colors into UV channels for that shader. Otherwise it stacks rounded
 * fills on the CPU. VictoryBurst draws an elliptical glow that fades from its color at the center
 * to transparent at the rim.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DiamondArrow
{
    public static class Neon
    {
        public static readonly Color Pink = Hex("#FF3FA4");
        public static readonly Color Ice = Hex("#7FE3FF");
        public static readonly Color Gold = Hex("#FFC94A");
        public static readonly Color Muted = Hex("#B49AD0");
        public static readonly Color Purple = Hex("#B24BFF");

        public static readonly Color[] ArrowColors = {
            Hex("#FF3FA4"), Hex("#5EE6FF"), Hex("#FFC94A"), Hex("#B37BFF"),
            Hex("#6BE8A8"), Hex("#FF8A5C"), Hex("#A8C4FF"), Hex("#FF7AC8")
        };

        public static Color Hex(string v)
        {
            ColorUtility.TryParseHtmlString(v, out Color c);
            return c;
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class NeonPanel : MaskableGraphic
    {
        public Color top = new Color(0.18f, 0.025f, 0.29f);
        public Color bottom = new Color(0.045f, 0f, 0.085f);
        public Color accent = Neon.Pink;
        public float radius = 24;
        public bool frame = true;
        public bool stripes;
        /// <summary>
        /// Sent to the shader as the style value when frame is on.
        /// </summary>
        public float surface = 1f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // On the shader path one quad carries all the parameters, and corners, frame and
            // stripes are left to the shader.
            if (material != null && material.shader.name == "DiamondArrow/Neon Surface")
            {
                float variant = frame ? surface : stripes ? 6f : 0f;
                // Framed quads extend 4 units past each edge, giving the shader area outside the
                // rect to draw in.
                float bevel = frame ? 4f : 0f;
                // Unframed panels cap the radius at half the shorter side, so a 40×30 rect with
                // radius 24 uses 15.
                float localRadius = frame ? radius : Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f);
                Vector2[] points = {
                    new Vector2(r.xMin - bevel, r.yMin - bevel),
                    new Vector2(r.xMin - bevel, r.yMax + bevel),
                    new Vector2(r.xMax + bevel, r.yMax + bevel),
                    new Vector2(r.xMax + bevel, r.yMin - bevel)
                };
                for (int i = 0; i < 4; i++)
                {
                    UIVertex v = UIVertex.simpleVert;
                    v.position = points[i];
                    v.color = top;
                    // uv0 is the position normalized to the rect and falls slightly below 0 or
                    // above 1 on the bevel. Mathf.Max(1, …) avoids dividing by zero on a collapsed
                    // rect.
                    v.uv0 = new Vector2((points[i].x - r.xMin) / Mathf.Max(1, r.width), (points[i].y - r.yMin) / Mathf.Max(1, r.height));
                    // uv1 packs width, height, radius and style. uv2 and uv3 hold the bottom and
                    // accent colors, and the vertex color holds top.
                    v.uv1 = new Vector4(r.width, r.height, localRadius, variant);
                    v.uv2 = bottom;
                    v.uv3 = accent;
                    vh.AddVert(v);
                }
                vh.AddTriangle(0, 1, 2);
                vh.AddTriangle(0, 2, 3);
                return;
            }
            // On the CPU path five concentric rounded fills, inset by 3, 2, 3, 2 and 2 units, draw
            // a frame 12 units deep around the body.
            if (frame)
            {
                Fill(vh, r, radius, new Color(accent.r, accent.g, accent.b, .18f), new Color(accent.r, accent.g, accent.b, .18f));
                r = Inset(r, 3);
                Fill(vh, r, radius, accent, accent * .65f);
                r = Inset(r, 2);
                Fill(vh, r, radius - 2, Color.white, new Color(.24f, .12f, .34f));
                r = Inset(r, 3);
                Fill(vh, r, radius - 4, new Color(.27f, .12f, .39f), new Color(.8f, .66f, .9f));
                r = Inset(r, 2);
                Fill(vh, r, radius - 6, accent, accent);
                r = Inset(r, 2);
            }
            // The body radius drops by 10 to sit inside the frame's curves, so radius 24 gives 14.
            // Fill clamps any radius too large for the rect.
            Fill(vh, r, Mathf.Max(0, radius - (frame ? 10 : 0)), top, bottom);
            // Stripes are 1-unit lines every 7 units, inset 8 units from the sides and 6 from the
            // top and bottom, at 2.5% alpha.
            if (stripes)
                for (float y = r.yMin + 6; y < r.yMax - 6; y += 7)
                    Quad(vh, new Rect(r.xMin + 8, y, r.width - 16, 1), new Color(1, .4f, .9f, .025f));
        }

        static Rect Inset(Rect r, float p) => new Rect(r.x + p, r.y + p, r.width - 2 * p, r.height - 2 * p);

        static void Quad(VertexHelper vh, Rect r, Color c)
        {
            int o = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector2.zero);
            vh.AddTriangle(o, o + 1, o + 2);
            vh.AddTriangle(o, o + 2, o + 3);
        }

        /// <summary>
        /// Builds a triangle fan from a center vertex and 9 points on each of 4 corner arcs, 36 rim
        /// points in all. Each point is colored by its height, so the gradient runs from bottom to
        /// top.
        /// </summary>
        static void Fill(VertexHelper vh, Rect r, float radius, Color top, Color bottom)
        {
            // Clamping keeps opposite arcs from crossing. A radius of 0 collapses each arc onto
            // its corner point.
            radius = Mathf.Clamp(radius, 0, Mathf.Min(r.width, r.height) / 2);
            int origin = vh.currentVertCount;
            vh.AddVert(r.center, Color.Lerp(bottom, top, .5f), Vector2.zero);
            Vector2[] corners = {
                new Vector2(r.xMax - radius, r.yMax - radius), new Vector2(r.xMin + radius, r.yMax - radius),
                new Vector2(r.xMin + radius, r.yMin + radius), new Vector2(r.xMax - radius, r.yMin + radius)
            };
            for (int c = 0; c < 4; c++)
                for (int s = 0; s <= 8; s++)
                {
                    // Arc c covers c*90 to c*90+90 degrees around its corner center, starting at
                    // the top right, so the rim runs counterclockwise. The last point of one arc
                    // and the first of the next form the straight edge between them.
                    float a = (c * 90 + s * 90f / 8) * Mathf.Deg2Rad;
                    Vector2 p = corners[c] + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                    vh.AddVert(p, Color.Lerp(bottom, top, Mathf.InverseLerp(r.yMin, r.yMax, p.y)), Vector2.zero);
                }
            int first = origin + 1;
            // The modulo joins the last rim vertex back to the first and closes the fan.
            for (int v = 0; v < 36; v++) vh.AddTriangle(origin, first + v, first + (v + 1) % 36);
        }
    }

    /// <summary>
    /// GameAudio reads the music clip, the effect clips and both volumes from this asset, so
    /// soundEffects must follow SoundCue order.
    /// </summary>
    [CreateAssetMenu(menuName = "Diamond Arrow/Neon Theme")]
    public sealed class NeonTheme : ScriptableObject
    {
        public Texture2D icons;
        public Sprite logo;
        public Sprite background;
        public Texture2D avatarAtlas;
        public Sprite closeButton;
        public Font font;
        public Material surfaceMaterial;
        public AudioClip backgroundMusic;
        public AudioClip[] soundEffects;
        [Range(0, 1)] public float musicVolume = .42f;
        [Range(0, 1)] public float effectsVolume = .65f;
        public Color primary = Neon.Pink;
        public Color secondary = Neon.Ice;
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class VictoryBurst : MaskableGraphic
    {
        /// <summary>
        /// Uses the full rect rather than the pixel-adjusted one and builds a 64-segment elliptical
        /// fan. Its rim vertices have zero alpha, so the color fades linearly outward.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = rectTransform.rect;
            Vector2 axes = r.size * 0.5f;
            Vector2 center = r.center;
            Color inner = color, outer = new Color(inner.r, inner.g, inner.b, 0);
            mesh.AddVert(center, inner, Vector2.zero);
            const int rays = 64;
            for (int i = 0; i < rays; i++)
            {
                float a = i * Mathf.PI * 2 / rays;
                Vector2 p = Vector2.Scale(new Vector2(Mathf.Cos(a), Mathf.Sin(a)), axes);
                mesh.AddVert(center + p, outer, Vector2.zero);
            }
            for (int i = 0; i < rays; i++)
            {
                int a = i + 1, b = ((i + 1) % rays) + 1;
                mesh.AddTriangle(0, b, a);
                // Every fourth of the 64 segments is added twice, so with alpha blending those 16
                // wedges appear brighter than their neighbours.
                if (i % 4 == 0) mesh.AddTriangle(0, b, a);
            }
        }
    }
}
