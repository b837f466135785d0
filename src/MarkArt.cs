/*
 * Builds and caches the small square sprites used as map discovery markers. Each marker kind picks
 * a lambda that returns, for a point in a unit square, the distance to its outline strokes, a
 * glyph-fill weight and a glyph colour. Mark samples that lambda once per pixel centre, turns the
 * distance into a gold band with an anti-aliased edge and a vertical gradient, and composites a
 * dark glyph and halo under it. DistSeg, DistPoly, Inside and RoundRectDist supply the geometry.
 * ThemeArt instead looks up a ready-made sprite by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelveRix
{
    // The map's discovery symbols: a gold outlined shape with a dark glyph, drawn from
    // distance fields with smoothed edges.
    public static class MarkArt
    {
        /// <summary>
        /// Texture pixels per unit of the requested size, so a size of 24 gives a 48 by 48 texture.
        /// </summary>
        const int Ppu = 2;

        /// <summary>
        /// The two gradient ends: row 0 at the bottom gets GoldBottom, and the top row approaches
        /// GoldTop, since the blend factor is y/px.
        /// </summary>
        static readonly Color GoldTop = Hex("#f3d79a");
        static readonly Color GoldBottom = Hex("#9c7640");
        /// <summary>
        /// Never cleared. An entry whose sprite Unity has destroyed compares equal to null, so Mark
        /// rebuilds it and overwrites the entry.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        public static Color Hex(string h)
        {
            // An unparsable string gives white instead of throwing.
            return ColorUtility.TryParseHtmlString(h, out Color c) ? c : Color.white;
        }

        // Runeheim UI's named art, or null when it is not there.
        public static Sprite ThemeArt(string name)
        {
            // Returns null when the type is not loaded, the static method is absent, the call
            // throws, or the result is not a Sprite.
            try
            {
                Type t = AccessTools.TypeByName("RuneheimUI.IconSkin");
                MethodInfo m = t != null ? AccessTools.Method(t, "ThemeArt", new[] { typeof(string) }) : null;
                return m != null ? m.Invoke(null, new object[] { name }) as Sprite : null;
            }
            catch { return null; }
        }

        public static Sprite Mark(string kind, float size, Color tint)
        {
            int px = Mathf.RoundToInt(size * Ppu);
            // The key holds the kind, the pixel size and the tint without alpha, so tints that
            // differ only in alpha share one sprite.
            string key = "mapmark_" + kind + "_" + px + "_" + ColorUtility.ToHtmlStringRGB(tint);
            if (cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;

            // The width of one pixel in the sampling square, which spans -0.5 to 0.5 on each axis.
            float step = 1f / px;
            // Example: at 48 px the step is about 0.0208, so 2.4*step*2 is about 0.1 and that is
            // the width. At 200 px the product is 0.024, so the 0.06 floor applies.
            float edge = Mathf.Max(0.06f, 2.4f * step * 2f);   // outline band width
            // Equal to the unclamped band width, so at larger sizes the dark halo reaches further
            // past the gold than the band is wide.
            float soft = 2.4f * step * 2f;                     // glyph reach beyond the outline
            Color dark = new Color(0.05f, 0.05f, 0.06f, 1);

            // Distances are unsigned distances to the strokes, not signed shape distances. The
            // weight is 1 inside the glyph region and 0 elsewhere.
            Func<Vector2, (float dist, float tintW, Color dk)> shape;
            switch (kind)
            {
                case "crypt":  // a stone door arch
                    shape = p =>
                    {
                        // An arch with sides from -0.36 to 0.02 and a half-circle top of radius
                        // 0.24, closed by a wider base line.
                        float d = Mathf.Min(RoundRectDist(p, 0f, -0.36f, 0.24f, 0.02f),
                                            DistSeg(p, new Vector2(-0.36f, -0.36f), new Vector2(0.36f, -0.36f)));
                        // Fills the arch: inside the side walls, above the base, and either below
                        // the springing line or within the top circle.
                        return (d, (Mathf.Abs(p.x) < 0.24f && p.y > -0.36f && (p.y < 0.02f || (p - new Vector2(0f, 0.02f)).magnitude < 0.24f)) ? 1f : 0f, dark);
                    };
                    break;
                case "sunken":  // a vessel under the water
                    shape = p =>
                    {
                        // The same arch, smaller and higher, with two shorter lines beneath it.
                        float d = Mathf.Min(RoundRectDist(p, 0f, -0.18f, 0.2f, 0.12f),
                            Mathf.Min(DistSeg(p, new Vector2(-0.38f, -0.26f), new Vector2(0.38f, -0.26f)),
                                      DistSeg(p, new Vector2(-0.3f, -0.38f), new Vector2(0.3f, -0.38f))));
                        return (d, (Mathf.Abs(p.x) < 0.2f && p.y > -0.18f && (p.y < 0.12f || (p - new Vector2(0f, 0.12f)).magnitude < 0.2f)) ? 1f : 0f, dark);
                    };
                    break;
                case "cave":    // a cave mouth in the mountains
                    // The outline is closed, so the edge from the last vertex back to the first
                    // draws the base line.
                    Func<Vector2, float> mtn = p => DistPoly(p, new[]
                    {
                        new Vector2(-0.42f, -0.32f), new Vector2(-0.08f, 0.34f),
                        new Vector2(0.06f, 0.14f), new Vector2(0.16f, 0.26f),
                        new Vector2(0.42f, -0.32f)
                    });
                    // The glyph is a narrower round-topped opening of half-width 0.13, rising from
                    // the base.
                    shape = p => (mtn(p), (Mathf.Abs(p.x) < 0.13f && p.y > -0.32f && (p.y < -0.12f || (p - new Vector2(0f, -0.12f)).magnitude < 0.13f)) ? 1f : 0f, dark);
                    break;
                case "mine":    // a mining tool
                    shape = p =>
                    {
                        float d = Mathf.Min(DistSeg(p, new Vector2(-0.3f, -0.36f), new Vector2(0.22f, 0.24f)),
                            Mathf.Min(DistSeg(p, new Vector2(-0.06f, 0.36f), new Vector2(0.24f, 0.2f)),
                                      DistSeg(p, new Vector2(0.24f, 0.2f), new Vector2(0.38f, -0.1f))));
                        // No filled glyph; only the halo darkens around the strokes.
                        return (d, 0f, dark);
                    };
                    break;
                case "camp":    // a tent, with the fire inside
                    Func<Vector2, float> tent = p => DistPoly(p, new[]
                    {
                        new Vector2(-0.38f, -0.32f), new Vector2(0f, 0.22f), new Vector2(0.38f, -0.32f)
                    });
                    // The tent triangle plus a pole above the apex and a short pennant stroke. The
                    // fill is a small triangle at the door.
                    shape = p => (Mathf.Min(tent(p), Mathf.Min(DistSeg(p, new Vector2(0f, 0.22f), new Vector2(0f, 0.42f)), DistSeg(p, new Vector2(0f, 0.42f), new Vector2(0.16f, 0.36f)))),
                                  Inside(p, new[] { new Vector2(-0.08f, -0.32f), new Vector2(0f, -0.14f), new Vector2(0.08f, -0.32f) }) ? 1f : 0f, dark);
                    break;
                case "tar":     // a drop of oil
                    shape = p =>
                    {
                        Vector2 c = p - new Vector2(0f, -0.1f);
                        // Signed distance to the circle; its absolute value is the distance to the
                        // rim.
                        float round = c.magnitude - 0.24f;
                        Vector2[] tail = { new Vector2(-0.2f, 0.02f), new Vector2(0f, 0.4f), new Vector2(0.2f, 0.02f) };
                        float tailDist = DistPoly(p, tail);
                        bool body = round < 0f || Inside(p, tail);
                        // The fill covers the circle or the tail triangle, and uses a slightly
                        // darker colour than the other kinds.
                        return (Mathf.Min(Mathf.Abs(round), tailDist), body ? 1f : 0f, new Color(0.02f, 0.02f, 0.03f, 1));
                    };
                    break;
                // Any kind not listed above, including unknown strings, is drawn as this crystal.
                default:        // an ore crystal, filled with the tint
                    Func<Vector2, float> gem = p => DistPoly(p, new[]
                    {
                        new Vector2(0f, 0.42f), new Vector2(0.3f, 0.12f), new Vector2(0.2f, -0.36f),
                        new Vector2(-0.2f, -0.36f), new Vector2(-0.3f, 0.12f)
                    });
                    // The crystal is filled with the caller's tint instead of a dark colour, and a
                    // horizontal line marks its facet.
                    shape = p => (Mathf.Min(gem(p), DistSeg(p, new Vector2(-0.3f, 0.12f), new Vector2(0.3f, 0.12f))),
                                  Inside(p, new[] { new Vector2(0f, 0.42f), new Vector2(0.3f, 0.12f), new Vector2(0.2f, -0.36f), new Vector2(-0.2f, -0.36f), new Vector2(-0.3f, 0.12f) }) ? 1f : 0f,
                                  tint);
                    break;
            }

            // Stored row by row from the bottom, the order that SetPixels expects.
            Color[] pixels = new Color[px * px];
            for (int y = 0; y < px; y++)
            {
                for (int x = 0; x < px; x++)
                {
                    // Pixel centres mapped into the square. At 48 px, x = 0 gives 0.5/48 - 0.5,
                    // about -0.49.
                    Vector2 p = new Vector2((x + 0.5f) / px - 0.5f, (y + 0.5f) / px - 0.5f);
                    var (dist, tw, dk) = shape(p);
                    // A one-pixel linear ramp on the edge of the band. At 48 px with a width of
                    // 0.1, a distance of 0.05 gives 0.5, and a distance one step nearer the stroke
                    // gives 1.
                    float tileA = Mathf.Clamp01((edge / 2f - dist) / step + 0.5f);
                    // The same ramp pushed out by soft and capped at 0.6, which leaves a dim halo
                    // beyond the gold.
                    float glyphA = Mathf.Clamp01((edge / 2f + soft - dist) / step + 0.5f) * 0.6f;  // the glyph is dimmer than the gold
                    Color gold = Color.Lerp(GoldBottom, GoldTop, (float)y / px);
                    Color glyph = tw > 0f ? dk : new Color(0.03f, 0.03f, 0.035f, 1);
                    // A filled glyph region is fully covered; elsewhere only the halo applies.
                    float glyphOver = Mathf.Max(tw, glyphA);
                    // Gold is composited over the glyph with the standard over rule.
                    float a = tileA + glyphOver * (1f - tileA);
                    // Colour sums are weighted by coverage and divided by the total alpha to give
                    // straight alpha. A zero alpha short-cuts to transparent, which also avoids
                    // dividing by zero.
                    pixels[y * px + x] = a <= 0f ? new Color(0, 0, 0, 0)
                        : new Color((gold.r * tileA + glyph.r * glyphOver * (1f - tileA)) / a,
                                    (gold.g * tileA + glyph.g * glyphOver * (1f - tileA)) / a,
                                    (gold.b * tileA + glyph.b * glyphOver * (1f - tileA)) / a, a);
                }
            }
            Texture2D tex = new Texture2D(px, px, TextureFormat.RGBA32, false) { name = "rhqol_" + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixels(pixels);
            // No mipmaps, and the texture is made non-readable, so its pixels cannot be read back
            // on the CPU afterwards.
            tex.Apply(false, true);
            // Centre pivot at 200 pixels per unit.
            Sprite s = Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f), 200f);
            s.name = key;
            cache[key] = s;
            return s;
        }

        // Distance from a point to a line segment.
        internal static float DistSeg(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // The projection of p onto the segment is clamped to the ends, so points beyond an end
            // measure to that endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// An even-odd ray cast: it toggles for each edge that a rightward horizontal ray from p
        /// crosses. Edges that do not straddle p.y are skipped before the division, so horizontal
        /// edges never divide by zero.
        /// </summary>
        internal static bool Inside(Vector2 p, Vector2[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if (poly[i].y > p.y != poly[j].y > p.y &&
                    p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// The distance to the closed outline, including the edge from the last vertex to the
        /// first.
        /// </summary>
        internal static float DistPoly(Vector2 p, Vector2[] poly)
        {
            // A start value larger than any distance within the unit square, whose diagonal is
            // about 1.41. An empty polygon returns it.
            float d = 9f;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                d = Mathf.Min(d, DistSeg(p, poly[j], poly[i]));
            return d;
        }

        // A rectangle's sides with a rounded top; the rounding's radius is the half width.
        internal static float RoundRectDist(Vector2 p, float cx, float bottom, float hw, float top)
        {
            // Only the two sides are measured; no bottom edge is drawn.
            float d = Mathf.Min(DistSeg(p, new Vector2(cx - hw, bottom), new Vector2(cx - hw, top)),
                                DistSeg(p, new Vector2(cx + hw, bottom), new Vector2(cx + hw, top)));
            var c = p - new Vector2(cx, top);
            // Only the upper half of the circle counts, measured as the distance to its rim.
            if (c.y >= 0f) d = Mathf.Min(d, Mathf.Abs(c.magnitude - hw));
            return d;
        }
    }
}
