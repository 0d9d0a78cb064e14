/*
 * Builds a body-relative frame for a skinned cape mesh from its bind poses, then paints a rune
 * glyph into the cape's texture pixels through the mesh UVs. TryFrame reads the mesh and finds the
 * Hips, Spine and Head bones. It scales the vertices by the ratio of the live Hips–Head distance
 * to the bind-pose distance, derives perpendicular up, back and side axes, and finds the top of
 * the cape behind the spine. On any failure it logs through CapeRunes.Note and returns false.
 * Paint takes that Frame, builds a depth grid of the outermost cloth, makes two texture-space
 * passes over the triangles to find shared texels and then rasterise stroke coverage, and finally
 * blends the coverage into the albedo and emission arrays, indexed py * w + px.
 */
using System;
using UnityEngine;

namespace LanneRix
{
    // Проекция руны на плащ: каркас строится по костям из bindposes меша, руна рисуется в текстуру по UV.
    internal static class Projection
    {
        // Каркас плаща в позе покоя, в метрах тела.
        internal sealed class Frame
        {
            /// <summary>
            /// V holds the vertices already multiplied by TryFrame's scale. N is left null when the
            /// normal count differs from the vertex count, and Paint then falls back to the face
            /// cross product.
            /// </summary>
            public Vector3[] V, N;   // вершины меша в метрах тела; нормали (могут быть null)
            public Vector2[] Uv;
            public int[] Tri;
            /// <summary>
            /// Back receives TryFrame's right_, which is turned to agree with the back direction.
            /// Right receives fwdSide, the flattened left-to-right direction of the bone pair.
            /// </summary>
            public Vector3 Origin, Up, Back, Right; // начало — кость Spine; вверх — от Hips к Head
            public float YTop;                       // верх плаща за спиной по вершинам, от Spine
            public string Info;                      // что сошлось, для лога

            /// <summary>
            /// TryFrame makes Up, Back and Right perpendicular unit vectors, so these give a
            /// point's coordinates in body metres: X sideways, Y up from Spine, Z behind.
            /// </summary>
            public float X(Vector3 p) { return Vector3.Dot(p - Origin, Right); }
            public float Y(Vector3 p) { return Vector3.Dot(p - Origin, Up); }
            public float Z(Vector3 p) { return Vector3.Dot(p - Origin, Back); }
        }

        static string Fmt(Vector3 p) { return $"({p.x:F2},{p.y:F2},{p.z:F2})"; }

        // Почему плащ не взят — в лог.
        static void Fail(string cape, string why)
        {
            CapeRunes.Note(cape + ": " + why);
        }

        // Кость с точным именем, иначе первая, чьё имя начинается с name; нет — -1.
        static int Bone(Transform[] bones, string name)
        {
            // An exact name wins over an earlier prefix match. For example, bones "Spine1","Spine"
            // give 1 for "Spine", while "Spine1","Spine2" give 0.
            int prefixed = -1;
            for (int i = 0; i < bones.Length; i++)
            {
                string n = bones[i] != null ? bones[i].name : "";
                if (n == name) return i;
                if (prefixed < 0 && n.StartsWith(name, StringComparison.Ordinal)) prefixed = i;
            }
            return prefixed;
        }

        // Система координат по мешу в позе покоя. Масштаб — отрезок Hips–Head в bindposes против живых костей;
        // вверх — от Hips к Head; стороны — по паре левой и правой костей, назад — по root.forward плаща.
        public static bool TryFrame(string cape, SkinnedMeshRenderer smr, Mesh mesh, Transform root, out Frame f)
        {
            f = null;
            Vector3[] verts;
            Vector2[] uvs;
            int[] tri;
            Matrix4x4[] bindposes;
            Vector3[] normals;
            // An exception from reading any mesh array becomes a logged failure and a false
            // return.
            try { verts = mesh.vertices; uvs = mesh.uv; tri = mesh.triangles; bindposes = mesh.bindposes; normals = mesh.normals; }
            catch (Exception e) { Fail(cape, "меш не читается: " + e.Message); return false; }
            // The UV count must equal the vertex count because Paint indexes Uv with the same
            // triangle indices as V.
            if (verts == null || verts.Length == 0 || uvs == null || uvs.Length != verts.Length || tri == null || tri.Length < 3)
            {
                Fail(cape, $"нет данных меша (вершин {(verts == null ? 0 : verts.Length)}, UV {(uvs == null ? 0 : uvs.Length)}, индексов {(tri == null ? 0 : tri.Length)})");
                return false;
            }

            Transform[] bones = smr.bones;
            int hips = Bone(bones, "Hips");
            int spine = Bone(bones, "Spine");
            int head = Bone(bones, "Head");
            if (head < 0) head = Bone(bones, "Neck");
            int bind = bindposes == null ? 0 : bindposes.Length;
            // bindposes[i] pairs with bones[i], so every bone index used must be below the
            // bind-pose count.
            if (bind == 0 || bind > bones.Length || hips < 0 || spine < 0 || head < 0 || hips >= bind || spine >= bind || head >= bind)
            {
                Fail(cape, $"кости не найдены (Hips {hips}, Spine {spine}, Head {head}, bindposes {bind} при костях {bones.Length}) — задайте CapeRunePlacement");
                return false;
            }
            // Положение кости в пространстве меша — начало координат кости через обратную bindpose.
            Vector3 hipsBp = bindposes[hips].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 spineBp = bindposes[spine].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 headBp = bindposes[head].inverse.MultiplyPoint3x4(Vector3.zero);
            // The bounds feed only the log text in span.
            Bounds b = new Bounds(verts[0], Vector3.zero);
            for (int i = 1; i < verts.Length; i++) b.Encapsulate(verts[i]);

            float segBp = (headBp - hipsBp).magnitude;
            float segWorld = (bones[head].position - bones[hips].position).magnitude;   // Hips–Head в мировых единицах
            string span = $"вершины {Fmt(b.min)}–{Fmt(b.max)}, кости Hips {Fmt(hipsBp)} Spine {Fmt(spineBp)} Head {Fmt(headBp)}, Hips–Head {segBp:F4} / в мире {segWorld:F3} м";
            // A zero bind-pose segment would divide by zero below, and a live Hips–Head under 0.1
            // is treated as an unusable pose.
            if (segBp < 1e-6f || segWorld < 0.1f)
            {
                Fail(cape, "кости Hips и Head совпадают — масштаб не определить; " + span);
                return false;
            }
            // For example, segBp 55 and segWorld 0.55 give s = 0.01, so a vertex 30 units from the
            // mesh origin ends up 0.3 away.
            float s = segWorld / segBp;  // вершины и кости — в метрах тела
            for (int i = 0; i < verts.Length; i++) verts[i] *= s;
            hipsBp *= s; spineBp *= s; headBp *= s;
            Vector3 up = (headBp - hipsBp).normalized;

            // Пара костей для сторон: первая, у которой есть и левая, и правая кость.
            int leftBone = -1;
            int rightBone = -1;
            string pair = "";
            // The pairs are tried in this order, and the first with both sides found is used.
            foreach (string k in new string[] { "UpLeg", "Shoulder", "Arm", "Leg" })
            {
                int left = Bone(bones, "Left" + k);
                int right = Bone(bones, "Right" + k);
                if (left >= 0 && right >= 0)
                {
                    leftBone = left;
                    rightBone = right;
                    pair = k;
                    break;
                }
            }
            // The cape root's forward is taken into hips-local space, then mapped through the hips
            // inverse bindpose into mesh space. It is flattened against up and negated to point
            // behind the body. Only its direction matters, so it is not scaled by s.
            Vector3 capeFwd = bones[hips].InverseTransformDirection(root.forward);
            Vector3 back = -Vector3.ProjectOnPlane(bindposes[hips].inverse.MultiplyVector(capeFwd), up);
            Vector3 right_, fwdSide;
            if (pair != "")
            {
                Vector3 upperLeft = bindposes[leftBone].inverse.MultiplyPoint3x4(Vector3.zero) * s;   // центры пары костей, в метрах тела
                Vector3 upperRight = bindposes[rightBone].inverse.MultiplyPoint3x4(Vector3.zero) * s;
                // This is the sideways direction from the left bone to the right bone, with any
                // vertical component removed.
                fwdSide = Vector3.ProjectOnPlane(upperRight - upperLeft, up).normalized;
                right_ = -Vector3.Cross(fwdSide, up).normalized;
                // Flipping both vectors keeps right_ = -Cross(fwdSide, up) true, so the frame
                // keeps its handedness.
                if (Vector3.Dot(right_, back) < 0f) { right_ = -right_; fwdSide = -fwdSide; }   // держим ту же сторону, что и root.forward
            }
            else
            {
                right_ = back.normalized;          // пары нет — назад по root.forward
                // Here the side axis is derived from up and back alone.
                fwdSide = Vector3.Cross(up, -right_).normalized;
            }
            // A normalized near-zero vector comes back as zero. This catches a bone pair lying
            // along up, or a root forward parallel to up in the fallback case.
            if (right_.magnitude < 0.5f || fwdSide.magnitude < 0.5f)
            {
                Fail(cape, "не удалось определить, где спина: пара костей «" + pair + "», вперёд " + Fmt(capeFwd) + ", вверх " + Fmt(up) + "; " + span);
                return false;
            }
            span += $", пара {(pair == "" ? "нет" : pair)}, назад по живым костям {Fmt(back.normalized)}";

            Frame fr = new Frame
            {
                V = verts,
                Uv = uvs,
                Tri = tri,
                N = normals != null && normals.Length == verts.Length ? normals : null,
                Origin = spineBp,
                Up = up,
                Back = right_,
                Right = fwdSide,
            };
            // Верх плаща за спиной — по центральной полосе вершин.
            float yTop = float.MinValue;
            int behind = 0;
            // Only vertices within 0.15 m of the centre line sideways and more than 0.03 m behind
            // Spine count. The highest of them sets YTop, and fewer than three rejects the cape.
            foreach (Vector3 v in verts)
            {
                if (Mathf.Abs(fr.X(v)) >= 0.15f || fr.Z(v) <= 0.03f) continue;
                yTop = Mathf.Max(yTop, fr.Y(v));
                behind++;
            }
            if (behind < 3) { Fail(cape, $"за спиной почти нет вершин ({behind})"); return false; }
            fr.YTop = yTop;
            fr.Info = $"{cape}: поза покоя, вершин {verts.Length}, треугольников {tri.Length / 3}, масштаб {s:F2}, за спиной {behind}, верх y={yTop:F2} от кости Spine, назад {Fmt(right_)}, кости {bones[hips].name}/{bones[spine].name}/{bones[head].name}; {span}";
            f = fr;
            return true;
        }

        // Рисует руну в albedo (и маску в emission) по UV плаща; возвращает число закрашенных текселей.
        public static int Paint(Frame f, CapeRunes.Glyph glyph, int w, int h, float height, float width, float drop, Color tint, float opacity, Color32[] albedo, Color32[] emission, int side)
        {
            // Paint works with Y measured from the rune centre, placed drop metres below the top
            // of the cape.
            float yc = f.YTop - drop;
            float len = height * 0.5f;
            // Strokes is a flat list with four numbers per segment: start x, start y, end x, end
            // y. Stroke coordinates are multiplied by len, so a coordinate of 1 lands half the
            // rune height from the centre.
            int segs = glyph.Strokes.Length / 4;

            float halfW = width * 0.5f;
            // Мягкий край штриха: сотая высоты руны, не меньше 2 мм.
            float fwLine = Mathf.Max(0.002f, height / 100f);
            // This is the half-size of the square region considered around the rune centre. For
            // example, height 0.3, Extent 1 and width 0.02 give 0.15 * 1.2 + 0.01 = 0.19 m.
            float reachXM = len * glyph.Extent * 1.2f + halfW;
            // This holds the coverage per texel, from 0 to 1. Only the highest value reached by
            // any triangle is kept.
            float[] plate = new float[w * h];
            Color32 track = (Color32)tint;
            int hits = 0;
            // Первая грань на текселе и состояние текселя: 0 — пусто, 1 — одна грань, 2 — общий для разных мест, 3 — зеркальный.
            float[] firstX = new float[w * h];
            float[] firstY = new float[w * h];
            byte[] state = new byte[w * h];
            int shared = 0, mirrored = 0, hidden = 0;
            // A value of zero or below turns off the hidden-layer test in the second pass.
            float depthGap = PluginConfig.CapeRuneDepth.Value;

            // Буфер глубины: регулярная сетка в плоскости X–Y, в ячейке — самая наружная точка ткани за спиной.
            const float cellM = 0.003f;
            // The grid spans -reachXM to +reachXM in both X and Y. For example, reach 0.19 gives
            // ceil(126.7) + 2 = 129 cells per side.
            int gw = Mathf.CeilToInt(2f * reachXM / cellM) + 2;  // ячеек на сторону
            float[] gDepth = new float[gw * gw]; for (int i = 0; i < gDepth.Length; i++) gDepth[i] = float.MinValue;

            // Only triangles lying entirely more than 0.03 m behind Spine and overlapping the
            // square are rasterised into the grid.
            for (int t = 0; t + 2 < f.Tri.Length; t += 3)
            {
                Vector3 A = f.V[f.Tri[t]]; Vector3 B = f.V[f.Tri[t + 1]]; Vector3 C = f.V[f.Tri[t + 2]];
                if (f.Z(A) < 0.03f || f.Z(B) < 0.03f || f.Z(C) < 0.03f) continue;
                float ax = f.X(A); float bx = f.X(B); float cx = f.X(C);
                float ay = f.Y(A) - yc; float by = f.Y(B) - yc; float cy = f.Y(C) - yc;
                float az = f.Z(A); float bz = f.Z(B); float cz = f.Z(C);
                if (Mathf.Min(ax, bx, cx) > reachXM || Mathf.Max(ax, bx, cx) < -reachXM) continue;
                if (Mathf.Min(ay, by, cy) > reachXM || Mathf.Max(ay, by, cy) < -reachXM) continue;
                float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                if (Mathf.Abs(area) < 1e-9f) continue;
                int u0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(ax, bx, cx) + reachXM) / cellM), 0, gw - 1);
                int u1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(ax, bx, cx) + reachXM) / cellM), 0, gw - 1);
                int v0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Min(ay, by, cy) + reachXM) / cellM), 0, gw - 1);
                int v1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Max(ay, by, cy) + reachXM) / cellM), 0, gw - 1);
                for (int gv = v0; gv <= v1; gv++)
                    for (int gu = u0; gu <= u1; gu++)
                    {
                        // Each cell is sampled at its corner point.
                        float qx = gu * cellM - reachXM, qy = gv * cellM - reachXM;
                        float l0 = ((qx - ax) * (cy - ay) - (cx - ax) * (qy - ay)) / area;
                        float l1 = ((bx - ax) * (qy - ay) - (qx - ax) * (by - ay)) / area;
                        float l2 = 1f - l0 - l1;
                        // The 0.02 barycentric slack lets neighbouring triangles cover the shared
                        // cells along their edges.
                        if (l2 < -0.02f || l0 < -0.02f || l1 < -0.02f) continue;
                        float z = az * l2 + bz * l0 + cz * l1;
                        int cell = gv * gw + gu;
                        // The largest Z is the point farthest behind the body, which is taken as
                        // the outer layer.
                        if (z > gDepth[cell]) gDepth[cell] = z;
                    }
            }

            // Первый проход размечает тексели, на которые ложатся разные места меша; второй рисует руну
            // только по наружной стороне ткани за спиной.
            for (int pass = 0; pass < 2; pass++)
                for (int t = 0; t + 2 < f.Tri.Length; t += 3)
                {
                    // Pass 0 skips the back and facing filters, so sharing is detected across the
                    // whole mesh, front included.
                    int ia = f.Tri[t]; int ib = f.Tri[t + 1]; int ic = f.Tri[t + 2];
                    Vector3 A = f.V[ia]; Vector3 B = f.V[ib]; Vector3 C = f.V[ic];
                    float ax = f.X(A); float bx = f.X(B); float cx = f.X(C);
                    float ay = f.Y(A) - yc; float by = f.Y(B) - yc; float cy = f.Y(C) - yc;
                    float az = f.Z(A); float bz = f.Z(B); float cz = f.Z(C);
                    if (pass == 1)
                    {
                        if (f.Z(A) < 0.03f || f.Z(B) < 0.03f || f.Z(C) < 0.03f) continue;
                        // The triangle's facing comes from the summed vertex normals, or from the
                        // face cross product when there are no normals. Faces turned away from
                        // Back are inner surfaces and are skipped.
                        Vector3 nt = f.N != null ? f.N[ia] + f.N[ib] + f.N[ic] : Vector3.Cross(B - A, C - A);
                        if (Vector3.Dot(nt, f.Back) <= 0f) continue;
                        if (Mathf.Min(ax, bx, cx) > reachXM || Mathf.Max(ax, bx, cx) < -reachXM) continue;
                        if (Mathf.Min(ay, by, cy) > reachXM || Mathf.Max(ay, by, cy) < -reachXM) continue;
                    }
                    Vector2 pa = Px(f.Uv[ia], w, h); Vector2 pb = Px(f.Uv[ib], w, h); Vector2 pc = Px(f.Uv[ic], w, h);
                    if (Mathf.Max(pa.x, pb.x, pc.x) - Mathf.Min(pa.x, pb.x, pc.x) > w * 0.5f) continue;  // шов по U
                    if (Mathf.Max(pa.y, pb.y, pc.y) - Mathf.Min(pa.y, pb.y, pc.y) > h * 0.5f) continue;  // шов по V
                    float area = (pb.x - pa.x) * (pc.y - pa.y) - (pc.x - pa.x) * (pb.y - pa.y);
                    // Triangles with nearly zero area in UV space are skipped.
                    if (Mathf.Abs(area) < 0.0001f) continue;
                    // A one-pixel margin lets the widened edge test in pass 1 reach texels just
                    // outside the triangle.
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(pa.x, pb.x, pc.x)) - 1, 0, w - 1);
                    int x1 = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(pa.x, pb.x, pc.x)) + 1, 0, w - 1);
                    int y0 = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(pa.y, pb.y, pc.y)) - 1, 0, h - 1);
                    int y1 = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(pa.y, pb.y, pc.y)) + 1, 0, h - 1);
                    // In pass 1 the triangle is grown by roughly a pixel relative to its UV size,
                    // so texels on island edges still get painted. For example, an area of 400
                    // gives 0.06.
                    float eps = pass == 0 ? 0f : 1.2f / Mathf.Sqrt(Mathf.Abs(area));
                    for (int py = y0; py <= y1; py++)
                        for (int px = x0; px <= x1; px++)
                        {
                            float cxp = px + 0.5f, cyp = py + 0.5f;
                            float l0 = ((cxp - pa.x) * (pc.y - pa.y) - (pc.x - pa.x) * (cyp - pa.y)) / area;
                            float l1 = ((pb.x - pa.x) * (cyp - pa.y) - (cxp - pa.x) * (pb.y - pa.y)) / area;
                            float l2 = 1f - l0 - l1;
                            if (l2 < -eps || l0 < -eps || l1 < -eps) continue;  // пиксель за гранью треугольника
                            // Clamping and renormalising pulls margin texels back onto the
                            // triangle, so X and Y stay within its body positions.
                            float a = Mathf.Clamp01(l2), b = Mathf.Clamp01(l0), c = Mathf.Clamp01(l1);
                            float norm = a + b + c; a /= norm; b /= norm; c /= norm;
                            float X = ax * a + bx * b + cx * c;
                            float Y = ay * a + by * b + cy * c;
                            int idx = py * w + px;
                            if (pass == 0)
                            {
                                if (state[idx] == 0) { state[idx] = 1; firstX[idx] = X; firstY[idx] = Y; }
                                else
                                {
                                    // For example, a first hit at X 0.10, Y 0.20 and a second at X
                                    // 0.10, Y 0.30 differ by 0.1 and become shared. A second hit
                                    // at X -0.10, Y 0.20 differs by 0 here and is then marked
                                    // mirrored below. State 2 is final, while state 3 can still
                                    // turn into 2.
                                    if ((state[idx] == 1 || state[idx] == 3) && Mathf.Abs(firstY[idx] - Y) + Mathf.Abs(Mathf.Abs(firstX[idx]) - Mathf.Abs(X)) > 0.03f) { state[idx] = 2; shared++; continue; }  // тексель делят разные места плаща
                                    if (state[idx] == 1 && Mathf.Abs(firstX[idx] - X) > 0.03f) { state[idx] = 3; mirrored++; }  // тексель зеркально делят левая и правая стороны
                                }
                                continue;
                            }
                            if (state[idx] == 2) continue;
                            // A negative side keeps only X < 0. Zero or positive keeps only X >=
                            // 0.
                            if (state[idx] == 3 && (side < 0 ? X >= 0f : X < 0f)) continue;  // у зеркального текселя рисуем только выбранную сторону
                            // The nearest depth cell to this texel's body position is looked up.
                            int gu = Mathf.Clamp(Mathf.RoundToInt((X + reachXM) / cellM), 0, gw - 1);
                            int gv = Mathf.Clamp(Mathf.RoundToInt((Y + reachXM) / cellM), 0, gw - 1);
                            if (depthGap > 0f && az * a + bz * b + cz * c < gDepth[gv * gw + gu] - depthGap) { hidden++; continue; }  // под наружным слоем ткани
                            float dist = float.MaxValue;
                            // This finds the distance from the texel's body position to the
                            // nearest stroke segment.
                            for (int s = 0; s < segs; s++)
                                dist = Mathf.Min(dist, Dist(X, Y,
                                    glyph.Strokes[s * 4] * len, glyph.Strokes[s * 4 + 1] * len,
                                    glyph.Strokes[s * 4 + 2] * len, glyph.Strokes[s * 4 + 3] * len));
                            // Coverage is 1 inside halfW minus half the edge, 0 beyond halfW plus
                            // half the edge, and linear between. For example, halfW 0.01 and
                            // fwLine 0.003 give 1 at dist 0.0085 and 0.5 at 0.01.
                            float mark = Mathf.Clamp01((halfW + fwLine * 0.5f - dist) / fwLine);
                            if (mark <= 0f || mark <= plate[idx]) continue;
                            // hits counts each texel once, the first time it gets any coverage.
                            if (plate[idx] <= 0f) hits++;
                            plate[idx] = mark;
                        }
                }

            for (int i = 0; i < plate.Length; i++)
            {
                float mark = plate[i];
                if (mark <= 0f) continue;
                // With opacity 1 and full coverage, the texel becomes the tint.
                albedo[i] = Color32.Lerp(albedo[i], track, mark * opacity);
                if (emission != null)
                {
                    // The emission texel is overwritten, not blended, with a grey level equal to
                    // the coverage at full alpha.
                    byte glow = (byte)Mathf.RoundToInt(mark * 255f);
                    emission[i] = new Color32(glow, glow, glow, 255);
                }
            }
            CapeRunes.Note(f.Info + $", центр руны y={yc:F2}, отступ {drop:F2}, общих текселей {shared}, зеркальных {mirrored}, скрытых {hidden}");
            return hits;
        }

        // UV в пиксели текстуры, с повтором.
        static Vector2 Px(Vector2 uv, int w, int h)
        {
            // Repeat wraps tiled UVs into the texture. For example, u = 1.25 with w = 512 gives x
            // = 128.
            return new Vector2(Mathf.Repeat(uv.x, 1f) * w, Mathf.Repeat(uv.y, 1f) * h);
        }

        /// <summary>
        /// Returns the distance from a point to a segment by clamping the point's projection onto
        /// the segment. For example, the point (2,1) against (0,0)–(1,0) gives t = 1 and a distance
        /// of sqrt(2). A zero-length segment measures to its start point.
        /// </summary>
        internal static float Dist(float x, float y, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float j = dx * dx + dy * dy;
            float t = j > 1e-9f ? Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / j) : 0f;
            float ex = x - (ax + dx * t), ey = y - (ay + dy * t);
            return Mathf.Sqrt(ex * ex + ey * ey);
        }
    }
}
