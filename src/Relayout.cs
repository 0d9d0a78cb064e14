using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanneRix
{
    // UV islands that reach the decal get moved into the empty right half of
    // the atlas. Every pair is written down: where it came from before and
    // where it is pasted now.
    internal static class Relayout
    {
        internal sealed class Slot
        {
            public RectInt Src;
            public RectInt Dst;
            public float Cx;
            public float Cy;
        }

        internal sealed class Result
        {
            public Vector2[] Uv;
            public List<Slot> Slots = new List<Slot>();
            public int Pieces;
            public int Skipped;
        }

        private sealed class Piece
        {
            public int Tris;
            public int Verts;
            public float MaxU, MaxV, SumX, SumY;
            public float MinU = 1f, MinV = 1f;
            public bool Near;
        }

        // Small islands that reach the area get a slot in the right half of the
        // doubled atlas and their UVs are pointed there; all other UVs are
        // squeezed into the left half.
        public static Result Build(Projection.Frame f, float yc, float reach, int w, int h)
        {
            var n = f.V.Length;
            int[] parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Uniting vertices through the triangles that share them groups them into connected
            // islands in index space. Vertices split along a UV seam fall into separate islands.
            for (int t = 0; t + 2 < f.Tri.Length; t += 3)
            {
                Union(parent, f.Tri[t], f.Tri[t + 1]);
                Union(parent, f.Tri[t], f.Tri[t + 2]);
            }

            var pieces = new Dictionary<int, Piece>();
            for (int t = 0; t + 2 < f.Tri.Length; t += 3)
                Get(pieces, Find(parent, f.Tri[t])).Tris++;
            for (int v = 0; v < n; v++)
            {
                var p = Get(pieces, Find(parent, v));
                p.Verts++;
                // Wrapped UVs are folded into 0..1 before the bounds are taken, so an island that
                // crosses a tile edge gets bounds spanning almost the whole tile and is then
                // dropped by the size check.
                var u = Mathf.Repeat(f.Uv[v].x, 1f);
                var vv = Mathf.Repeat(f.Uv[v].y, 1f);
                p.MinU = Mathf.Min(p.MinU, u); p.MaxU = Mathf.Max(p.MaxU, u);
                p.MinV = Mathf.Min(p.MinV, vv); p.MaxV = Mathf.Max(p.MaxV, vv);
                var x = f.X(f.V[v]); var y = f.Y(f.V[v]) - yc;
                p.SumX += x; p.SumY += y;
                // An island counts as near if any single vertex lies within reach plus 0.15 of the
                // centre on both axes and in front by more than 0.03, so one vertex is enough to
                // pull the whole island along.
                if (Mathf.Abs(x) < reach + 0.15f && Mathf.Abs(y) < reach + 0.15f && f.Z(f.V[v]) > 0.03f) p.Near = true;
            }

            var res = new Result { Uv = new Vector2[n] };
            // The original UVs go into the left half; wrapped coordinates are
            // folded back into 0..1 first.
            for (int v = 0; v < n; v++)
                res.Uv[v] = new Vector2(Mathf.Repeat(f.Uv[v].x, 1f) * 0.5f, Mathf.Repeat(f.Uv[v].y, 1f));
            // One slot per island, padded by two pixels on every side so that bilinear
            // samples near the edges never pick up the neighbour.
            var map = new Dictionary<int, Slot>();
            int cx = 0, cy = 0, rowH = 0;
            foreach (var kv in pieces)
            {
                var p = kv.Value;
                if (!p.Near || p.Tris > 64) continue;          // only small islands ride along
                // Islands covering more than a quarter by a quarter of the atlas
                // are too large to move.
                if ((p.MaxU - p.MinU) * (p.MaxV - p.MinV) > 0.25f * 0.25f) continue;
                res.Pieces++;
                // The two pixels of padding are clamped to the sheet, so islands at the border
                // keep a rectangle of at least one pixel that still fits inside w by h.
                int x0 = Mathf.Clamp(Mathf.FloorToInt(p.MinU * w) - 2, 0, w - 1);
                int x1 = Mathf.Clamp(Mathf.CeilToInt(p.MaxU * w) + 2, 1, w);
                int y0 = Mathf.Clamp(Mathf.FloorToInt(p.MinV * h) - 2, 0, h - 1);
                int y1 = Mathf.Clamp(Mathf.CeilToInt(p.MaxV * h) + 2, 1, h);
                var src = new RectInt(x0, y0, Mathf.Max(1, x1 - x0), Mathf.Max(1, y1 - y0));
                if (cx + src.width > w) { cx = 0; cy += rowH + 2; rowH = 0; }
                // Rows are filled left to right and never revisited, so once the right half is
                // full every later island is counted as skipped and keeps its left-half UV.
                if (cy + src.height > h) { res.Skipped++; continue; }     // atlas is full, leave it as is
                var slot = new Slot
                {
                    Src = src,
                    Dst = new RectInt(w + cx, cy, src.width, src.height),
                    Cx = p.SumX / p.Verts, Cy = p.SumY / p.Verts
                };
                map[kv.Key] = slot;
                res.Slots.Add(slot);
                cx += src.width + 2;
                rowH = Mathf.Max(rowH, src.height);
            }

            for (int v = 0; v < n; v++)
            {
                if (!map.TryGetValue(Find(parent, v), out var s)) continue;
                var u = Mathf.Repeat(f.Uv[v].x, 1f) * w - s.Src.x + s.Dst.x;
                var y = Mathf.Repeat(f.Uv[v].y, 1f) * h - s.Src.y + s.Dst.y;
                // The pixel position is divided by twice the width because the sheet is now 2w
                // wide. For example, with w = 1024 a UV of 0.25 becomes pixel 256; with Src.x 254
                // and Dst.x 1030 that gives 1032, and the new u is 1032 / 2048 ≈ 0.504.
                res.Uv[v] = new Vector2(u / (2f * w), y / h);
            }
            return res;
        }

        // The atlas is doubled and the source pixels are pasted at their new place.
        public static Color32[] Expand(Color32[] src, int w, int h, List<Slot> slots)
        {
            int nw = w * 2;
            // Tile first copies the sheet into both halves, so anything not overwritten on the
            // right keeps a copy of the left pixels.
            var dst = Tile(src, w, h);
            foreach (var s in slots)
                for (int row = 0; row < s.Src.height; row++)
                    System.Array.Copy(src, (s.Src.y + row) * w + s.Src.x,
                                      dst, (s.Dst.y + row) * nw + s.Dst.x, s.Src.width);
            return dst;
        }

        // True when at least half of the vertices near the area on the negative
        // side have a twin on the positive side at the mirrored place with the same UV.
        public static bool IsMirrored(Projection.Frame f, float yc, float reach)
        {
            var neg = new List<int>(); var pos = new List<int>();
            for (int v = 0; v < f.V.Length; v++)
            {
                var x = f.X(f.V[v]);
                if (Mathf.Abs(f.Y(f.V[v]) - yc) > reach + 0.15f || Mathf.Abs(x) > reach + 0.15f
                    || f.Z(f.V[v]) < 0.03f || Mathf.Abs(x) < 0.01f) continue;
                (x < 0 ? neg : pos).Add(v);
            }
            // With fewer than three candidates on the negative side, the model is treated as not
            // mirrored.
            if (neg.Count < 3) return false;
            int hit = 0;
            foreach (var a in neg)
                foreach (var b in pos)
                {
                    // A twin needs an x within 0.01 of the negated x, a y within 0.01, and a UV
                    // that is equal to within 1e-3.
                    if (Mathf.Abs(f.X(f.V[b]) + f.X(f.V[a])) >= 0.01f) continue;
                    if (Mathf.Abs(f.Y(f.V[b]) - f.Y(f.V[a])) >= 0.01f) continue;
                    if ((f.Uv[a] - f.Uv[b]).sqrMagnitude >= 1e-6f) continue;
                    hit++; break;
                }
            // Each negative vertex counts at most once, because the inner loop stops at its first
            // twin.
            return hit * 2 >= neg.Count;
        }

        // A copy of the mesh in which the triangles that reach into the area on
        // the negative side use their own copies of the vertices.
        internal sealed class MirrorResult
        {
            public Slot Slot;
            public Vector3[] V, N, VMetres;
            public Vector2[] Uv2, Uv3, Uv4;
            public Vector4[] T;
            public Color32[] C;
            public BoneWeight[] BW;
            public Vector2[] Uv;
            public int[][] Sub;
            public int[] Tri;                  // all submeshes
            public int Added, Tris;
        }

        public static MirrorResult BuildMirror(Mesh mesh, Projection.Frame f, float yc, float reach, int w, int h)
        {
            var v = mesh.vertices;
            var nrm = mesh.normals;
            var tan = mesh.tangents;
            var col = mesh.colors32;
            var bw = mesh.boneWeights;
            int s = v.Length;
            var toCopy = new Dictionary<int, int>();
            var picked = new List<int>();
            var subs = new int[mesh.subMeshCount][];
            float xMin = -reach - 0.05f, xMax = 0.05f, yMin = -reach - 0.05f, yMax = reach + 0.05f;

            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                var t = mesh.GetTriangles(sub);
                for (int j = 0; j + 2 < t.Length; j += 3)
                {
                    int i0 = t[j], i1 = t[j + 1], i2 = t[j + 2];
                    float x0 = f.X(f.V[i0]), x1 = f.X(f.V[i1]), x2 = f.X(f.V[i2]);
                    float y0 = f.Y(f.V[i0]) - yc, y1 = f.Y(f.V[i1]) - yc, y2 = f.Y(f.V[i2]) - yc;
                    // The band on x runs from -reach - 0.05 up to 0.05.
                    if (Mathf.Min(x0, x1, x2) >= xMax || Mathf.Max(x0, x1, x2) < xMin) continue;
                    if (Mathf.Min(y0, y1, y2) > yMax || Mathf.Max(y0, y1, y2) < yMin) continue;
                    if (f.Z(f.V[i0]) < 0.03f || f.Z(f.V[i1]) < 0.03f || f.Z(f.V[i2]) < 0.03f) continue;
                    // Triangles lying wholly on the positive side keep the shared vertices, so
                    // only the negative half is given its own vertices.
                    if (Mathf.Min(x0, x1, x2) >= 0) continue;                                        // only triangles reaching the negative side

                    for (int k = 0; k < 3; k++)
                    {
                        var src = t[j + k];
                        if (!toCopy.TryGetValue(src, out int dup))
                        {
                            // Each new vertex index is placed after the s original vertices in the
                            // order it is first met, which matches the order in picked that Grow
                            // appends in.
                            dup = s + picked.Count;
                            toCopy[src] = dup; picked.Add(src);
                        }
                        // GetTriangles returns a fresh array, so rewriting the indices here leaves
                        // the mesh itself untouched.
                        t[j + k] = dup;
                    }
                }
                subs[sub] = t;
            }
            if (picked.Count == 0) return null;

            var r = new MirrorResult { Sub = subs, Added = picked.Count };
            r.V = Grow(v, picked);
            r.VMetres = Grow(f.V, picked);
            var tuv2 = mesh.uv2; var tuv3 = mesh.uv3; var tuv4 = mesh.uv4;
            // Optional channels are grown only when they hold one entry per vertex; otherwise they
            // are left out so that no channel has the wrong length.
            r.Uv2 = tuv2 != null && tuv2.Length == s ? Grow(tuv2, picked) : null;
            r.Uv3 = tuv3 != null && tuv3.Length == s ? Grow(tuv3, picked) : null;
            r.Uv4 = tuv4 != null && tuv4.Length == s ? Grow(tuv4, picked) : null;
            r.N = nrm != null && nrm.Length == s ? Grow(nrm, picked) : null;
            r.T = tan != null && tan.Length == s ? Grow(tan, picked) : null;
            r.C = col != null && col.Length == s ? Grow(col, picked) : null;
            r.BW = bw != null && bw.Length == s ? Grow(bw, picked) : null;
            // The main uv channel is grown without a length check, so the mesh must have one UV
            // per vertex.
            r.Uv = Grow(mesh.uv, picked);

            // Triangles that use a copied vertex move into one extra submesh at
            // the end; all others stay in their own submesh.
            var extra = new List<int>();
            var joined = new List<int[]>();
            foreach (var orig in subs)
            {
                var kept = new List<int>();
                for (int j = 0; j + 2 < orig.Length; j += 3)
                {
                    // A triangle goes to the extra submesh when any of its indices is at least s,
                    // that is, when it uses a copied vertex.
                    bool m = orig[j] >= s || orig[j + 1] >= s || orig[j + 2] >= s;
                    (m ? extra : kept).Add(orig[j]);
                    (m ? extra : kept).Add(orig[j + 1]);
                    (m ? extra : kept).Add(orig[j + 2]);
                }
                joined.Add(kept.ToArray());
            }
            // The extra submesh is always added, even if it is empty, so the mirror mesh has one
            // more submesh than the source.
            joined.Add(extra.ToArray());
            r.Sub = joined.ToArray();
            var all = new List<int>();
            foreach (var a in r.Sub) { all.AddRange(a); r.Tris += a.Length / 3; }
            r.Tri = all.ToArray();
            return r;
        }

        public static Mesh MirrorMesh(Mesh source, MirrorResult r)
        {
            var m = new Mesh
            {
                name = source.name + "_rune",
                indexFormat = r.V.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            m.vertices = r.V;
            if (r.N != null) m.normals = r.N;
            if (r.T != null) m.tangents = r.T;
            if (r.C != null) m.colors32 = r.C;
            m.uv = r.Uv; if (r.Uv2 != null) m.uv2 = r.Uv2; if (r.Uv3 != null) m.uv3 = r.Uv3;
            if (r.Uv4 != null) m.uv4 = r.Uv4;
            if (r.BW != null) m.boneWeights = r.BW;                     // source order: same weights and bind poses
            // Copied vertices take the bone weights of their source vertex, so the source bind
            // poses still apply.
            m.bindposes = source.bindposes;
            m.subMeshCount = r.Sub.Length;
            for (int sub = 0; sub < r.Sub.Length; sub++) m.SetTriangles(r.Sub[sub], sub);
            // The source bounds are reused because only indices are added, never new positions.
            m.bounds = source.bounds;
            return m;
        }

        private static T[] Grow<T>(T[] src, List<int> picked)
        {
            var o = new T[src.Length + picked.Count];
            System.Array.Copy(src, o, src.Length);
            for (int i = 0; i < picked.Count; i++) o[src.Length + i] = src[picked[i]];
            return o;
        }

        public static Color32[] Tile(Color32[] src, int w, int h)
        {
            int nw = w * 2;
            var o = new Color32[nw * h];
            for (int row = 0; row < h; row++)
            {
                System.Array.Copy(src, row * w, o, row * nw, w);
                System.Array.Copy(src, row * w, o, row * nw + w, w);
            }
            return o;
        }

        private static Piece Get(Dictionary<int, Piece> d, int root)
        {
            if (!d.TryGetValue(root, out var p)) d[root] = p = new Piece();
            return p;
        }
        /// <summary>
        /// Find halves the path as it walks, pointing each node at its grandparent along the way.
        /// </summary>
        private static int Find(int[] parent, int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        private static void Union(int[] parent, int a, int b) { int ra = Find(parent, a), rb = Find(parent, b); if (ra != rb) parent[ra] = rb; }
    }
}
