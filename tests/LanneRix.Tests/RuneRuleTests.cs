using System;
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using UnityEngine;
using Xunit;
using Glyph = LanneRix.CapeRunes.Glyph;

namespace LanneRix.Tests
{
    /// <summary>The rules under the rune painting: the cape's frame and projection, the relayouts, the glyph strokes and the title runes.</summary>
    public class RuneRuleTests
    {
        private static readonly Vector3[] Bones = { new Vector3(0f, 1f, 0f), new Vector3(0f, 1.2f, 0f), new Vector3(0f, 1.7f, 0f),
            new Vector3(-0.2f, 1.45f, 0f), new Vector3(0.2f, 1.45f, 0f) };

        /// <summary>
        /// A cape's back panel in a frame on the spine (x right, y up, z back): 6×7 quads of 0.1×0.15 m, each with its own
        /// four vertices, 0.15 m behind, from 0.35 m above the spine down; uv gives a corner's UV from its place and quad.
        /// </summary>
        private static Projection.Frame Panel(Func<float, float, int, Vector2> uv)
        {
            var v = new List<Vector3>();
            var t = new List<Vector2>();
            var tri = new List<int>();
            for (int q = 0; q < 42; q++)
            {
                for (int k = 0; k < 4; k++)
                {
                    float x = -0.3f + (q % 6 + (k & 1)) * 0.1f, y = 0.35f - (q / 6 + (k >> 1)) * 0.15f;
                    v.Add(new Vector3(x, y, -0.15f));
                    t.Add(uv(x, y, q));
                }
                tri.AddRange(new[] { 4 * q, 4 * q + 1, 4 * q + 2, 4 * q + 1, 4 * q + 3, 4 * q + 2 });
            }
            return new Projection.Frame { V = v.ToArray(), Uv = t.ToArray(), Tri = tri.ToArray(), Origin = Vector3.zero,
                Up = Vector3.up, Back = Vector3.back, Right = Vector3.right, YTop = 0.35f };
        }

        /// <summary>A quad's corner UVs: its own square (lo..hi) of the sheet, the same for every quad.</summary>
        private static Func<float, float, int, Vector2> Square(float lo, float hi) => (x, y, q) => new Vector2(
            Mathf.RoundToInt((x + 0.3f) / 0.1f) - q % 6 > 0.5f ? hi : lo, Mathf.RoundToInt((0.35f - y) / 0.15f) - q / 6 > 0.5f ? hi : lo);

        // Laid out within the sheet: a UV of exactly 1 wraps to 0, and a triangle across the seam is left out.
        private static Vector2 Plain(float x, float y, int q) => new Vector2((x + 0.31f) / 0.62f, (y + 0.71f) / 1.1f);
        private static Vector2 Mirrored(float x, float y, int q) => new Vector2(Mathf.Abs(x) / 0.31f, (y + 0.71f) / 1.1f);

        private static Color32[] White(int n) => Enumerable.Repeat(new Color32(255, 255, 255, 255), n).ToArray();

        /// <summary>Whether the texel at (u, v) of a 200×200 bitmap took the red tint.</summary>
        private static bool Red(Color32[] px, float u, float v) => px[(int)(v * 200) * 200 + (int)(u * 200)].g < 128;

        /// <summary>A renderer bound to bones at the given places (bindposes from the same places scaled by meshScale).</summary>
        private static SkinnedMeshRenderer Rig(string[] names, Vector3[] at, float meshScale, Projection.Frame panel, out Transform root)
        {
            root = new GameObject("rig").transform;
            Transform[] bones = new Transform[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                bones[i] = new GameObject(names[i]).transform;
                bones[i].SetParent(root, false);
                bones[i].localPosition = at[i];
            }
            SkinnedMeshRenderer smr = new GameObject("cape").AddComponent<SkinnedMeshRenderer>();
            smr.bones = bones;
            smr.sharedMesh = new Mesh
            {
                vertices = panel.V.Select(p => (p + new Vector3(0f, 1.2f, 0f)) * meshScale).ToArray(),
                uv = panel.Uv, triangles = panel.Tri,
                bindposes = at.Select(p => Matrix4x4.TRS(-p * meshScale, Quaternion.identity, Vector3.one)).ToArray(),
            };
            return smr;
        }

        private static readonly VectorNear Near = new VectorNear();

        private sealed class VectorNear : IEqualityComparer<Vector3>, IEqualityComparer<(float, float, float)>
        {
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-4f;
            public bool Equals((float, float, float) a, (float, float, float) b) => Equals(new Vector3(a.Item1, a.Item2, a.Item3), new Vector3(b.Item1, b.Item2, b.Item3));
            public int GetHashCode(Vector3 v) => 0;
            public int GetHashCode((float, float, float) v) => 0;
        }

        [Fact]
        public void FrameIsTakenFromTheBones_InMetres_WithBackFromTheShoulderPair_OrFailsWithItsReason()
        {
            _ = World.Session;
            Projection.Frame panel = Panel(Plain);
            string[] names = { "Hips", "Spine", "Head", "LeftShoulder", "RightShoulder" };

            // A mesh made in centimetres is measured in metres (Hips–Head 0.7 m in the world).
            SkinnedMeshRenderer smr = Rig(names, Bones, 100f, panel, out Transform root);
            Assert.True(Projection.TryFrame("c", smr, smr.sharedMesh, root, out Projection.Frame f));
            Assert.Equal(0.35f, f.YTop, 3);
            Assert.Equal((0f, 1.2f, 0f), (f.Origin.x, f.Origin.y, f.Origin.z), Near);
            Assert.Equal(Vector3.back, f.Back, Near);
            Assert.Equal(Vector3.right, f.Right, Near);

            // Shoulders named the wrong way round: the live forward turns back and right the right way again.
            smr = Rig(names, new[] { Bones[0], Bones[1], Bones[2], Bones[4], Bones[3] }, 1f, panel, out root);
            Assert.True(Projection.TryFrame("c", smr, smr.sharedMesh, root, out f));
            Assert.Equal(Vector3.back, f.Back, Near);
            Assert.Equal(Vector3.right, f.Right, Near);

            // Without a pair, back is against the live forward; without a head the neck serves.
            smr = Rig(new[] { "Hips", "Spine", "Neck" }, Bones.Take(3).ToArray(), 1f, panel, out root);
            Assert.True(Projection.TryFrame("c", smr, smr.sharedMesh, root, out f));
            Assert.Equal(Vector3.back, f.Back, Near);

            smr = Rig(new[] { "Hips", "Spine" }, Bones.Take(2).ToArray(), 1f, panel, out root);
            Assert.False(Projection.TryFrame("c", smr, smr.sharedMesh, root, out f));
            Assert.Contains("c: кости не найдены (Hips 0, Spine 1, Head -1", Plugin.Log.Lines.Last());
            smr = Rig(names, new[] { Bones[0], Bones[1], Bones[0], Bones[3], Bones[4] }, 1f, panel, out root);
            Assert.False(Projection.TryFrame("c", smr, smr.sharedMesh, root, out f));
            Assert.Contains("c: кости Hips и Head совпадают", Plugin.Log.Lines.Last());
            smr = Rig(names, Bones, 1f, panel, out root);
            smr.sharedMesh.uv = panel.Uv.Take(10).ToArray();
            Assert.False(Projection.TryFrame("c", smr, smr.sharedMesh, root, out f));
            Assert.Contains("c: нет данных меша (вершин 168, UV 10", Plugin.Log.Lines.Last());
        }

        [Fact]
        public void ProjectionPaintsTheStrokesOnTheBack_NotOnTexelsSharedByTwoPlaces_AndMirroredHalvesOneSideEach()
        {
            _ = World.Session;
            Color red = Color.red;
            // isa, 0.3 m high, centred 0.35 m below the top (the spine's height): a stroke up the middle.
            Color32[] px = White(200 * 200);
            int hit = Projection.Paint(Panel(Plain), Glyph("isa"), 200, 200, 0.3f, 0.035f, 0.35f, red, 1f, px, null, 0);
            Assert.InRange(hit, 500, 1000);
            Assert.True(Red(px, 0.5f, 0.71f / 1.1f));
            Assert.False(Red(px, 0.79f, 0.71f / 1.1f));
            Assert.False(Red(px, 0.5f, 0.96f / 1.1f));

            // A second layer 0.5 m higher on the same texels: those texels belong to two places and stay clean.
            Projection.Frame one = Panel(Plain);
            Projection.Frame two = new Projection.Frame { V = one.V.Concat(one.V.Select(p => p + new Vector3(0f, 0.5f, 0f))).ToArray(),
                Uv = one.Uv.Concat(one.Uv).ToArray(), Tri = one.Tri.Concat(one.Tri.Select(i => i + one.V.Length)).ToArray(),
                Origin = one.Origin, Up = one.Up, Back = one.Back, Right = one.Right, YTop = one.YTop };
            Assert.Equal(0, Projection.Paint(two, Glyph("isa"), 200, 200, 0.3f, 0.035f, 0.35f, red, 1f, White(200 * 200), null, 0));

            // Mirrored halves: fehu's stem (x = -0.0525) is drawn only by the left side, low on the stem (y -0.1).
            Color32[] left = White(200 * 200), right = White(200 * 200);
            Projection.Paint(Panel(Mirrored), Glyph("fehu"), 200, 200, 0.3f, 0.035f, 0.35f, red, 1f, left, null, -1);
            Projection.Paint(Panel(Mirrored), Glyph("fehu"), 200, 200, 0.3f, 0.035f, 0.35f, red, 1f, right, null, 1);
            Assert.True(Red(left, 0.0525f / 0.31f, 0.61f / 1.1f));
            Assert.False(Red(right, 0.0525f / 0.31f, 0.61f / 1.1f));
        }

        private static Glyph Glyph(string name) => CapeRunes.Glyphs.Get(name);

        private static string Text(IEnumerable<float> xs) =>
            string.Join(" ", xs.Select(x => x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));

        [Fact]
        public void RelayoutMovesSmallNearIslandsToTheRightHalf_AndTheMirrorGetsItsOwnSubmesh()
        {
            _ = World.Session;
            // Feathers: every quad on one shared patch. The 30 within reach move into slots of the doubled sheet.
            Projection.Frame feathers = Panel(Square(0.45f, 0.55f));
            Relayout.Result r = Relayout.Build(feathers, 0f, 0.2f, 100, 100);
            Assert.Equal((30, 30, 0), (r.Pieces, r.Slots.Count, r.Skipped));
            Assert.All(r.Slots, s => Assert.True(s.Dst.x >= 100 && s.Dst.x + s.Dst.width <= 200 && s.Dst.y + s.Dst.height <= 100));
            Assert.All(Enumerable.Range(0, 120), v => Assert.True(r.Uv[v].x > 0.5f));
            Assert.All(Enumerable.Range(120, 48), v => Assert.True(Mathf.Abs(r.Uv[v].x - feathers.Uv[v].x / 2f) < 1e-5f));
            // A smaller sheet holds fewer; the rest stay on the left.
            Relayout.Result small = Relayout.Build(feathers, 0f, 0.2f, 50, 50);
            Assert.Equal((30, 16, 14), (small.Pieces, small.Slots.Count, small.Skipped));
            // Islands spanning the whole sheet do not move.
            Assert.Equal(0, Relayout.Build(Panel(Square(0.05f, 0.95f)), 0f, 0.2f, 100, 100).Pieces);

            // The doubled sheet: a copy in both halves, each slot's source pasted at its place.
            Color32[] src = Enumerable.Range(0, 100 * 100).Select(i => new Color32((byte)(i % 100), (byte)(i / 100), 0, 255)).ToArray();
            Color32[] wide = Relayout.Expand(src, 100, 100, r.Slots);
            Relayout.Slot last = r.Slots.Last();
            Assert.Equal(src[(last.Src.y + 3) * 100 + last.Src.x + 5], wide[(last.Dst.y + 3) * 200 + last.Dst.x + 5]);
            Assert.Equal(src[99 * 100 + 99], wide[99 * 200 + 199]);
            Assert.Equal(src[99 * 100 + 99], Relayout.Tile(src, 100, 100)[99 * 200 + 99]);

            Assert.True(Relayout.IsMirrored(Panel(Mirrored), 0f, 0.2f));
            Assert.False(Relayout.IsMirrored(Panel(Plain), 0f, 0.2f));
            // The left half within reach (3 columns × 5 rows of quads) gets copies of its vertices in one more submesh.
            Projection.Frame m = Panel(Mirrored);
            Mesh mesh = new Mesh { vertices = m.V, uv = m.Uv, triangles = m.Tri };
            Relayout.MirrorResult mr = Relayout.BuildMirror(mesh, m, 0f, 0.22f, 100, 100);
            Assert.Equal((60, 2, 90), (mr.Added, mr.Sub.Length, mr.Sub[1].Length));
            Mesh copy = Relayout.MirrorMesh(mesh, mr);
            Assert.Equal((228, 2), (copy.vertexCount, copy.subMeshCount));
            Assert.Equal(mesh.triangles.Length, copy.triangles.Length);
        }

        [Fact]
        public void GlyphStrokes_TierMarks_AndTheTitleRunes()
        {
            _ = World.Session;
            // Every sail rune and the three special glyphs exist, in whole strokes within their extent.
            foreach (string name in Sails.Runes.Concat(new[] { "seadragon", "raft", "cart" }))
            {
                Glyph g = CapeRunes.Glyphs.Get(" " + name.ToUpperInvariant() + " ");
                Assert.True(g != null && g.Strokes.Length > 0 && g.Strokes.Length % 4 == 0 && g.Thin.Length % 4 == 0, name);
                Assert.True(g.Strokes.Concat(g.Thin).All(c => Mathf.Abs(c) <= g.Extent), name);
            }
            Glyph isa = new Glyph("isa", 0f, -2f, 0f, 1f);
            Assert.Equal((2f, 1f), (isa.Extent, isa.WidthMax));
            Assert.Equal(-0.1f, isa.EdgeDist(0f, 0f, 1f, 0.1f), 4);
            Assert.Equal(0.4f, isa.EdgeDist(0f, 1.5f, 1f, 0.1f), 4);
            Glyph thin = new Glyph("t", new[] { 0f, -1f, 0f, 1f }, 0f, 0.8f, new[] { -1f, 0.5f, 1f, 0.5f }, 1.5f);
            Assert.Equal((1f, 1.5f), (thin.Scale, thin.WidthMax));
            Assert.Equal(-0.15f, thin.EdgeDist(0.5f, 0.5f, 1f, 0.1f), 4);

            // Marks: tier − 1 of them under the rune, centred, step apart; none, tier 1 or no kind keep the glyph.
            Glyph fehu = CapeRunes.Glyphs.Get("fehu");
            Glyph bars = fehu.WithTierMarks(3, "bars", 0.2f, 0.3f);
            Assert.Equal("fehu+bars2", bars.Name);
            Assert.Equal("-0.3 -1.2 0 -1.2 0 -1.2 0.3 -1.2", Text(bars.Strokes.Skip(fehu.Strokes.Length)));
            Glyph dots = fehu.WithTierMarks(20, " Dots", -1f, 0f);
            Assert.Equal("fehu+dots8", dots.Name);
            Assert.Equal("0.175 -1 0.175 -1", Text(dots.Strokes.Skip(fehu.Strokes.Length + 7 * 4)));
            Assert.Same(fehu, fehu.WithTierMarks(1, "bars", 0.2f, 0.3f));
            Assert.Same(fehu, fehu.WithTierMarks(4, "none", 0.2f, 0.3f));

            // Title → code → rune key and tier → glyph and tier colour (or the widow's own colour and glow).
            Assert.True(CapeRunes.TitleRunes.TryForName("Гроза Севера", out Glyph g3, out Color c3, out int t3, out float glow3));
            Assert.Equal(("hagalaz", 3, "A45645", 0f), (g3.Name, t3, ColorUtility.ToHtmlStringRGB(c3), glow3));
            Assert.True(CapeRunes.TitleRunes.TryForName("Укротивший вдову", out Glyph gw, out Color cw, out int tw, out float glow));
            Assert.Equal(("seadragon", "4A0A0A", 0.45f), (gw.Name, ColorUtility.ToHtmlStringRGB(cw), glow));
            Assert.False(CapeRunes.TitleRunes.TryForName("Нет такого", out _, out _, out _, out _));
            Assert.Equal(("saga:3", 3), CapeRuneKeys.TryKey("saga:3:full", out string k, out int tier) ? (k, tier) : ("", 0));
            Assert.Equal(("saga", 2), CapeRuneKeys.TryKey("saga:2", out k, out tier) ? (k, tier) : ("", 0));
            Assert.Equal(("sea", 1), CapeRuneKeys.TryKey("sea:x", out k, out tier) ? (k, tier) : ("", 0));
            Assert.False(CapeRuneKeys.TryKey("cart:one", out k, out tier));
            Assert.Equal(0.4f, CapeRuneKeys.Glow(float.NaN, -1f, 0.4f));
            Dictionary<string, string> map = CapeRuneKeys.Merge(CapeRuneKeys.DefaultTable, " smith = fehu ,=isa,troll");
            Assert.Equal(("fehu", "algiz", false), (map["smith"], map["armorer"], map.ContainsKey("")));
            PluginConfig.CapeRuneColors.Value = "FF0000,,00FF00";
            Assert.Equal(("FF0000", "A88A44", "00FF00", "3A7D6E", "FF0000"), (CapeRunes.TitleRunes.TierColor(1),
                CapeRunes.TitleRunes.TierColor(2), CapeRunes.TitleRunes.TierColor(3), CapeRunes.TitleRunes.TierColor(9), CapeRunes.TitleRunes.TierColor(0)));
            PluginConfig.CapeRuneColors.Value = PluginConfig.CapeRuneColorsDefault;
        }
    }
}
