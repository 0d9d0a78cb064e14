/*
 * Paints a rune design onto each ship's sail by copying the sail texture, drawing a pale patch and
 * the glyph strokes into the copy, and putting a cloned material on the sail renderer. Tick
 * normally runs once a second. It reads each ship's design string from its network data and
 * compares it with the last value seen, so work happens only when a design changes. Apply finds
 * the sail renderer and unfolds its mesh into islands, each with an affine map from metres on the
 * sail to UV. It paints each island, or falls back to a configured placement or the texture
 * centre. Every texture and material created is kept in the ship's entry, so Restore can put the
 * original materials back and destroy them. The console command drives reload, removal, solid-fill
 * tests and diagnostic dumps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Руна на парусе. Видимая ткань — <c>m_sailCloth</c> и его исходные рендереры. Узор
    /// развёртывается по рельефу меша паруса и подгоняется по островам его текстуры.
    /// </summary>
    internal static class SailRunes
    {
        /// <summary>
        /// Shader property IDs are looked up once and reused for every material read and write
        /// below.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Ships that currently show a painted sail, each with its renderer, original materials and
        /// created objects. Removing an entry without Restore would leave those objects alive and
        /// the renderer still painted.
        /// </summary>
        private static readonly Dictionary<Ship, Applied> Active = new Dictionary<Ship, Applied>();
        /// <summary>
        /// The last design string handled for each ship, including empty ones and ones whose Apply
        /// failed. Tick neither repaints nor retries a ship until its string changes or RestoreAll
        /// clears this map.
        /// </summary>
        private static readonly Dictionary<Ship, string> Seen = new Dictionary<Ship, string>();

        /// <summary>
        /// Unscaled time before which Tick does nothing; setting it to 0 makes the next Tick run at
        /// once.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Set by the off command and cleared only by reload; while it is set, Tick strips every
        /// rune and paints nothing.
        /// </summary>
        private static bool _off;
        /// <summary>
        /// Test toggle: when set, Apply floods the whole sail texture with the design colour
        /// instead of drawing the rune.
        /// </summary>
        private static bool _solid;
        /// <summary>
        /// Readable summary of the most recent Apply outcome, shown by the status command.
        /// </summary>
        private static string _lastFit = "—";

        /// <summary>
        /// Everything needed to undo one painted sail. Original is written back to Renderer, Mine
        /// is the array put in its place, and Owned holds the textures and material created for it,
        /// which Dispose destroys.
        /// </summary>
        private sealed class Applied
        {
            public Ship Ship;
            public Renderer Renderer;
            public Material[] Original;
            public Material[] Mine;
            public string Design = "";
            public readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        }

        /// <summary>
        /// One connected piece of the sail mesh. Map takes projected sail coordinates in metres to
        /// UV, and Residual is the error from the affine fit. Width and Height are the piece's
        /// extent in metres; Tris is its triangle count.
        /// </summary>
        private sealed class Island
        {
            public CapeRunes.Affine Map;
            public float Residual;
            public float Width;
            public float Height;
            public int Tris;
        }

        /// <summary>
        /// Besides the listed reload, off and dump, Run also accepts png and solid; any other
        /// argument prints a status line.
        /// </summary>
        internal static void Register()
        {
            new Terminal.ConsoleCommand("pathsail", "[reload|off|dump] — руна на парусе (Путь): reload — перечитать настройки и перерисовать, off — снять, dump — меш и материал паруса в журнал",
                delegate (Terminal.ConsoleEventArgs args) { Run(args); }, optionsFetcher: null);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // The argument is lower-cased so commands match in any case; with no argument Run
            // falls through to the status report.
            string arg = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            try
            {
                switch (arg)
                {
                    // RestoreAll also clears Seen, so resetting _next makes the very next Tick
                    // repaint every ship from scratch with the re-read settings.
                    case "reload":
                        Plugin.ConfigFile.Reload();
                        _off = false;
                        RestoreAll();
                        _next = 0;
                        args.Context.AddString("Руна на парусе: настройки перечитаны, паруса перерисуются.");
                        break;
                    case "off":
                        // Off stays in force until reload, because Tick checks _off on every pass.
                        _off = true;
                        RestoreAll();
                        args.Context.AddString("Руна на парусе: снята со всех кораблей до reload.");
                        break;
                    case "dump":
                        args.Context.AddString("Руна на парусе: " + Dump());
                        break;
                    case "png":
                        args.Context.AddString("Руна на парусе: " + SavePng());
                        break;
                    case "solid":
                        // A full restore is needed after toggling; otherwise Seen would skip ships
                        // whose design has not changed and their sails would keep the old paint.
                        _solid = !_solid;
                        RestoreAll();
                        _next = 0;
                        args.Context.AddString("Руна на парусе: сплошная заливка паруса цветом узора " + (_solid ? "включена" : "выключена") + " (проверка канала).");
                        break;
                    default:
                        // Reports whether the rune is in effect (config enabled and not switched
                        // off), how many ships exist, how many carry a rune, and the last fit
                        // summary.
                        args.Context.AddString(string.Format("Руна на парусе: включено {0}, кораблей в сцене {1}, ",
                            PluginConfig.SailRune.Value && !_off, Ships().Count()) +
                            string.Format("с руной {0}; последняя подгонка: {1}", Active.Count, _lastFit));
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors go to the console as a message and to the log with the full exception,
                // instead of propagating out of the command.
                args.Context.AddString("Руна на парусе: ошибка — " + e.Message);
                Plugin.Log.LogError("Путь: pathsail: " + e);
            }
        }

        /// <summary>
        /// After a config sync every sail is restored and Seen is cleared, so the next Tick
        /// repaints using the synced values.
        /// </summary>
        internal static void OnConfigSynced() { RestoreAll(); _next = 0; }

        private static IEnumerable<Ship> Ships()
        {
            // OfType drops entries that are not Ships, and the null check drops Ships that Unity
            // has destroyed.
            return Ship.Instances.OfType<Ship>().Where(s => s != null);
        }

        internal static void Tick()
        {
            // Throttle: the real work runs at most once per second of unscaled time, unless _next
            // has been reset to 0.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1.0f;
            try
            {
                // Prune runs first, so ships destroyed since the last pass release their textures
                // before the maps are used.
                Prune();
                if (_off || !PluginConfig.SailRune.Value || ZNetScene.instance == null)
                {
                    // When the feature is disabled, switched off or there is no scene, every sail
                    // is put back and nothing is painted.
                    if (Active.Count > 0) RestoreAll();
                    return;
                }
                // ToList takes a snapshot of the ships before any restoring or painting starts.
                foreach (Ship ship in Ships().ToList())
                {
                    string design = DesignOf(ship);
                    // A ship not yet seen yields null, which differs from any design string, even
                    // an empty one, so each new ship is handled once.
                    string seen; Seen.TryGetValue(ship, out seen);
                    if (design == seen) continue;
                    // Seen is updated before Apply, so a failed Apply is not retried every second;
                    // only a changed design or RestoreAll brings the ship back.
                    Seen[ship] = design;
                    Restore(ship);
                    // Old paint is always removed first; an empty design leaves the ship bare.
                    if (design != "") Apply(ship, design);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Путь: руна на парусе: " + e); }
        }

        /// <summary>
        /// Узор: метка паруса, иначе узор из ключа корабля, иначе проверочный узор из настроек.
        /// Пусто — узора нет, трогать нечего.
        /// </summary>
        private static string DesignOf(Ship ship)
        {
            ZNetView nv = ship.GetComponent<ZNetView>();
            // A ship without a valid network view has no readable data and so no design.
            if (nv == null || !nv.IsValid()) return "";
            ZDO zdo = nv.GetZDO();
            // The sail mark wins only when Sails.Parse accepts it; an unparsable mark falls
            // through to the ship key.
            string mark = zdo.GetString(SeaWatch.SailKeyHash, "");
            if (Sails.Parse(mark) != null) return mark;
            string key = zdo.GetString(SeaWatch.ShipKeyHash, "");
            long epoch; uint bit;
            // A ship key that parses gives a design derived from the key, choosing among as many
            // colours as the config lists.
            if (Sea.TryParseShipKey(key, out epoch, out bit))
                return Sails.FromKey(key, PluginConfig.SailColors().Count).Text;
            // The last resort is the test design from config, used only when it parses; otherwise
            // "" means there is nothing to paint.
            string test = (PluginConfig.SailRuneTest.Value ?? "").Trim();
            return Sails.Parse(test) != null ? test : "";
        }

        private static void Prune()
        {
            // Destroyed Unity objects compare equal to null, so these are ships that are gone.
            // Their created textures and material are destroyed without restoring any materials.
            foreach (Ship s in Active.Keys.Where(s => s == null).ToList()) { Dispose(Active[s]); Active.Remove(s); }
            foreach (Ship s in Seen.Keys.Where(s => s == null).ToList()) Seen.Remove(s);
        }

        private static void RestoreAll()
        {
            // Restores each painted sail, then empties both maps, which makes the next Tick treat
            // every ship as new.
            foreach (Applied a in Active.Values.ToList()) Restore(a);
            Active.Clear(); Seen.Clear();
        }

        private static void Restore(Ship ship)
        {
            Applied a;
            // Only ships with an entry in Active have anything to undo; the entry is removed after
            // restoring.
            if (Active.TryGetValue(ship, out a)) { Restore(a); Active.Remove(ship); }
        }

        private static void Restore(Applied a)
        {
            // Original materials are written back only while the renderer still exists; the
            // created objects are destroyed either way.
            if (a.Renderer != null && a.Original != null) a.Renderer.sharedMaterials = a.Original;
            Dispose(a);
        }

        private static void Dispose(Applied a)
        {
            // Null checks skip objects that are already destroyed; clearing the list stops a
            // second Dispose from touching them again.
            foreach (UnityEngine.Object o in a.Owned) if (o != null) UnityEngine.Object.Destroy(o);
            a.Owned.Clear();
        }

        /// <summary>
        /// Кандидаты паруса: живой <c>m_sailCloth</c> и его исходные рендереры, затем все
        /// рендереры, в имени которых «sail».
        /// </summary>
        private static IEnumerable<Renderer> Candidates(Ship ship)
        {
            // The set removes renderers that come from more than one source, keeping each at its
            // first position in the order.
            HashSet<Renderer> seen = new HashSet<Renderer>();
            IEnumerable<Renderer> all = Enumerable.Empty<Renderer>();
            // The order sets priority in SailRenderer: cloth source renderers first, then
            // everything under m_sailObject, then any renderer under the ship whose name contains
            // "sail" in any case.
            if (ship.m_sailCloth != null && ship.m_sailCloth.SerializeData?.sourceRenderers != null)
                all = all.Concat(ship.m_sailCloth.SerializeData.sourceRenderers);
            if (ship.m_sailObject != null)
                all = all.Concat(ship.m_sailObject.GetComponentsInChildren<Renderer>(true));
            all = all.Concat(ship.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0));
            // The concatenation is walked lazily, so SailRenderer stops scanning at the first
            // usable renderer.
            foreach (Renderer r in all)
                if (r != null && seen.Add(r)) yield return r;
        }

        /// <summary>Рендерер паруса: первый кандидат с материалом и текстурой в _MainTex.</summary>
        private static Renderer SailRenderer(Ship ship, out Material material, out Texture2D source)
        {
            material = null; source = null;
            foreach (Renderer r in Candidates(ship))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // Skips materials without a _MainTex, and materials whose _MainTex is not a
                    // Texture2D, such as a render texture.
                    if (m == null || !m.HasProperty(MainTex)) continue;
                    Texture2D t = m.GetTexture(MainTex) as Texture2D;
                    // The first match wins, and material and texture come from the same slot of
                    // the same renderer.
                    if (t != null) { material = m; source = t; return r; }
                }
            }
            return null;
        }

        /// <summary>
        /// Чистый меш рендерера в собственных координатах корабля: сначала из префаба корабля
        /// по тому же пути; если так не выйдет — меш самого рендерера с его матрицей в мире.
        /// </summary>
        private static Mesh AssetMesh(Ship ship, Renderer live, out Matrix4x4 toShip)
        {
            // Default transform from the live renderer's local space into the ship's local space,
            // used when no prefab copy is found.
            toShip = ship.transform.worldToLocalMatrix * live.transform.localToWorldMatrix;
            Mesh liveMesh = MeshOf(live);
            ZNetView nv = ship.GetComponent<ZNetView>();
            // The prefab is looked up from the prefab hash stored in the ship's network data;
            // without a valid view the live mesh is used.
            GameObject prefab = nv != null && nv.IsValid()
                ? ZNetScene.instance.GetPrefab(nv.GetZDO().GetPrefab()) : null;
            if (prefab == null) return liveMesh;
            List<string> path = new List<string>();
            // Builds the renderer's chain of child names below the ship root, such as "A/B", so
            // the matching child can be found in the prefab.
            for (Transform t = live.transform; t != null && t != ship.transform; t = t.parent) path.Insert(0, t.name);
            Transform asset = prefab.transform.Find(string.Join("/", path));
            Renderer r = asset != null ? asset.GetComponent<Renderer>() : null;
            Mesh m = r != null ? MeshOf(r) : null;
            if (m == null) return liveMesh;
            // When the prefab mesh is used, the matrix comes from the prefab's own hierarchy, so
            // the unfolding does not depend on where the live ship stands or how it is turned.
            toShip = prefab.transform.worldToLocalMatrix * asset.localToWorldMatrix;
            return m;
        }

        private static Mesh MeshOf(Renderer r)
        {
            // Skinned renderers hold their mesh directly; other renderers need a MeshFilter on the
            // same object, and otherwise the result is null.
            SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
            if (sk != null) return sk.sharedMesh;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            return mf != null ? mf.sharedMesh : null;
        }

        /// <summary>
        /// Острова паруса: меш проецируется на вертикальную плоскость по главной горизонтальной
        /// оси, для каждой связной группы треугольников — своя подгонка к UV, середина —
        /// в центр габарита группы. Слишком мелкие группы пропускаются.
        /// </summary>
        private static List<Island> Fit(Mesh mesh, Matrix4x4 toShip, out string note)
        {
            note = "";
            List<Island> res = new List<Island>();
            // Each early return leaves the list empty and explains why in note; Apply shows the
            // note in its fallback summary and Dump prints it.
            if (mesh == null) { note = "меша нет"; return res; }
            if (!mesh.isReadable) { note = "меш «" + mesh.name + "» не читается"; return res; }
            Vector3[] v = mesh.vertices;
            Vector2[] uv = mesh.uv;
            int[] tris = mesh.triangles;
            // UV count must match vertex count because the affine fit reads uv by vertex index.
            if (v.Length == 0 || uv.Length != v.Length || tris.Length < 3)
            {
                note = string.Format("меш «{0}»: вершин {1}, UV {2}, индексов {3}", mesh.name, v.Length, uv.Length, tris.Length);
                return res;
            }

            Vector3[] w = new Vector3[v.Length];
            Vector3 centroid = Vector3.zero;
            // Vertices are moved into ship space and averaged; the centroid is the origin for both
            // the axis fit and the projection.
            for (int i = 0; i < v.Length; i++) { w[i] = toShip.MultiplyPoint3x4(v[i]); centroid += w[i]; }
            centroid /= v.Length;

            // беззнаковая главная ось (PCA) в горизонтальной плоскости
            double cxx = 0, cxz = 0, czz = 0;
            foreach (Vector3 p in w)
            {
                double dx = p.x - centroid.x, dz = p.z - centroid.z;
                cxx += dx * dx; cxz += dx * dz; czz += dz * dz;
            }
            // Major axis of the horizontal covariance [[cxx,cxz],[cxz,czz]] is half of atan2(2cxz,
            // cxx−czz). For points spread only along x, cxz is 0 and cxx > czz, so the angle is 0
            // and u is +x.
            double angle = 0.5 * Math.Atan2(2 * cxz, cxx - czz);
            Vector3 u = new Vector3((float)Math.Cos(angle), 0, (float)Math.Sin(angle));
            // Keeps u pointing toward non-negative x, so the axis direction, not just its line, is
            // fixed.
            if (u.x < 0) u = -u;
            Vector3[] q = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 d = w[i] - centroid;
                // Each vertex becomes (distance along the horizontal axis, height from the
                // centroid), a flat picture of the sail in metres. For example, d = (1, 2, 1) with
                // u = (0.707, 0, 0.707) gives q = (1.414, 2, 0).
                q[i] = new Vector3(Vector3.Dot(d, u), d.y, 0);
            }

            // связные группы — треугольники с общими вершинами
            int[] parent = Enumerable.Range(0, v.Length).ToArray();
            Func<int, int> find = null;
            // Path halving: each step points a node at its grandparent, which keeps later finds
            // short.
            find = a => { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; };
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = find(tris[t]), b = find(tris[t + 1]), c = find(tris[t + 2]);
                // Joins all three corners under a's root; find(c) is taken again because setting
                // parent[b] may have changed c's root.
                parent[b] = a; parent[find(c)] = a;
            }
            Dictionary<int, List<int>> groups = new Dictionary<int, List<int>>();
            // A second pass, after all unions, files each triangle's index offset under its final
            // root.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int root = find(tris[t]);
                List<int> g;
                if (!groups.TryGetValue(root, out g)) groups[root] = g = new List<int>();
                g.Add(t);
            }

            foreach (List<int> tris_ in groups.Values)
            {
                List<int> islanded = new List<int>();
                HashSet<int> used = new HashSet<int>();
                float uMin = float.MaxValue, uMax = float.MinValue, vMin = float.MaxValue, vMax = float.MinValue;
                // Collects each vertex of the group once and grows the group's bounding box in
                // projected metres.
                foreach (int t in tris_) for (int c = 0; c < 3; c++)
                {
                    int i = tris[t + c];
                    if (!used.Add(i)) continue;
                    islanded.Add(i);
                    uMin = Mathf.Min(uMin, q[i].x); uMax = Mathf.Max(uMax, q[i].x);
                    vMin = Mathf.Min(vMin, q[i].y); vMax = Mathf.Max(vMax, q[i].y);
                }
                // Groups with fewer than 3 vertices, or under 0.5 m in either direction, are
                // dropped as too small to carry a rune.
                if (islanded.Count < 3 || vMax - vMin < 0.5f || uMax - uMin < 0.5f) continue;
                float resid;
                // The affine map from projected metres to UV is fitted over only this group's
                // vertices.
                CapeRunes.Affine map = CapeRunes.Affine.Fit(q, uv, islanded, out resid);
                // The rune centre is the middle of the group's bounding box, in the same projected
                // metres the map takes as input.
                map.CentreX = (uMin + uMax) * 0.5f;
                map.CentreY = (vMin + vMax) * 0.5f;
                res.Add(new Island { Map = map, Residual = resid, Width = uMax - uMin, Height = vMax - vMin, Tris = tris_.Count });
            }
            return res;
        }

        private static void Apply(Ship ship, string designText)
        {
            SailDesign design = Sails.Parse(designText);
            if (design == null) return; // чужая или битая метка — рисовать нечего
            string prefab = Utils.GetPrefabName(ship.gameObject);

            Material baseMat; Texture2D source;
            Renderer r = SailRenderer(ship, out baseMat, out source);
            if (r == null)
            {
                _lastFit = prefab + ": рендерер паруса с _MainTex не найден";
                Plugin.Log.LogInfo("Путь: руна на парусе: " + _lastFit);
                return;
            }

            // A pair design needs both glyphs; if either is missing, painting stops before any
            // material is touched.
            CapeRunes.Glyph glyph = CapeRunes.Glyphs.Get(design.Rune);
            CapeRunes.Glyph glyph2 = design.IsPair ? CapeRunes.Glyphs.Get(design.Rune2) : null;
            if (glyph == null || (design.IsPair && glyph2 == null))
            {
                _lastFit = prefab + ": нет глифа для " + designText;
                Plugin.Log.LogWarning("Путь: руна на парусе: " + _lastFit);
                return;
            }
            List<Color> colors = PluginConfig.SailColors();
            // The colour index wraps around the configured list: index 7 with 5 colours picks
            // colours[2].
            Color tint = colors[design.Color % colors.Count];

            Matrix4x4 toShip;
            Mesh mesh = AssetMesh(ship, r, out toShip);
            string note;
            List<Island> fitted = Fit(mesh, toShip, out note);
            // Only islands whose fit residual is at most 0.03 are painted; if none pass, the
            // fallback placement is used.
            List<Island> islands = fitted.Where(i => i.Residual <= 0.03f).ToList();

            // The painted texture is at least as wide as the source and keeps its aspect. A
            // 512×1024 source with a setting of 1024 gives 1024×2048; a smaller setting keeps
            // 512×1024.
            int side = Mathf.Max(source.width, PluginConfig.SailRuneTexture.Value);
            int height = Mathf.RoundToInt(side * (float)source.height / source.width);
            Color32[] pixels = CapeRunes.ReadBack(source, side, height, false);
            // A null readback means the source texture could not be read; no material is swapped
            // and no Active entry is made.
            if (pixels == null) { _lastFit = prefab + ": текстура " + source.name + " не читается"; return; }

            float glow = PluginConfig.SailRuneGlow.Value;
            // The emission buffer exists only when glow is positive; Draw receives null otherwise.
            Color32[] emission = glow > 0 ? new Color32[side * height] : null;
            float opacity = Mathf.Clamp01(PluginConfig.SailRuneOpacity.Value);
            int painted = 0;
            StringBuilder how = new StringBuilder();
            // Solid mode replaces colour but keeps each texel's alpha, so the sail's cut-out shape
            // is unchanged.
            if (_solid)
            {
                // проверка канала: весь парус залит ровным цветом узора
                Color32 fill = tint;
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color32(fill.r, fill.g, fill.b, pixels[i].a);
                painted = pixels.Length;
                how.Append(" сплошная заливка;");
            }
            else if (islands.Count > 0)
            {
                foreach (Island isl in islands)
                {
                    // Rune height is the configured fraction, clamped to 0.1–0.95, of the island's
                    // height in metres: 0.6 on a 3 m island gives 1.8 m.
                    float height_ = Mathf.Clamp(PluginConfig.SailRuneHeight.Value, 0.1f, 0.95f) * isl.Height;
                    // Field runs before Draw so the glyph strokes land on top of the patch.
                    painted += Field(design, isl.Map, side, height, height_, tint, opacity, pixels);
                    painted += Draw(design, glyph, glyph2, isl.Map, side, height, height_, tint, opacity, pixels, emission);
                    how.Append(string.Format(" остров {0} тр. {1:0.0}×{2:0.0} м, невязка {3:0.000};", isl.Tris, isl.Width, isl.Height, isl.Residual));
                }
            }
            else
            {
                string placed;
                // Fallback: Placement maps from unit coordinates, so the rune height passed below
                // is 1 rather than metres.
                CapeRunes.Affine map = Placement(prefab, side, height, out placed);
                painted += Field(design, map, side, height, 1f, tint, opacity, pixels);
                painted += Draw(design, glyph, glyph2, map, side, height, 1f, tint, opacity, pixels, emission);
                how.Append(" без подгонки (" + note + (fitted.Count > 0 ? string.Format(", островов {0}, лучшая невязка {1:0.000}", fitted.Count, fitted.Min(i => i.Residual)) : "") + ") — " + placed + ";");
            }

            // Original is captured before the swap; it is what Restore writes back.
            Applied applied = new Applied { Ship = ship, Design = designText, Renderer = r, Original = r.sharedMaterials };
            Texture2D tex = CapeRunes.MakeTexture(pixels, side, height, source.name + "_rune", false);
            applied.Owned.Add(tex);
            // The rune goes on a copy of the base material, so other renderers that share the base
            // material keep the plain texture.
            Material copy = new Material(baseMat) { name = baseMat.name + " (rune)" };
            copy.SetTexture(MainTex, tex);
            applied.Owned.Add(copy);
            // Emission is set only when the buffer exists and the shader has _EmissionMap; the
            // emission colour is tint scaled by glow.
            if (emission != null && copy.HasProperty(EmissionMap))
            {
                Texture2D eTex = CapeRunes.MakeTexture(emission, side, height, source.name + "_rune_e", false);
                applied.Owned.Add(eTex);
                copy.SetTexture(EmissionMap, eTex);
                if (copy.HasProperty(EmissionColor)) copy.SetColor(EmissionColor, tint * glow);
                copy.EnableKeyword("_EMISSION");
            }
            Material[] mats = (Material[])applied.Original.Clone();
            // Every slot that holds the base material gets the copy; other slots are left as they
            // were.
            for (int i = 0; i < mats.Length; i++) if (mats[i] == baseMat) mats[i] = copy;
            r.sharedMaterials = mats;
            applied.Mine = mats;

            // The ship enters Active only here, so each earlier return leaves nothing to restore.
            Active[ship] = applied;
            _lastFit = string.Format("{0}: {1} на {2} ({3} {4}×{5} → {6}×{7}, {8}), пикселей {9};{10}",
                prefab, designText, r.name, source.name, source.width, source.height,
                side, height, baseMat.shader.name, painted, how);
            Plugin.Log.LogInfo("Путь: руна на парусе: " + _lastFit);
        }

        /// <summary>Светлое пятно цвета ткани вокруг руны и, по настройке, ободок цвета узора.</summary>
        private static int Field(SailDesign design, CapeRunes.Affine map, int w, int h, float height,
                                 Color tint, float opacity, Color32[] albedo)
        {
            // Scale is clamped to 0–3; a scale of 0 turns the patch off.
            float fieldScale = Mathf.Clamp(PluginConfig.SailRuneField.Value, 0f, 3f);
            if (fieldScale <= 0f) return 0;
            // Patch radius in metres: scale 1 and height 1.2 m for a pair gives 1 × 1.2 × 0.5 ×
            // 1.3 = 0.78 m.
            float halo = fieldScale * height * 0.5f * (design.IsPair ? 1.3f : 1f);
            // Ring band width comes from the stroke-width setting, clamped to 0.02–0.3, times half
            // the rune height; 0 when the ring is off.
            float ring = PluginConfig.SailRuneFieldRing.Value
                ? Mathf.Clamp(PluginConfig.SailRuneWidth.Value, 0.02f, 0.3f) * height * 0.5f : 0f;
            // The patch colour comes from the texture's brightest texels, so it matches the light
            // cloth rather than seams or shadows.
            Color32 softTint = ClothColor(albedo);
            Color32 hardTint = (Color32)tint;
            // Determinant of the map's linear part; near zero it cannot be inverted back to
            // metres, so nothing is painted.
            float det = map.Ax * map.By - map.Ay * map.Bx;
            if (Mathf.Abs(det) < 1e-9f) return 0;
            float ppu = map.PixelsPerMetre(w, h);
            Vector2 c = map.Map(map.CentreX, map.CentreY);
            // The centre is wrapped into 0–1 and then scaled to pixels, so a UV centre outside the
            // unit square still lands on the tiled texture.
            float px = Mathf.Repeat(c.x, 1f) * w, py = Mathf.Repeat(c.y, 1f) * h;
            // Pixel square to visit: patch plus ring radius converted by pixels per metre, plus 2
            // pixels for edge smoothing, clamped to the texture without wrapping.
            float reach = (halo + ring) * ppu + 2f;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(px - reach), 0, w - 1), x1 = Mathf.Clamp(Mathf.CeilToInt(px + reach), 0, w - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(py - reach), 0, h - 1), y1 = Mathf.Clamp(Mathf.CeilToInt(py + reach), 0, h - 1);
            int painted = 0;
            // расстояние до центра в метрах; края пятна и ободка сглажены на полпикселя
            for (int yy = y0; yy <= y1; yy++)
                for (int xx = x0; xx <= x1; xx++)
                {
                    float du = (xx + .5f - px) / w, dv = (yy + .5f - py) / h;
                    // Inverting [[Ax,Ay],[Bx,By]] turns the pixel's UV offset from the centre into
                    // an offset in metres.
                    float rx = (map.By * du - map.Ay * dv) / det, ry = (-map.Bx * du + map.Ax * dv) / det;
                    float dist = Mathf.Sqrt(rx * rx + ry * ry);
                    // Coverage falls from 1 to 0 across one pixel at the edge. With a 0.6 m radius
                    // at 100 pixels per metre, a pixel at 0.6 m gets 0.5 and one at 0.595 m gets
                    // 1.
                    float halo_ = Mathf.Clamp01((halo - dist) * ppu + 0.5f);
                    // Ring coverage is highest at the patch radius and spans a band as wide as
                    // ring around it.
                    float ring_ = ring > 0 ? Mathf.Clamp01((ring * 0.5f - Mathf.Abs(dist - halo)) * ppu + 0.5f) : 0f;
                    if (halo_ <= 0 && ring_ <= 0) continue;
                    int i = yy * w + xx;
                    // Both blends keep the texel's alpha, and opacity scales how far each moves
                    // toward its colour.
                    if (halo_ > 0) albedo[i] = Color32.Lerp(albedo[i], new Color32(softTint.r, softTint.g, softTint.b, albedo[i].a), halo_ * opacity);
                    if (ring_ > 0) albedo[i] = Color32.Lerp(albedo[i], new Color32(hardTint.r, hardTint.g, hardTint.b, albedo[i].a), ring_ * opacity);
                    painted++;
                }
            return painted;
        }

        /// <summary>
        /// Цвет самой ткани: среднее верхней четверти выборки по яркости текстуры.
        /// </summary>
        private static Color32 ClothColor(Color32[] albedo)
        {
            List<Color32> sample = new List<Color32>();
            // Samples every 7th texel and sorts the samples by r+g+b brightness.
            for (int i = 0; i < albedo.Length; i += 7) sample.Add(albedo[i]);
            sample.Sort((a, b) => (a.r + a.g + a.b).CompareTo(b.r + b.g + b.b));
            // Averages the brightest quarter: with 100 samples, indices 75–99.
            int from = sample.Count * 3 / 4;
            long r = 0, g = 0, b = 0; int n = 0;
            for (int i = from; i < sample.Count; i++) { r += sample[i].r; g += sample[i].g; b += sample[i].b; n++; }
            // This fallback is reached only when the albedo array is empty.
            if (n <= 0) return new Color32(220, 210, 190, 255);
            return new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
        }

        /// <summary>
        /// Рисунок: одна руна по центру; пара — две руны поменьше бок о бок.
        /// </summary>
        private static int Draw(SailDesign design, CapeRunes.Glyph g1, CapeRunes.Glyph g2, CapeRunes.Affine map,
                                int w, int h, float height, Color tint, float opacity, Color32[] albedo, Color32[] emission)
        {
            // Stroke width is the configured fraction, clamped to 0.02–0.3, of the rune height.
            float width = Mathf.Clamp(PluginConfig.SailRuneWidth.Value, 0.02f, 0.3f) * height;
            if (!design.IsPair)
                return CapeRunes.Raster.Draw(g1, map, w, h, height, width, tint, opacity, albedo, emission);
            // Each rune of a pair is 0.8 of the height, and its centre moves 0.6 of that to either
            // side. With a height of 2 m, each rune is 1.6 m tall and offset ±0.96 m.
            float each = height * 0.8f;
            float shift = each * 0.6f;
            CapeRunes.Affine left = map, right = map;
            left.CentreX -= shift; right.CentreX += shift;
            return CapeRunes.Raster.Draw(g1, left, w, h, each, width * 0.8f, tint, opacity, albedo, emission) +
                   CapeRunes.Raster.Draw(g2, right, w, h, each, width * 0.8f, tint, opacity, albedo, emission);
        }

        /// <summary>Размещение без островов: запас настроек (UV → угол/размер/смещение) иначе середина.</summary>
        private static CapeRunes.Affine Placement(string prefab, int w, int h, out string how)
        {
            // Defaults: texture centre, no rotation, half size.
            float cu = 0.5f, cv = 0.5f, angle = 0, size = 0.5f;
            how = "середина текстуры";
            // Config entries look like prefab=cu,cv,angle,size and are separated by semicolons;
            // the first entry naming this prefab ends the search.
            foreach (string entry in (PluginConfig.SailRunePlacement.Value ?? "").Split(new[] { ';' }))
            {
                string[] p = entry.Split(new[] { '=' });
                if (p.Length != 2 || p[0].Trim() != prefab) continue;
                string[] f = p[1].Split(',');
                // A malformed matching entry, or one with a non-positive size, ends the search
                // without changing the note.
                if (f.Length != 4 || !F(f[0], out cu) || !F(f[1], out cv) || !F(f[2], out angle) || !F(f[3], out size) || size <= 0) break;
                how = "SailRunePlacement " + p[1].Trim();
                break;
            }
            // Rotates by the angle and scales by size, with the u row also scaled by h/w so the
            // glyph is not stretched. For a 1024×2048 texture with size 0.5 and angle 0, Ax = 1
            // and By = 0.5.
            float a = angle * Mathf.Deg2Rad, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
            // Cu and Cv carry the UV position, while CentreX and CentreY stay at zero.
            float textureAspect = (float)h / w;
            return new CapeRunes.Affine
            {
                Ax = ca * size * textureAspect, Ay = -sa * size * textureAspect,
                Cu = cu, Bx = sa * size,
                By = ca * size, Cv = cv,
                CentreX = 0, CentreY = 0
            };
        }

        // ---- снимок текстур паруса в папку BepInEx --------------------

        /// <summary>
        /// Записывает для каждого паруса с руной покрашенную текстуру
        /// (<c>elralix.Path.sail-&lt;корабль&gt;-painted.png</c>) и исходную текстуру
        /// (<c>elralix.Path.sail-&lt;корабль&gt;-source.png</c>) в корневую папку BepInEx.
        /// </summary>
        private static string SavePng()
        {
            StringBuilder sb = new StringBuilder();
            int written = 0;
            foreach (Applied a in Active.Values)
            {
                if (a.Renderer == null) continue;
                string prefab = a.Ship != null ? Utils.GetPrefabName(a.Ship.gameObject) : "ship";
                // Only Mine materials whose _MainTex name ends in "_rune" count, matching the name
                // Apply gives the painted texture.
                foreach (Material mat in a.Mine ?? new Material[0])
                {
                    if (mat == null || !mat.HasProperty(MainTex)) continue;
                    Texture2D painted = mat.GetTexture(MainTex) as Texture2D;
                    if (painted == null || !painted.name.EndsWith("_rune")) continue;
                    // The source is the first Texture2D found in the original materials.
                    Texture2D source = a.Original.Where(m => m != null && m.HasProperty(MainTex))
                        .Select(m => m.GetTexture(MainTex) as Texture2D).FirstOrDefault(t => t != null);
                    string dir = BepInEx.Paths.BepInExRootPath;
                    // File names use only the prefab name, so ships of one prefab overwrite each
                    // other's files while written still counts each.
                    File.WriteAllBytes(System.IO.Path.Combine(dir, "elralix.Path.sail-" + prefab + "-painted.png"),
                        painted.EncodeToPNG());
                    if (source != null)
                    {
                        // The source is read back at its own size into a temporary texture, which
                        // is destroyed after encoding.
                        Color32[] pixels = CapeRunes.ReadBack(source, source.width, source.height, false);
                        if (pixels != null)
                        {
                            Texture2D tex = CapeRunes.MakeTexture(pixels, source.width, source.height, "src", false);
                            File.WriteAllBytes(System.IO.Path.Combine(dir, "elralix.Path.sail-" + prefab + "-source.png"), tex.EncodeToPNG());
                            UnityEngine.Object.Destroy(tex);
                        }
                    }
                    written++;
                    sb.Append(string.Format(" {0}: {1}×{2}, тайлинг {3} смещение {4};",
                        prefab, painted.width, painted.height, mat.GetTextureScale(MainTex), mat.GetTextureOffset(MainTex)));
                }
            }
            if (written <= 0) return "нет кораблей с руной";
            return string.Format("записано {0}: BepInEx/elralix.Path.sail-*.png;", written) + sb;
        }

        /// <summary>
        /// Joins names from t up to, but not including, root, using slashes; root itself gives an
        /// empty string.
        /// </summary>
        private static string Path(Transform root, Transform t)
        {
            List<string> parts = new List<string>();
            for (; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts.ToArray());
        }

        private static bool F(string s, out float v)
        {
            // Invariant culture makes "0.5" parse the same way whatever the system locale.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>Корабли: узор, кандидаты паруса и паруса-материалы с текстурами.</summary>
        private static string Dump()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Ship ship in Ships())
            {
                string prefab = Utils.GetPrefabName(ship.gameObject);
                sb.Append(string.Format("\n{0} ({1:0};{2:0}): узор «{3}», m_sailObject {4}, ",
                    prefab, ship.transform.position.x, ship.transform.position.z,
                    DesignOf(ship), ship.m_sailObject != null ? ship.m_sailObject.name : "нет"));
                sb.Append(string.Format("m_sailCloth {0} (рендереров ткани {1}), рендереров у корабля {2}",
                    ship.m_sailCloth != null ? ship.m_sailCloth.name : "нет",
                    ship.m_sailCloth != null && ship.m_sailCloth.SerializeData?.sourceRenderers != null ? ship.m_sailCloth.SerializeData.sourceRenderers.Count : -1,
                    ship.GetComponentsInChildren<Renderer>(true).Length));
                foreach (Renderer r in Candidates(ship))
                {
                    Mesh m = MeshOf(r);
                    Matrix4x4 toShip;
                    // Both the live mesh and the prefab mesh from AssetMesh are reported, so any
                    // difference between them shows.
                    Mesh cm = AssetMesh(ship, r, out toShip);
                    sb.Append(string.Format("\n  {0} {1} (enabled {2}, active {3}, visible {4}, ",
                        r.GetType().Name, r.name, r.enabled, r.gameObject.activeInHierarchy, r.isVisible));
                    sb.Append(string.Format("forceOff {0}, слой {1}): меш «{2}» (вершин {3}, readable {4}), ",
                        r.forceRenderingOff, LayerMask.LayerToName(r.gameObject.layer), m != null ? m.name : null, m != null ? (int?)m.vertexCount : null, m != null ? (bool?)m.isReadable : null));
                    sb.Append(string.Format("меш префаба «{0}» (readable {1}); материалы:",
                        cm != null ? cm.name : null, cm != null ? (bool?)cm.isReadable : null));
                    foreach (Material mat in r.sharedMaterials)
                    {
                        if (mat == null) continue;
                        Texture tex = mat.HasProperty(MainTex) ? mat.GetTexture(MainTex) : null;
                        sb.Append(" [" + mat.name + ": " + mat.shader.name +
                            ", _MainTex " + (tex != null ? string.Format("{0} {1}×{2} {3}", tex.name, tex.width, tex.height, tex.GetType().Name) : "нет") +
                            ", " + (mat.HasProperty(EmissionMap) ? "есть" : "нет") + " _EmissionMap;");
                        foreach (string pname in mat.GetTexturePropertyNames())
                        {
                            Texture ptex = mat.GetTexture(pname);
                            sb.Append(" " + pname + "=" + (ptex != null ? ptex.name : "—"));
                        }
                        if (mat.HasProperty("_Color")) sb.Append(" _Color=" + ColorUtility.ToHtmlStringRGBA(mat.GetColor("_Color")));
                        sb.Append(string.Format(" тайлинг {0} смещение {1} keywords: {2}]",
                            mat.GetTextureScale(MainTex), mat.GetTextureOffset(MainTex), string.Join(" ", mat.shaderKeywords)));
                    }
                    string note;
                    // Runs the same Fit as Apply on the prefab mesh, listing every island before
                    // the residual filter.
                    List<Island> islands = Fit(cm, toShip, out note);
                    sb.Append(note != "" ? "\n    подгонка: " + note : "");
                    foreach (Island isl in islands)
                    {
                        // The island's centre is mapped through its own affine map to show where
                        // the rune lands in UV.
                        Vector2 center = isl.Map.Map(isl.Map.CentreX, isl.Map.CentreY);
                        sb.Append(string.Format("\n    остров: {0} тр., {1:0.00}×{2:0.00} м, невязка {3:0.0000}, центр UV {4:0.000};{5:0.000}",
                            isl.Tris, isl.Width, isl.Height, isl.Residual, center.x, center.y));
                    }
                    // The UV range is read only from readable meshes.
                    if (cm != null && cm.isReadable)
                    {
                        Vector2[] uv = cm.uv;
                        if (uv.Length > 0)
                            sb.Append(string.Format("\n    UV: u {0:0.000}…{1:0.000}, v {2:0.000}…{3:0.000}, сабмешей {4}",
                            uv.Min(x => x.x), uv.Max(x => x.x), uv.Min(x => x.y), uv.Max(x => x.y), cm.subMeshCount));
                    }
                }
            }
            // все рендереры кораблей — для сверки: что не попало в кандидаты
            foreach (Ship ship in Ships())
            {
                sb.Append("\nвсе рендереры " + Utils.GetPrefabName(ship.gameObject) + ":");
                foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
                {
                    Mesh m = MeshOf(r);
                    sb.Append(string.Format("\n  {0} {1}: меш «{2}» ({3}), {4}, ",
                        r.GetType().Name, Path(ship.transform, r.transform), m != null ? m.name : null, m != null ? (int?)m.vertexCount : null,
                        r.enabled && r.gameObject.activeInHierarchy ? "on" : "off") +
                        string.Join(" | ", r.sharedMaterials.Select(x => x != null ? x.name + ": " + x.shader.name : "null").ToArray()));
                }
            }
            string result = sb.Length > 0 ? sb.ToString() : "\nкораблей в сцене нет";
            Plugin.Log.LogInfo("Путь: pathsail dump:" + result);
            try
            {
                // The text goes to the BepInEx root; if writing fails, a warning is logged and the
                // text is still returned.
                File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "elralix.Path.sail.txt"),
                    result.TrimStart('\n'));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Путь: pathsail dump: файл не записан — " + e.Message); }
            return result;
        }
    }
}
