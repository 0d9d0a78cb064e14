/*
 * Builds a rest-pose coordinate frame for a cape mesh, then paints a glyph through it into the
 * cape's albedo and emission pixel arrays. TryFrame reads the mesh and scales its vertices to
 * world size from the Hips–Head distance. It takes up, back and right axes from bone bindposes and
 * the live root forward, and finds the highest vertex behind the centre line. Paint needs a Frame
 * from a successful TryFrame. It builds a depth grid, flags texels the UV layout shares between
 * places, then rasterises back triangles in UV space. Reasons and statistics go to CapeRunes.Note.
 */
using System;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Проекция задней стороны плаща. Меш берётся в позе покоя: положения костей дают обратные
    /// bindpose-матрицы. Масштаб — отношение длины Hips–Head в мире к той же длине в меше.
    /// Направление назад задаёт пара левых/правых костей, а знак — живое направление вперёд.
    /// Если такой пары нет, берётся само направление вперёд. Руна проецируется плоско вдоль
    /// этого направления и рисуется в текстуры плаща.
    /// </summary>
    internal static class Projection
    {
        /// <summary>
        /// Right, Up and Back are perpendicular unit axes; X, Y and Z give a point's coordinates
        /// along them measured from Origin, which is the scaled rest position of the Spine bone.
        /// </summary>
        internal sealed class Frame
        {
            public Vector3[] V;
            public Vector2[] Uv;
            public int[] Tri;
            /// <summary>
            /// Null unless the mesh has exactly one normal per vertex; Paint then uses the
            /// triangle's cross product instead.
            /// </summary>
            public Vector3[] N;
            public Vector3 Origin;
            public Vector3 Up, Back, Right;
            /// <summary>
            /// Highest Y among vertices close behind the centre line; Paint places the glyph centre
            /// a distance below it.
            /// </summary>
            public float YTop;
            public string Info;
            public float X(Vector3 p) { return Vector3.Dot(p - Origin, Right); }
            public float Y(Vector3 p) { return Vector3.Dot(p - Origin, Up); }
            public float Z(Vector3 p) { return Vector3.Dot(p - Origin, Back); }
        }

        public static bool TryFrame(string cape, SkinnedMeshRenderer smr, Mesh mesh, Transform root, out Frame f)
        {
            f = null;
            Vector3[] V;
            Vector2[] UV;
            int[] TRI;
            Matrix4x4[] BIND;
            Vector3[] N;
            // An exception from any of these mesh reads is reported and ends the attempt instead
            // of propagating.
            try { V = mesh.vertices; UV = mesh.uv; TRI = mesh.triangles; BIND = mesh.bindposes; N = mesh.normals; }
            catch (Exception e) { Fail(cape, "меш не читается: " + e.Message); return false; }
            // UV must have one entry per vertex because Paint indexes Uv with the same vertex
            // indices as V.
            if (V == null || V.Length == 0 || UV == null || UV.Length != V.Length || TRI == null || TRI.Length < 3)
            { Fail(cape, "нет данных меша (вершин " + (V == null ? 0 : V.Length) + ", UV " + (UV == null ? 0 : UV.Length)
                + ", индексов " + (TRI == null ? 0 : TRI.Length) + ")"); return false; }

            Transform[] bones = smr.bones;
            int iH = Bone(bones, "Hips"), iB = Bone(bones, "Spine"), iU = Bone(bones, "Head");
            if (iU < 0) iU = Bone(bones, "Neck");          // нет головы — берётся шея
            int nB = BIND == null ? 0 : BIND.Length;
            // Each found bone index must also index BIND, because bindposes run parallel to
            // smr.bones.
            if (nB == 0 || nB > bones.Length || iH < 0 || iB < 0 || iU < 0 || iH >= nB || iB >= nB || iU >= nB)
            { Fail(cape, "кости не найдены (Hips " + iH + ", Spine " + iB + ", Head " + iU + ", bindposes " + nB
                + " при костях " + bones.Length + ") — задайте CapeRunePlacement"); return false; }

            // модель в позе покоя: положения костей — из обратных bindpose-матриц
            Vector3 Hp = BIND[iH].inverse.MultiplyPoint3x4(Vector3.zero);
            // The inverse bindpose maps the bone's local origin into mesh space, giving that
            // bone's rest-pose position.
            Vector3 Bp = BIND[iB].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 Up = BIND[iU].inverse.MultiplyPoint3x4(Vector3.zero);
            // The vertex bounds only feed the diagnostic text.
            Bounds rb = new Bounds(V[0], Vector3.zero);
            foreach (Vector3 v in V) rb.Encapsulate(v);

            // масштаб — отношение длины Hips–Head в мире к той же длине в меше
            float dimB = (Up - Hp).magnitude, dimW = (bones[iU].position - bones[iH].position).magnitude;
            string dimsMsg = "вершины " + Fmt(rb.min) + "–" + Fmt(rb.max) + ", кости Hips " + Fmt(Hp) + " Spine " + Fmt(Bp)
                + " Head " + Fmt(Up) + ", Hips–Head " + dimB.ToString("F4")
                + " / в мире " + dimW.ToString("F3") + " м";
            // A world Hips–Head distance under 10 cm is also rejected.
            if (dimB < 1e-6f || dimW < 0.1f) { Fail(cape, "кости Hips и Head совпадают — масштаб не определить; " + dimsMsg); return false; }
            float scale = dimW / dimB;
            // Scaling in place puts every later threshold (15 cm, 3 cm, the 3 mm grid) into
            // metres.
            for (int i = 0; i < V.Length; i++) V[i] *= scale;
            Hp *= scale; Bp *= scale; Up *= scale;
            Vector3 U = (Up - Hp).normalized;

            // направление назад — по паре левых/правых костей, знак — по живому направлению вперёд;
            // без пары назад берётся прямо против направления вперёд
            int iL = -1, iR = -1; string pair = "";
            // The first suffix with both a left and a right bone wins; if none has both, pair
            // stays empty.
            foreach (string suffix in new[] { "UpLeg", "Shoulder", "Arm", "Leg" })
            {
                iL = Bone(bones, "Left" + suffix); iR = Bone(bones, "Right" + suffix);
                if (iL >= 0 && iR >= 0) { pair = suffix; break; }
            }
            Vector3 frontDir = bones[iH].InverseTransformDirection(root.forward);
            // Live root forward goes into Hips local space, then through the Hips inverse bindpose
            // into mesh space, is flattened against U and negated, so it points opposite the
            // character's forward and only sets the sign of back.
            Vector3 toBack = -Vector3.ProjectOnPlane(BIND[iH].inverse.MultiplyVector(frontDir), U), toArm, back;
            if (pair != "")
            {
                Vector3 pL = BIND[iL].inverse.MultiplyPoint3x4(Vector3.zero) * scale;
                Vector3 pR = BIND[iR].inverse.MultiplyPoint3x4(Vector3.zero) * scale;
                // Right axis runs from the left bone to the right bone, flattened against Up.
                toArm = Vector3.ProjectOnPlane(pR - pL, U).normalized;
                back = -Vector3.Cross(toArm, U).normalized;
                // Flipping both vectors keeps back = -(toArm × U), so the handedness of the basis
                // stays the same.
                if (Vector3.Dot(back, toBack) < 0f) { back = -back; toArm = -toArm; }
            }
            else { back = toBack.normalized; toArm = Vector3.Cross(U, -back).normalized; }
            // A normalised zero vector has length 0, so this catches forward parallel to Up or
            // left and right bones that coincide after flattening.
            if (back.magnitude < 0.5f || toArm.magnitude < 0.5f)
            { Fail(cape, "не удалось определить, где спина: пара костей «" + pair + "», вперёд " + Fmt(frontDir) + ", вверх " + Fmt(U) + "; " + dimsMsg); return false; }
            dimsMsg += ", пара " + (pair == "" ? "нет" : pair) + ", назад по живым костям " + Fmt(toBack.normalized);

            f = new Frame { V = V, Uv = UV, Tri = TRI, N = N != null && N.Length == V.Length ? N : null, Origin = Bp, Up = U, Back = back, Right = toArm };
            float yTop = float.MinValue; int above = 0;
            foreach (Vector3 v in V)
            {
                // Only vertices within 15 cm of the centre plane and more than 3 cm behind Origin
                // count.
                if (Mathf.Abs(f.X(v)) < 0.15f && f.Z(v) > .03f) { yTop = Mathf.Max(yTop, f.Y(v)); above++; }
            }
            // f is reset so a failed call never returns a partial frame.
            if (above < 3) { Fail(cape, "за спиной почти нет вершин (" + above + ")"); f = null; return false; }
            f.YTop = yTop;
            f.Info = cape + ": поза покоя, вершин " + V.Length + ", треугольников " + (TRI.Length / 3) + ", масштаб " + scale.ToString("F2")
                + ", за спиной " + above + ", верх y=" + yTop.ToString("F2") + " от кости Spine, назад " + Fmt(back)
                + ", кости " + bones[iH].name + "/" + bones[iB].name + "/" + bones[iU].name + "; " + dimsMsg;
            return true;
        }

        private static string Fmt(Vector3 p)
        { return "(" + p.x.ToString("F2") + "," + p.y.ToString("F2") + "," + p.z.ToString("F2") + ")"; }

        private static void Fail(string cape, string why)
        { CapeRunes.Note(cape + ": " + why); }

        /// <summary>
        /// Returns the first exact name match, else the first bone whose name starts with name,
        /// else -1. Null bones count as empty names. Example: for bones [HeadTop_End, Head] and
        /// name Head, index 1 wins over the prefix match at 0.
        /// </summary>
        private static int Bone(Transform[] bones, string name)
        {
            int fuzzy = -1;
            for (int i = 0; i < bones.Length; i++)
            {
                string n = bones[i] != null ? bones[i].name : "";
                if (n == name) return i;
                if (fuzzy < 0 && n.StartsWith(name, StringComparison.Ordinal)) fuzzy = i;
            }
            return fuzzy;
        }

        /// <summary>
        /// Рисует руну в текстуры плаща плоской проекцией задней стороны; возвращает число закрашенных текселей.
        /// </summary>
        public static int Paint(Frame f, CapeRunes.Glyph glyph, int w, int h, float height, float width, float drop, Color tint,
            float opacity, Color32[] albedo, Color32[] emission, int side)
        {
            // Example: YTop 1.20 and drop 0.25 centre the glyph at Y = 0.95 above Origin.
            float yc = f.YTop - drop;
            float hh = height * 0.5f, hw = width * 0.5f;
            // Half-side of the square around the glyph centre; triangles entirely outside it are
            // skipped in both the depth grid and pass 1.
            float extent = hh * glyph.Extent * 1.2f + hw * glyph.WidthMax;
            // Width of the anti-aliased edge: height/100, at least 2 mm; height 0.3 gives 0.003.
            float aa = Mathf.Max(0.002f, height / 100f);
            // Per-texel coverage from 0 to 1; the highest value from any triangle is kept.
            float[] text = new float[w * h];
            Color32 c = tint;
            int hit = 0;

            // карта глубины: в каждой ячейке сетки шагом 3 мм — самая дальняя назад поверхность
            float[] lx = new float[w * h], ly = new float[w * h];
            byte[] mirrored = new byte[w * h];   // 0 — пусто, 1 — одна точка, 2 — разные места плаща, 3 — зеркальные точки
            int shared = 0, gap = 0, deep = 0;
            float depthTol = PluginConfig.CapeRuneDepth.Value;
            // Example: extent 0.15 gives ceil(100) + 2 = 102 cells of 3 mm per side.
            int gridW = Mathf.CeilToInt(2f * extent / 0.003f) + 2;
            float[] zmax = new float[gridW * gridW];
            // float.MinValue marks a cell no surface has reached.
            for (int i = 0; i < zmax.Length; i++) zmax[i] = float.MinValue;
            for (int ti = 0; ti + 2 < f.Tri.Length; ti += 3)
            {
                int i0 = f.Tri[ti], i1 = f.Tri[ti + 1], i2 = f.Tri[ti + 2];
                Vector3 q0 = f.V[i0], q1 = f.V[i1], q2 = f.V[i2];
                // Triangles with any vertex less than 3 cm behind Origin stay out of the grid.
                if (f.Z(q0) < 0.03f || f.Z(q1) < 0.03f || f.Z(q2) < 0.03f) continue;
                float px = f.X(q0), ax = f.X(q1), bx = f.X(q2);
                float py = f.Y(q0) - yc, ay = f.Y(q1) - yc, by = f.Y(q2) - yc;
                float pz = f.Z(q0), az = f.Z(q1), bz = f.Z(q2);
                if (Mathf.Min(px, ax, bx) > extent || Mathf.Max(px, ax, bx) < -extent
                    || Mathf.Min(py, ay, by) > extent || Mathf.Max(py, ay, by) < -extent) continue;
                // Twice the signed area in the X–Y plane; near zero means the triangle is seen
                // edge-on and is skipped.
                float den = (ax - px) * (by - py) - (bx - px) * (ay - py);
                if (Mathf.Abs(den) < 1e-9f) continue;
                int ix0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(px, ax, bx) + extent) / 0.003f), 0, gridW - 1);
                int ix1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(px, ax, bx) + extent) / 0.003f), 0, gridW - 1);
                int jy0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(py, ay, by) + extent) / 0.003f), 0, gridW - 1);
                int jy1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(py, ay, by) + extent) / 0.003f), 0, gridW - 1);
                for (int j = jy0; j <= jy1; j++)
                {
                    float yy = j * 0.003f - extent;
                    for (int i = ix0; i <= ix1; i++)
                    {
                        float xx = i * 0.003f - extent;
                        float w1 = ((xx - px) * (by - py) - (bx - px) * (yy - py)) / den;
                        float w2 = ((ax - px) * (yy - py) - (xx - px) * (ay - py)) / den;
                        float w0 = 1f - w1 - w2;
                        // The small negative tolerance widens each triangle so cells on shared
                        // edges are not left empty.
                        if (w0 < -0.02f || w1 < -0.02f || w2 < -0.02f) continue;
                        float z = pz * w0 + az * w1 + bz * w2;
                        int cell = j * gridW + i;
                        // Keeps the largest Z, the surface farthest back, which is what is visible
                        // from behind.
                        if (z > zmax[cell]) zmax[cell] = z;
                    }
                }
            }

            // первый проход отмечает тексели, на которые развёртка кладёт несколько мест плаща;
            // второй рисует руну по видимым сзади треугольникам
            for (int pass = 0; pass < 2; pass++)
            for (int ti = 0; ti + 2 < f.Tri.Length; ti += 3)
            {
                int i0 = f.Tri[ti], i1 = f.Tri[ti + 1], i2 = f.Tri[ti + 2];
                Vector3 q0 = f.V[i0], q1 = f.V[i1], q2 = f.V[i2];
                float px = f.X(q0), ax = f.X(q1), bx = f.X(q2);
                float py = f.Y(q0) - yc, ay = f.Y(q1) - yc, by = f.Y(q2) - yc;
                float pz = f.Z(q0), az = f.Z(q1), bz = f.Z(q2);
                // Pass 0 takes every triangle, front ones included, so UV overlaps with any part
                // of the cape are found; pass 1 keeps only back-facing triangles near the glyph.
                if (pass == 1)
                {
                    if (f.Z(q0) < 0.03f || f.Z(q1) < 0.03f || f.Z(q2) < 0.03f) continue;
                    // The summed vertex normals (or the geometric normal) must point along Back,
                    // otherwise the triangle is skipped.
                    Vector3 nrm = f.N != null ? f.N[i0] + f.N[i1] + f.N[i2]
                        : Vector3.Cross(q1 - q0, q2 - q0);
                    if (Vector3.Dot(nrm, f.Back) <= 0) continue;
                    if (Mathf.Min(px, ax, bx) > extent || Mathf.Max(px, ax, bx) < -extent
                     || Mathf.Min(py, ay, by) > extent || Mathf.Max(py, ay, by) < -extent) continue;
                }
                Vector2 pa = Px(f.Uv[i0], w, h), pb = Px(f.Uv[i1], w, h), pc = Px(f.Uv[i2], w, h);
                // After wrapping, a triangle spanning more than half the texture, such as one
                // crossing the u = 1 seam, is skipped.
                if (Mathf.Max(pa.x, pb.x, pc.x) - Mathf.Min(pa.x, pb.x, pc.x) > w * .5f) continue;
                if (Mathf.Max(pa.y, pb.y, pc.y) - Mathf.Min(pa.y, pb.y, pc.y) > h * .5f) continue;
                float den2 = (pb.x - pa.x) * (pc.y - pa.y) - (pc.x - pa.x) * (pb.y - pa.y);
                if (Mathf.Abs(den2) < 1e-4f) continue;
                // Pixel bounds are widened by one texel and clamped to the texture.
                int minx = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(pa.x, pb.x, pc.x)) - 1, 0, w - 1);
                int maxx = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(pa.x, pb.x, pc.x)) + 1, 0, w - 1);
                int miny = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(pa.y, pb.y, pc.y)) - 1, 0, h - 1);
                int maxy = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(pa.y, pb.y, pc.y)) + 1, 0, h - 1);
                // запас барицентрики: первый проход — строго внутри треугольника, второй — с запасом около текселя
                float slack = pass == 0 ? 0f : 1.2f / Mathf.Sqrt(Mathf.Abs(den2));
                for (int y = miny; y <= maxy; y++)
                for (int x = minx; x <= maxx; x++)
                {
                    float qx = x + .5f, qy = y + .5f;
                    float L1 = ((qx - pa.x) * (pc.y - pa.y) - (pc.x - pa.x) * (qy - pa.y)) / den2;
                    float L2 = ((pb.x - pa.x) * (qy - pa.y) - (qx - pa.x) * (pb.y - pa.y)) / den2;
                    float L0 = 1f - L1 - L2;
                    if (L0 < -slack || L1 < -slack || L2 < -slack) continue;
                    // Raw weights sum to 1, so at least one clamped weight is positive and sum is
                    // never zero; renormalising keeps the interpolated position on the triangle.
                    float ww0 = Mathf.Clamp01(L0), ww1 = Mathf.Clamp01(L1), ww2 = Mathf.Clamp01(L2);
                    float sum = ww0 + ww1 + ww2; ww0 /= sum; ww1 /= sum; ww2 /= sum;
                    float plx = px * ww0 + ax * ww1 + bx * ww2;
                    float ply = py * ww0 + ay * ww1 + by * ww2;
                    int idx = y * w + x;
                    if (pass == 0)
                    {
                        // тексель, попавший на разные места плаща, — 2; на зеркальные по x точки — 3
                        if (mirrored[idx] == 0)
                        { mirrored[idx] = 1; lx[idx] = plx; ly[idx] = ply; }
                        else
                        {
                            // A texel becomes 2 when Y plus |X| differ by more than 3 cm, meaning
                            // places that are not mirror images; a 3 can still become 2 later.
                            if ((mirrored[idx] == 1 || mirrored[idx] == 3)
                                && Mathf.Abs(ly[idx] - ply) + Mathf.Abs(Mathf.Abs(lx[idx]) - Mathf.Abs(plx)) > .03f)
                            { mirrored[idx] = 2; shared++; }
                            // Reached only when the check above did not fire, so Y and |X| nearly
                            // match while X differs: points mirrored across the centre line.
                            if (mirrored[idx] == 1 && Mathf.Abs(lx[idx] - plx) > .03f)
                            { mirrored[idx] = 3; gap++; }
                        }
                        continue;
                    }
                    // Texels shared by different places are never painted.
                    if (mirrored[idx] == 2) continue;
                    if (mirrored[idx] == 3)
                    {
                        // у зеркальных точек рисуется только сторона side
                        if (side < 0 ? plx >= 0f : plx < 0f) continue;
                    }
                    int di = Mathf.Clamp(Mathf.RoundToInt((plx + extent) / 0.003f), 0, gridW - 1);
                    int dj = Mathf.Clamp(Mathf.RoundToInt((ply + extent) / 0.003f), 0, gridW - 1);
                    // Skips texels more than depthTol in front of the farthest surface at that
                    // cell; depthTol ≤ 0 turns the test off.
                    if (depthTol > 0 && pz * ww0 + az * ww1 + bz * ww2 < zmax[dj * gridW + di] - depthTol)
                    { deep++; continue; }
                    // Coverage is 1 when EdgeDist ≤ -aa/2, 0 when ≥ aa/2, linear between; with aa
                    // 0.003, EdgeDist 0 gives 0.5.
                    float cov = Mathf.Clamp01((aa * .5f - glyph.EdgeDist(plx, ply, hh, hw)) / aa);
                    if (cov <= 0 || cov <= text[idx]) continue;
                    // hit counts texels only when first covered, not each raise.
                    if (text[idx] <= 0) hit++;
                    text[idx] = cov;
                }
            }

            for (int i = 0; i < text.Length; i++)
            {
                float cov = text[i];
                if (cov <= 0) continue;
                // Albedo moves toward the tint by cov × opacity; uncovered texels keep their
                // colour.
                albedo[i] = Color32.Lerp(albedo[i], c, cov * opacity);
                if (emission != null)
                {
                    // Emission is overwritten with grey equal to coverage, not blended.
                    byte em = (byte)Mathf.RoundToInt(cov * 255f);
                    emission[i] = new Color32(em, em, em, 255);
                }
            }
            CapeRunes.Note(f.Info + ", центр руны y=" + yc.ToString("F2")
                + ", отступ " + drop.ToString("F2")
                + ", общих текселей " + shared + ", зеркальных " + gap + ", скрытых " + deep);
            return hit;
        }

        private static Vector2 Px(Vector2 uv, int w, int h)
        {
            // Repeat wraps UV into [0,1): u = 1.25 becomes 0.25, u = -0.25 becomes 0.75.
            return new Vector2(Mathf.Repeat(uv.x, 1f) * w, Mathf.Repeat(uv.y, 1f) * h);
        }

        /// <summary>
        /// Distance from point (x, y) to the segment from (ax, ay) to (bx, by).
        /// </summary>
        internal static float Dist(float x, float y, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay, l2 = dx * dx + dy * dy;
            // t is the clamped projection onto the segment; a zero-length segment uses the start
            // point.
            float t = l2 > 1e-9f ? Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / l2) : 0f;
            float ex = x - (ax + dx * t), ey = y - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }
    }
}
