/*
 * Paints a title rune onto the textures of worn capes and puts everything back on request.
 * Register reads the settings and adds the pathcape console command. Shoulder changes, server sync
 * and title changes all lead to Apply, which picks a glyph and colour through TitleRunes or falls
 * back to the configured test glyph. Apply then calls Paint for every textured material slot;
 * Paint places the rune either by a manual Affine map drawn with Raster or by a Projection frame,
 * and caches its textures and mesh by a key. Each changed renderer is recorded in Active, so
 * RestoreAll can revert materials, meshes and MagicaCloth subscriptions before ClearCache destroys
 * the cached textures those materials used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using LanneRix.Core;
using CapeKeys = LanneRix.Core.CapeRuneKeys;

namespace LanneRix
{
    /// <summary>
    /// Руна Пути на плаще. Глиф берётся по титулу игрока (данные — в Core), а здесь
    /// он растрируется поверх текстуры конкретного плаща: копия материала с новой
    /// текстурой, при необходимости — свой меш с развёрткой.
    /// </summary>
    internal static class CapeRunes
    {
        /// <summary>
        /// One record per changed renderer. It holds what must be put back (Original materials, the
        /// Replaced or Asset mesh, PatchedUv of a cloth mesh) and what must be destroyed (the
        /// copies in Mine). Handler is kept so the very same delegate instance can later be removed
        /// from every cloth in Cloths.
        /// </summary>
        private sealed class Applied
        {
            public GameObject Owner;
            public SkinnedMeshRenderer Renderer;
            /// <summary>
            /// Original is the renderer's sharedMaterials array from before painting. DestroyMine
            /// compares it slot by slot with Mine to tell copies from originals.
            /// </summary>
            public Material[] Original;
            /// <summary>
            /// Mine has the same length as Original, or one more when the left-half material of a
            /// mirrored layout was appended.
            /// </summary>
            public Material[] Mine;
            public Mesh Asset;
            /// <summary>
            /// Static is the relayout or mirror mesh that Paint produced, or null. EnsureMesh swaps
            /// it onto the renderer when the UVs cannot be written into a cloth copy.
            /// </summary>
            public Mesh Static;
            public Mesh Replaced;
            /// <summary>
            /// Uv is Static's UV array. EnsureMesh writes it in place into a MagicaCloth copy that
            /// has the same vertex count.
            /// </summary>
            public Vector2[] Uv;
            /// <summary>
            /// PatchedMesh is the mesh whose uv was overwritten in place, and PatchedUv holds its
            /// uv from before the first write, so RestoreMesh can write them back.
            /// </summary>
            public Mesh PatchedMesh;
            public Vector2[] PatchedUv;
            public MagicaCloth2.MagicaCloth[] Cloths;
            public Action<MagicaCloth2.MagicaCloth, Renderer, bool> Handler;
        }

        /// <summary>
        /// Result of one Paint call, shared by every renderer whose cache key matches. Its textures
        /// and mesh are destroyed only in ClearCache, never per renderer. The Left fields are set
        /// only for mirrored layouts. Extra pairs shader property IDs with secondary maps re-laid
        /// to match a relayout.
        /// </summary>
        private sealed class Painted
        {
            public Texture2D Albedo;
            public Texture2D Emission;
            public Texture2D AlbedoLeft;
            public Texture2D EmissionLeft;
            public Mesh Mesh;
            public Vector2[] Uv;
            public List<KeyValuePair<int, Texture2D>> Extra = new List<KeyValuePair<int, Texture2D>>();
        }

        // Плащ — m_shoulderItemInstances, тело — m_bodyModel.
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ShoulderInstances =
            AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
        /// <summary>
        /// The body model's parent transform is the frame in which cape vertices are measured.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, SkinnedMeshRenderer> BodyModel =
            AccessTools.FieldRefAccess<VisEquipment, SkinnedMeshRenderer>("m_bodyModel");
        /// <summary>
        /// Hash of the current shoulder item. Reapply looks it up in ObjectDB to learn which cape
        /// prefab is worn.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");

        /// <summary>
        /// Property IDs are computed once. Materials without _MainTex are never painted.
        /// </summary>
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Every renderer that shows a rune right now. RestoreAll reverts and empties the list, and
        /// Prune drops entries whose objects were destroyed.
        /// </summary>
        private static readonly List<Applied> Active = new List<Applied>();
        /// <summary>
        /// Keys have the form "name|reason", so each reason is logged once per player name. The set
        /// is never cleared.
        /// </summary>
        private static readonly HashSet<string> NoRuneLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A null value records a failed attempt, so the same key is not tried again until
        /// ClearCache.
        /// </summary>
        private static readonly Dictionary<string, Painted> Cache = new Dictionary<string, Painted>();
        /// <summary>
        /// Capes holds explicit prefab names, and Exclude beats both this list and "*". Relaid
        /// holds the capes that take the relayout path in Paint.
        /// </summary>
        private static readonly HashSet<string> Capes = new HashSet<string>();
        private static readonly HashSet<string> Exclude = new HashSet<string>();
        private static readonly HashSet<string> Relaid = new HashSet<string>();
        private static readonly StringBuilder Report = new StringBuilder();
        /// <summary>
        /// Last placement diagnostic. The status command shows it and Paint appends it to its log
        /// line. Paint failures, TryPlacementOverride and Note overwrite it.
        /// </summary>
        private static string _lastFit = "ещё не было";
        private static bool _allCapes;
        /// <summary>
        /// Maps a shared mesh instance ID to a cape prefab name. CapeName builds it lazily, and
        /// null means it must be built again.
        /// </summary>
        private static Dictionary<int, string> _meshToCape;
        private static float _nextPrune;
        /// <summary>
        /// Counters from the last Reapply: VisEquipment objects seen, those with a shoulder
        /// instance, and those whose cape was recognised. OnTitlesChanged logs them.
        /// </summary>
        private static int _lastSeen, _lastWithCape, _lastKnown;

        /// <summary>
        /// The settings must be parsed before any IsCape call, so ReadConfig runs before the
        /// console command can fire. The pathcape command only forwards its arguments to Run.
        /// </summary>
        internal static void Register()
        {
            ReadConfig();
            new Terminal.ConsoleCommand("pathcape", "[reload|off|dump] — руна на плаще (Путь): "
                + "reload — перечитать настройки и перерисовать, off — снять, "
                + "dump — вершины плаща в журнал", delegate (Terminal.ConsoleEventArgs args)
                { Run(args); });
        }

        /// <summary>
        /// Each setting is a comma-separated list. Entries are trimmed, empty ones are dropped, and
        /// a null value counts as empty. For example "CapeA, *, " sets _allCapes and leaves Capes =
        /// {CapeA}.
        /// </summary>
        private static void ReadConfig()
        {
            Capes.Clear();
            Exclude.Clear();
            _allCapes = false;
            // Сопоставление мешей с плащами зависит от списка плащей — строится заново.
            _meshToCape = null;
            foreach (string c in (PluginConfig.CapeRuneCapes.Value ?? "").Split(','))
            {
                string t = c.Trim();
                // "*" switches on every shoulder item. Any explicit names next to it stay in
                // Capes.
                if (t == "*") _allCapes = true;
                else if (t.Length > 0) Capes.Add(t);
            }
            foreach (string x in (PluginConfig.CapeRuneExclude.Value ?? "").Split(','))
            {
                string t = x.Trim();
                if (t.Length > 0) Exclude.Add(t);
            }

            Relaid.Clear();
            foreach (string c in (PluginConfig.CapeRuneRelayout.Value ?? "").Split(','))
            {
                string t = c.Trim();
                if (t.Length > 0) Relaid.Add(t);
            }
        }

        /// <summary>
        /// Exclusion is checked first, then the explicit list, and only with "*" does the ItemDrop
        /// shared data decide, by item type Shoulder. A null prefab or a prefab without ItemDrop
        /// data is never a cape.
        /// </summary>
        private static bool IsCape(GameObject prefab)
        {
            if (prefab == null || Exclude.Contains(prefab.name)) return false;
            if (Capes.Contains(prefab.name)) return true;
            if (!_allCapes) return false;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>
        /// Status text, for example "* (все плечевые) кроме CapeB" when "*" is set and CapeB is
        /// excluded.
        /// </summary>
        private static string CapesText()
        {
            return (_allCapes ? "* (все плечевые)" : string.Join(",", Capes))
                + (Exclude.Count > 0 ? " кроме " + string.Join(",", Exclude) : "");
        }

        /// <summary>
        /// The first argument is lowercased, so "RELOAD" works too. A missing or unknown argument
        /// falls through to the status report. Any exception goes to the console and the log
        /// instead of escaping the command.
        /// </summary>
        private static void Run(Terminal.ConsoleEventArgs args)
        {
            string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            try
            {
                if (what == "reload")
                {
                    // The order matters. The file is re-read, the lists are re-parsed, and every
                    // renderer is reverted before ClearCache, so no live material still points at
                    // a texture being destroyed. Only then are the capes repainted from scratch.
                    Plugin.ConfigFile.Reload();
                    ReadConfig();
                    RestoreAll();
                    TitleRunes.Reset();
                    ClearCache();
                    int n = Reapply();
                    args.Context.AddString("Руна на плаще: настройки перечитаны, перерисовано плащей: " + n + ".");
                    return;
                }
                if (what == "off")
                {
                    // Reverts the renderers but keeps the cache, so the next Apply can reuse the
                    // textures already painted.
                    RestoreAll();
                    args.Context.AddString("Руна на плаще: снята со всех плащей до следующего надевания или reload.");
                    return;
                }
                if (what == "dump")
                {
                    args.Context.AddString("Руна на плаще: " + Dump());
                    return;
                }
                if (what == "titles")
                {
                    // Lists every ClientSide.TitlesById entry with its resolved, tier-marked rune
                    // and colour, plus the local player's ID (0 without a player), so that
                    // player's row can be found.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("Руна на плаще: таблица титулов — " + ClientSide.TitlesById.Count + " записей");
                    foreach (KeyValuePair<long, string> kv in ClientSide.TitlesById)
                    {
                        sb.Append("\n  " + kv.Key + ": «" + kv.Value + "» → ");
                        sb.Append(TitleRunes.TryForName(kv.Value, out Glyph g, out Color c, out int t, out float gl) ? TitleRunes.Marked(g, t).Name + " " + ColorUtility.ToHtmlStringRGB(c) + GlowText(gl) : "руны нет");
                    }
                    Player lp = Player.m_localPlayer;
                    sb.Append("\n  ваш ID: " + (lp != null ? lp.GetPlayerID() : 0));
                    args.Context.AddString(sb.ToString());
                    Plugin.Log.LogInfo(sb.ToString());
                    return;
                }

                // Руна по титулу считается так же, как при надевании плаща: по ID
                // игрока и таблице титулов.
                string title = "нет титула";
                // Resolves the local player's title the same way Apply does, so the status line
                // shows which rune a cape would get.
                if (Player.m_localPlayer != null && ClientSide.TitlesById.TryGetValue(Player.m_localPlayer.GetPlayerID(), out string lit))
                    title = TitleRunes.TryForName(lit, out Glyph tg, out Color tc, out int tt, out float tgl)
                        ? lit + " → " + TitleRunes.Marked(tg, tt).Name + " " + ColorUtility.ToHtmlStringRGB(tc) + GlowText(tgl)
                        : lit + " → руны нет";
                args.Context.AddString("Руна на плаще: включено " + PluginConfig.CapeRune.Value
                    + ", плащи " + CapesText()
                    + ", ваш титул: " + title
                    + ", пробный глиф «" + PluginConfig.CapeRuneGlyph.Value + "»"
                    + ", нанесено " + Active.Count + "; последняя подгонка: " + _lastFit);
            }
            catch (Exception ex)
            {
                args.Context.AddString("Руна на плаще: ошибка — " + ex.Message);
                Plugin.Log.LogError("Путь: pathcape: " + ex);
            }
        }

        /// <summary>
        /// Раз в несколько секунд убирает записи о плащах, которых уже нет.
        /// </summary>
        internal static void Tick()
        {
            // Prune runs at most once per PruneInterval seconds of unscaled time, so pausing or
            // slowing the game's time scale does not change the rate.
            if (Time.unscaledTime < _nextPrune) return;
            _nextPrune = Time.unscaledTime + PruneInterval;
            Prune();
        }

        private const float PruneInterval = 10f;

        /// <summary>Смена плеча: рисует руну, если новый предмет — плащ из списка.</summary>
        internal static void OnShoulderChanged(VisEquipment vis, int hash)
        {
            // Hash 0 means no item. Batch mode has no rendering to paint. Only a prefab that
            // passes IsCape is painted, and exceptions are logged, so the equipment change itself
            // goes on.
            if (Application.isBatchMode || !PluginConfig.CapeRune.Value || hash == 0) return;
            try
            {
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                if (!IsCape(prefab)) return;
                Apply(vis, prefab.name);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Путь: руна на плаще: " + ex);
            }
        }

        /// <summary>
        /// Настройки пришли с сервера: снимаем прежние руны и перерисовываем плащи.
        /// </summary>
        internal static void OnConfigSynced()
        {
            // The same sequence as console reload, without re-reading the file: revert, reset the
            // glyph map, empty the cache, repaint.
            if (Application.isBatchMode || !PluginConfig.CapeRune.Value) return;
            try
            {
                // RestoreAll has to come before ClearCache, because the restored renderers stop
                // using the cached textures only once their original materials are back.
                RestoreAll();
                TitleRunes.Reset();
                ClearCache();
                int n = Reapply();
                Plugin.Log.LogInfo("Путь: руна на плаще: настройки сервера получены"
                    + " (цвета " + PluginConfig.CapeRuneColors.Value + ") — перерисовано плащей " + n + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Путь: руна на плаще: перерисовка по настройкам сервера: " + ex);
            }
        }

        /// <summary>
        /// Перерисовка плащей при смене таблицы титулов.
        /// </summary>
        internal static void OnTitlesChanged()
        {
            if (Application.isBatchMode || !PluginConfig.CapeRune.Value) return;
            try
            {
                // The cache is kept here: glyph and colour are part of Paint's key, so a changed
                // title simply produces a new entry.
                int n = Reapply();
                Plugin.Log.LogInfo("Путь: руна на плаще: перерисовка по титулам — плащей " + n
                    + ", VisEquipment " + _lastSeen + ", с плащом " + _lastWithCape + ", узнано " + _lastKnown + ".");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Путь: руна на плаще: перерисовка по титулам: " + ex);
            }
        }

        /// <summary>Пересаживает плащи в игровых ветвях по текущим настройкам и титулам.</summary>
        private static int Reapply()
        {
            // Reverting first keeps Apply from recording an already painted material as Original,
            // which would paint a cape twice and lose the true material.
            RestoreAll();
            int n = 0;
            _lastSeen = _lastWithCape = _lastKnown = 0;
            VisEquipment[] all = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsSortMode.None);
            foreach (VisEquipment vis in all)
            {
                _lastSeen++;
                List<GameObject> ours = ShoulderInstances.Invoke(vis);
                if (ours == null || ours.Count == 0) continue;
                _lastWithCape++;
                // The item hash comes first. When that prefab is not a listed cape, the instance
                // is recognised by its shared mesh instead.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ShoulderHash.Invoke(vis)) : null;
                string cape = IsCape(prefab) ? prefab.name : CapeName(ours[0]);
                if (cape == null) continue;
                _lastKnown++;
                // Adds the number of renderers changed, so the result counts renderers rather than
                // players.
                n += Apply(vis, cape);
            }
            return n;
        }

        /// <summary>
        /// Узнаёт плащ по мешу экземпляра, когда по хешу предмета это не удалось.
        /// </summary>
        private static string CapeName(GameObject instance)
        {
            // The lookup table is built once from ObjectDB items that pass IsCape. ReadConfig sets
            // it back to null because the cape list may change. A renderer whose mesh is not the
            // prefab's own mesh asset finds no entry, and the result is null.
            if (ObjectDB.instance == null || instance == null) return null;
            if (_meshToCape == null)
            {
                _meshToCape = new Dictionary<int, string>();
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    if (!IsCape(prefab)) continue;
                    foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (smr.sharedMesh != null)
                            _meshToCape[smr.sharedMesh.GetInstanceID()] = prefab.name;
                }
            }
            foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (smr.sharedMesh != null && _meshToCape.TryGetValue(smr.sharedMesh.GetInstanceID(), out string c)) return c;
            return null;
        }

        /// <summary>Рисует руну на рендерерах плаща; возвращает число изменённых рендереров.</summary>
        private static int Apply(VisEquipment vis, string cape)
        {
            // The instances come from the VisEquipment field. Without them or without a body model
            // there is nothing to paint and 0 is returned.
            List<GameObject> ours = ShoulderInstances.Invoke(vis);
            SkinnedMeshRenderer body = BodyModel.Invoke(vis);
            if (ours == null || body == null) return 0;

            // Руна — по титулу игрока; без сопоставленного титула — пробный глиф.
            // Если и его нет, причина пишется в журнал один раз на игрока.
            Player owner = vis.GetComponent<Player>();
            // Without a Player component the ID is 0, and TitleRunes.TryFor then fails at once.
            long ownerId = owner != null ? owner.GetPlayerID() : 0;
            float glow = 0f;
            Glyph g; Color c;
            int tier;
            // A title rune gets tier marks. The configured fallback glyph gets none, and its
            // colour falls back to white when the setting does not parse.
            if (TitleRunes.TryFor(ownerId, out g, out c, out tier, out glow))
                g = TitleRunes.Marked(g, tier);
            else
            {
                g = Glyphs.Get(PluginConfig.CapeRuneGlyph.Value);
                c = ParseColor(PluginConfig.CapeRuneColor.Value);
                if (g == null)
                {
                    // The reason names the first missing link: no ID, an ID missing from the title
                    // table, or a title with no rune.
                    string why = ownerId == 0 ? "нет Player/ID"
                        : !ClientSide.TitlesById.TryGetValue(ownerId, out string lit) ? "ID " + ownerId + " нет в таблице титулов (" + ClientSide.TitlesById.Count + " записей)"
                        : "титул «" + lit + "» не сопоставлен с руной";
                    string name = owner != null ? owner.GetPlayerName() : vis.name;
                    if (NoRuneLogged.Add(name + "|" + why))
                        Plugin.Log.LogInfo("Путь: руна на плаще " + cape + ": " + name + " без руны — " + why + ".");
                    return 0;
                }
            }

            // Vertices are measured relative to the body model's parent, or to the body itself
            // when it has no parent.
            Transform root = body.transform.parent != null ? body.transform.parent : body.transform;
            int added = 0;
            foreach (GameObject instance in ours)
            {
                if (instance == null) continue;
                foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr.sharedMesh == null) continue;
                    Mesh asset = AssetMesh(cape, smr);
                    Material[] mats = smr.sharedMaterials;
                    // mine starts as a copy of the originals, and only slots that were actually
                    // painted are replaced, so unpainted slots keep their shared material.
                    Material[] mine = new Material[mats.Length];
                    bool any = false;
                    Painted meshPaint = null;
                    Material leftMat = null;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        mine[i] = m;
                        if (m == null || !m.HasProperty(MainTex)) continue;
                        Texture2D source = m.GetTexture(MainTex) as Texture2D;
                        // "Untextured" means _MainTex is empty. A non-Texture2D texture, such as a
                        // RenderTexture, cannot be read back, so that slot is skipped and the type
                        // is noted in _lastFit.
                        bool untextured = source == null && m.GetTexture(MainTex) == null;
                        if (source == null && !untextured)
                        {
                            _lastFit = cape + ": у материала " + m.name + " _MainTex не Texture2D ("
                                + m.GetTexture(MainTex).GetType().Name + ") — рисовать не на чем";
                            continue;
                        }
                        // Без текстуры рисуем по белой.
                        float untexGlow = untextured ? PluginConfig.CapeRuneUntexturedGlow.Value : 0f;
                        // The slot's glow is combined by CapeKeys.Glow from the global setting,
                        // the title's own glow and the extra glow for untextured slots.
                        float thisGlow = CapeKeys.Glow(PluginConfig.CapeRuneGlow.Value, glow, untexGlow);
                        // An untextured slot is painted over Unity's white texture, so the rune
                        // appears in its pure tint.
                        Painted p = Paint(cape, smr, asset, root, m, untextured ? Texture2D.whiteTexture : source, thisGlow, g, c);
                        if (p == null) continue;

                        // Не мутируем общий материал — копия с новой текстурой, свойства
                        // исходника те же.
                        Material painted = new Material(m) { name = m.name + " (rune)" };
                        painted.SetTexture(MainTex, p.Albedo);
                        foreach (KeyValuePair<int, Texture2D> kv in p.Extra)
                            painted.SetTexture(kv.Key, kv.Value);
                        // When several slots are painted, the mesh and UV of the last slot that
                        // carried them decide the renderer's mesh handling.
                        if (p.Mesh != null || p.Uv != null) meshPaint = p;
                        if (p.AlbedoLeft != null)
                        {
                            leftMat = new Material(m) { name = m.name + " (rune left)" };
                            leftMat.SetTexture(MainTex, p.AlbedoLeft);
                        }
                        // Emission is set only when glow is positive, a glow bitmap was made and
                        // the shader has _EmissionMap. The colour is tint × glow, so glow 2
                        // doubles the tint's brightness.
                        if (thisGlow > 0f && p.Emission != null && painted.HasProperty(EmissionMap))
                        {
                            painted.SetTexture(EmissionMap, p.Emission);
                            if (painted.HasProperty(EmissionColor)) painted.SetColor(EmissionColor, c * thisGlow);
                            painted.EnableKeyword("_EMISSION");
                            if (leftMat != null && p.EmissionLeft != null)
                            {
                                leftMat.SetTexture(EmissionMap, p.EmissionLeft);
                                if (leftMat.HasProperty(EmissionColor)) leftMat.SetColor(EmissionColor, c * thisGlow);
                                leftMat.EnableKeyword("_EMISSION");
                            }
                        }
                        mine[i] = painted;
                        any = true;
                    }
                    // If no slot could be painted, the renderer stays untouched and is not
                    // recorded in Active.
                    if (!any)
                    {
                        Plugin.Log.LogInfo("Путь: руна на плаще " + cape + ": " + smr.name
                            + " без руны (материалы: " + Shaders(mats) + "; " + _lastFit + ").");
                        continue;
                    }
                    // Левая половина зеркальной развёртки — в свой сабмеш со вторым материалом.
                    if (leftMat != null && meshPaint?.Mesh != null && meshPaint.Mesh.subMeshCount == mats.Length + 1)
                        mine = new List<Material>(mine) { leftMat }.ToArray();
                    smr.sharedMaterials = mine;
                    Applied applied = new Applied { Owner = instance, Renderer = smr, Original = mats, Mine = mine, Asset = asset,
                        Static = meshPaint?.Mesh, Uv = meshPaint?.Uv };
                    // Mesh handling is needed only when Paint produced a relayout or mirror mesh.
                    // A plain repaint keeps the renderer's mesh.
                    if (applied.Static != null || applied.Uv != null)
                    {
                        // MagicaCloth может заменить меш рендерера — ставим свой и
                        // подписываемся на смену меша.
                        string how = EnsureMesh(applied);
                        Subscribe(applied);
                        string who = owner != null ? owner.GetPlayerName() : vis.name;
                        Plugin.Log.LogInfo("Путь: руна на плаще " + cape + ": " + who + ": " + how
                            + ", MagicaCloth " + (applied.Cloths != null ? applied.Cloths.Length : 0)
                            + ", меш рендерера «" + smr.sharedMesh.name + "», меш предмета «" + asset.name + "».");
                    }
                    Active.Add(applied);
                    added++;
                }
            }
            return added;
        }

        /// <summary>Меш предмета-образца: по имени рендерера, иначе с тем же числом вершин.</summary>
        private static Mesh AssetMesh(string cape, SkinnedMeshRenderer smr)
        {
            GameObject asset = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(cape) : null;
            if (asset != null)
            {
                string want = smr.name.EndsWith("(Clone)", StringComparison.Ordinal) ? smr.name.Substring(0, smr.name.Length - 7) : smr.name;
                Mesh fallback = null;
                foreach (SkinnedMeshRenderer s in asset.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (s.sharedMesh == null) continue;
                    if (s.name == want) return s.sharedMesh;
                    if (fallback == null && s.sharedMesh.vertexCount == smr.sharedMesh.vertexCount) fallback = s.sharedMesh;
                }
                if (fallback != null) return fallback;
            }
            return smr.sharedMesh;
        }

        /// <summary>
        /// Ставит на рендерер развёртку руны: пишет UV в копию меша MagicaCloth с тем же
        /// числом вершин либо подменяет меш своим.
        /// </summary>
        private static string EnsureMesh(Applied a)
        {
            // The cases are checked in order. If our mesh is already on, nothing happens. If the
            // current mesh is a copy with the same vertex count as Uv, the UVs are written into it
            // in place. Otherwise Static replaces it. The returned phrase is only used for
            // logging.
            SkinnedMeshRenderer smr = a.Renderer;
            Mesh asMesh = smr.sharedMesh;
            if (asMesh == null) return "меша нет";
            if (asMesh == a.Static) return "свой меш уже стоит";
            if (a.Uv != null && asMesh != a.Asset && asMesh.vertexCount == a.Uv.Length)
            {
                // The saved UVs are taken only the first time a given mesh is patched, so a
                // repeated call does not overwrite the saved originals with the rune UVs.
                if (asMesh != a.PatchedMesh) { a.PatchedMesh = asMesh; a.PatchedUv = asMesh.uv; }
                asMesh.uv = a.Uv;
                return "UV записаны в копию MagicaCloth";
            }
            if (a.Static != null)
            {
                // The mesh being replaced is remembered so RestoreMesh can put back exactly this
                // mesh, which may be a cloth copy rather than the asset.
                a.Replaced = asMesh;
                smr.sharedMesh = a.Static;
                return asMesh != a.Asset ? "свой меш вместо копии MagicaCloth" : "свой меш вместо меша предмета";
            }
            return "оставлен как есть";
        }

        private static void Subscribe(Applied a)
        {
            // Every MagicaCloth under the cape instance is subscribed. The handler reacts only to
            // events for this record's renderer, and one handler serves them all.
            MagicaCloth2.MagicaCloth[] all = a.Owner != null ? a.Owner.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true) : null;
            if (all == null || all.Length == 0) return;
            a.Cloths = all;
            a.Handler = delegate (MagicaCloth2.MagicaCloth cloth, Renderer renderer, bool custom)
            {
                try
                {
                    // Exceptions inside the event are logged rather than allowed to break the
                    // cloth's own mesh change.
                    if (a.Renderer != null && renderer == a.Renderer) EnsureMesh(a);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Путь: руна на плаще: после смены меша MagicaCloth: " + ex.Message); }
            };
            foreach (MagicaCloth2.MagicaCloth cloth in all)
                cloth.OnRendererMeshChange += a.Handler;
        }

        private static void Unsubscribe(Applied a)
        {
            // Removal needs the same delegate instance that was added, which is why Applied keeps
            // it. Destroyed cloths are skipped.
            if (a.Cloths == null || a.Handler == null) return;
            foreach (MagicaCloth2.MagicaCloth cloth in a.Cloths)
                if (cloth != null) cloth.OnRendererMeshChange -= a.Handler;
            a.Cloths = null;
            a.Handler = null;
        }

        private static void RestoreMesh(Applied a)
        {
            SkinnedMeshRenderer smr = a.Renderer;
            if (smr == null) return;
            // The mesh is swapped back only if ours is still on the renderer. Replaced is
            // preferred, with the prefab asset as the fallback.
            if (a.Static != null && smr.sharedMesh == a.Static) smr.sharedMesh = a.Replaced != null ? a.Replaced : a.Asset;
            // Old UVs are written back only when their count still matches the mesh, so a re-sized
            // mesh is left alone.
            if (a.PatchedMesh != null && a.PatchedUv != null && a.PatchedUv.Length == a.PatchedMesh.vertexCount)
                a.PatchedMesh.uv = a.PatchedUv;
            a.PatchedMesh = null;
            a.PatchedUv = null;
        }

        private static string Shaders(Material[] mats)
        {
            StringBuilder sb = new StringBuilder();
            // Shader names separated by spaces, with "null" for empty slots. Used only in log
            // lines.
            foreach (Material m in mats) sb.Append(m == null ? "null" : m.shader.name).Append(' ');
            return sb.ToString().TrimEnd();
        }

        private static Painted Paint(string cape, SkinnedMeshRenderer smr, Mesh asset, Transform root, Material material, Texture2D source, float glow, Glyph glyph, Color tint)
        {
            // The key holds cape, source texture, asset mesh, glow in round-trip form, the glyph
            // name (including any tier suffix), the tint and every related setting. A change in
            // any of them gives a new entry instead of a stale texture.
            string key = cape + "|" + source.GetInstanceID() + "|" + asset.GetInstanceID() + "|" + glow.ToString("R", CultureInfo.InvariantCulture) + "|" + glyph.Name + "|" + ColorUtility.ToHtmlStringRGB(tint) + "|" + Settings();
            if (Cache.TryGetValue(key, out Painted hit)) return hit;
            // Ручное размещение минует подгонку совсем.
            bool manual = TryPlacementOverride(out Affine map);
            Projection.Frame frame = null;
            if (!manual && !Projection.TryFrame(cape, smr, asset, root, out frame))
            {
                // Failure is cached as null, so later renderers with the same key skip the work.
                Cache[key] = null;
                return null;
            }

            // The width is at least the CapeRuneTexture setting, and the height keeps the source's
            // aspect. For example, a 1024×512 source with setting 2048 gives 2048×1024, while a
            // 4096-wide source keeps 4096.
            int w = Mathf.Max(source.width, PluginConfig.CapeRuneTexture.Value);
            int h = Mathf.RoundToInt(w * (float)source.height / source.width);
            Color32[] srcPixels = ReadBack(source, w, h, false);
            if (srcPixels == null)
            {
                Cache[key] = null;
                return null;
            }

            // The glyph's own Scale shrinks or enlarges the height. The seadragon glyph, for
            // example, uses 0.68 of the configured height.
            float height = PluginConfig.CapeRuneHeight.Value * glyph.Scale;
            float width = PluginConfig.CapeRuneWidth.Value;
            float drop = DropFor(cape);
            float opacity = Mathf.Clamp01(PluginConfig.CapeRuneOpacity.Value);
            Color32 color = tint;
            Painted p = new Painted();
            int outW = w;
            Relayout.Result split = null;
            List<Relayout.Slot> slots = null;
            bool mirrored = false;
            string mirrorFit = "";

            if (!manual)
            {
            // The rune's top sits drop metres below the top of the frame.
            float top = frame.YTop - drop;
            // The radius around the rune centre that the relayout or mirror must cover: half the
            // height times the glyph's extent with a 20% margin, plus half the stroke width. For
            // example, height 0.4, Extent 1, width 0.04 and WidthMax 1 give 0.24 + 0.02 = 0.26.
            float extent = height * 0.5f * glyph.Extent * 1.2f + (width * 0.5f) * glyph.WidthMax;
            if (Relaid.Contains(cape))
            {
                // For capes listed in Relaid, Paint builds a new UV layout. Only when it yields
                // slots does it copy the asset mesh with the new UVs. Otherwise split is dropped
                // and the original layout is painted.
                split = Relayout.Build(frame, top, extent, w, h);
                if (split.Slots.Count > 0)
                {
                    slots = split.Slots;
                    frame.Uv = split.Uv;
                    Mesh rmesh = UnityEngine.Object.Instantiate(asset);
                    rmesh.name = asset.name + "_rune";
                    rmesh.uv = split.Uv;
                    p.Mesh = rmesh;
                    p.Uv = split.Uv;
                }
                else split = null;
            }
            else if (Relayout.IsMirrored(frame, top, extent))
            {
                // When the frame is mirrored, its vertices, normals, UVs and triangles are
                // replaced by the mirror result, so Projection.Paint then works in the mirror
                // mesh's layout.
                Relayout.MirrorResult mr = Relayout.BuildMirror(asset, frame, top, extent, w, h);
                if (mr != null)
                {
                    mirrored = true;
                    frame.V = mr.VMetres;
                    frame.N = mr.N;
                    frame.Uv = mr.Uv;
                    frame.Tri = mr.Tri;
                    p.Mesh = Relayout.MirrorMesh(asset, mr);
                    StringBuilder maps = new StringBuilder();
                    // The texture property list is collected only for the log line.
                    foreach (string pn in material.GetTexturePropertyNames())
                    {
                        Texture m = material.GetTexture(pn);
                        maps.Append(pn).Append(m == null ? "=null " : "=" + m.name + "(" + m.width + "×" + m.height + ") ");
                    }
                    mirrorFit = ", зеркальная развёртка: левая половина в свой сабмеш со вторым материалом, вершин добавлено "
                        + mr.Added + ", сабмешей " + mr.Sub.Length + ", карты: " + maps.ToString().TrimEnd();
                }
            }
            if (slots != null)
            {
                // The re-laid texture is twice as wide. Every other Texture2D property, apart from
                // _MainTex and the source itself, is expanded into the same slots so it matches
                // the new UVs.
                outW = w * 2;
                bool first = split == null;
                srcPixels = first ? Relayout.Tile(srcPixels, w, h) : Relayout.Expand(srcPixels, w, h, slots);
                foreach (string pn in material.GetTexturePropertyNames())
                {
                    if (pn == "_MainTex") continue;
                    Texture2D t = material.GetTexture(pn) as Texture2D;
                    if (t == null || t == source) continue;
                    // Non-sRGB maps are read and written linear, so their values survive the round
                    // trip unconverted.
                    bool lin = !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(t.graphicsFormat);
                    Color32[] read = ReadBack(t, w, h, lin);
                    if (read == null) continue;
                    p.Extra.Add(new KeyValuePair<int, Texture2D>(Shader.PropertyToID(pn), MakeTexture(first ? Relayout.Tile(read, w, h) : Relayout.Expand(read, w, h, slots), outW, h, t.name + "_rune", lin)));
                }
            }
            }

            // Glow bitmaps start fully zero, and only rune pixels receive a grey level.
            Color32[] glowPixels = glow > 0 ? new Color32[outW * h] : null;
            // The mosaic needs the unpainted pixels, so this copy is taken before any drawing.
            Color32[] mosaic = split != null && PluginConfig.CapeRuneMosaic.Value ? (Color32[])srcPixels.Clone() : null;
            // Левая половина зеркальной развёртки — в свой битмап.
            Color32[] mirrorAlbedo = mirrored ? (Color32[])srcPixels.Clone() : null;
            Color32[] mirrorGlow = mirrored && glowPixels != null ? new Color32[outW * h] : null;
            // Manual placement draws through Raster with the override map. Otherwise Projection
            // paints side 1 (right) when mirrored and 0 when not. The left side (-1) goes into its
            // own buffers next.
            int painted = manual
                ? Raster.Draw(glyph, map, outW, h, height, width, tint, opacity, srcPixels, glowPixels)
                : Projection.Paint(frame, glyph, outW, h, height, width, drop, tint, opacity, srcPixels, glowPixels, mirrored ? 1 : 0);
            if (mirrored)
                painted += Projection.Paint(frame, glyph, outW, h, height, width, drop, tint, opacity, mirrorAlbedo, mirrorGlow, -1);
            int smeared = 0;
            if (mosaic != null)
            {
                // Each relayout slot becomes a solid tile. If the slot centre lies within 0.03 of
                // a stroke edge, the whole tile takes the tint blended at the chosen opacity, with
                // white glow; otherwise it gets back its unpainted pixels and black glow. The
                // mosaic therefore replaces whatever the projection drew inside the slots.
                float vHalf = height * 0.5f;
                foreach (Relayout.Slot s in split.Slots)
                {
                    bool near = glyph.EdgeDist(s.Cx, s.Cy, vHalf, width * 0.5f) <= 0.03f;
                    if (near) smeared++;
                    for (int yy = 0; yy < s.Dst.height; yy++)
                        for (int xx = 0; xx < s.Dst.width; xx++)
                        {
                            int q = (s.Dst.y + yy) * outW + s.Dst.x + xx;
                            srcPixels[q] = near ? Color32.Lerp(mosaic[q], color, opacity) : mosaic[q];
                            if (glowPixels != null) glowPixels[q] = near ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 255);
                        }
                }
            }

            // The finished bitmaps become mipmapped textures. The cache entry stores them, and
            // nothing destroys them until ClearCache.
            p.Albedo = MakeTexture(srcPixels, outW, h, source.name + "_rune", false);
            p.Emission = glowPixels != null ? MakeTexture(glowPixels, outW, h, source.name + "_rune_glow", false) : null;
            if (mirrored)
            {
                p.AlbedoLeft = MakeTexture(mirrorAlbedo, outW, h, source.name + "_rune_left", false);
                p.EmissionLeft = mirrorGlow != null ? MakeTexture(mirrorGlow, outW, h, source.name + "_rune_glow_left", false) : null;
            }
            Cache[key] = p;
            string how = split != null
                ? ", перераскладка: кусков " + split.Pieces + ", островов " + split.Slots.Count + ", не вместилось " + split.Skipped + ", карт " + (p.Extra.Count + 1)
                    + (mosaic != null ? ", мозаика: белых перьев " + smeared : "")
                : mirrorFit;
            Plugin.Log.LogInfo("Путь: руна на плаще " + cape + ": " + glyph.Name + " " + ColorUtility.ToHtmlStringRGB(tint) + GlowText(glow) + ", текстура " + outW + "×" + h + ", закрашено пикселей " + painted + how + "; " + _lastFit);
            return p;
        }

        /// <summary>
        /// For example, glow 1.5 gives " свечение 1.5". Zero or a negative value gives an empty
        /// string.
        /// </summary>
        internal static string GlowText(float glow)
        {
            return glow > 0 ? " свечение " + glow.ToString("0.###", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>Подпись набора настроек — запись в кэше не переживает смену цвета или высоты.</summary>
        private static string Settings()
        {
            // Any of these values taking part in the key means a change of colour, height,
            // placement or tier marks can never hit an old cache entry.
            return string.Join("|", PluginConfig.CapeRuneGlyph.Value, PluginConfig.CapeRuneColor.Value, PluginConfig.CapeRuneOpacity.Value,
                PluginConfig.CapeRuneHeight.Value, PluginConfig.CapeRuneWidth.Value, PluginConfig.CapeRuneDrop.Value, PluginConfig.CapeRuneGlow.Value,
                PluginConfig.CapeRunePlacement.Value, PluginConfig.CapeRuneTexture.Value, PluginConfig.CapeRuneDropByCape.Value, PluginConfig.CapeRuneRelayout.Value,
                PluginConfig.CapeRuneMosaic.Value, PluginConfig.CapeRuneDepth.Value,
                PluginConfig.CapeRuneTierMark.Value, PluginConfig.CapeRuneTierMarkGap.Value, PluginConfig.CapeRuneTierMarkStep.Value);
        }

        private static float DropFor(string cape)
        {
            // Pairs have the form "cape:drop", for example "CapeA:0.1,CapeB:0.2" gives 0.2 for
            // CapeB. Names must match exactly after trimming. A pair whose value does not parse is
            // skipped, later pairs are still tried, and with no match the global drop applies.
            foreach (string pair in (PluginConfig.CapeRuneDropByCape.Value ?? "").Split(','))
            {
                int i = pair.IndexOf(':');
                if (i <= 0 || pair.Substring(0, i).Trim() != cape) continue;
                if (F(pair.Substring(i + 1), out float v)) return v;
            }
            return PluginConfig.CapeRuneDrop.Value;
        }

        internal static Texture2D MakeTexture(Color32[] pixels, int w, int h, string name, bool linear)
        {
            // RGBA32 with mipmaps. Apply(true, false) rebuilds the mips and keeps a CPU copy.
            // Repeat wrap matches Raster, which wraps UV coordinates into [0, 1).
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = name };
            t.wrapMode = TextureWrapMode.Repeat;
            t.SetPixels32(pixels);
            t.Apply(true, false);
            return t;
        }

        /// <summary>
        /// Пиксели текстуры через RenderTexture нужного формата — исходник может быть
        /// нечитаемым или в другом формате.
        /// </summary>
        internal static Color32[] ReadBack(Texture2D source, int w, int h, bool linear)
        {
            RenderTexture prev = RenderTexture.active;
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                Texture2D tmp = new Texture2D(w, h, TextureFormat.RGBA32, false, linear);
                // ReadPixels copies from the now active temporary texture, and the CPU-side helper
                // texture is destroyed once its pixels are taken.
                tmp.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                Color32[] pixels = tmp.GetPixels32();
                UnityEngine.Object.Destroy(tmp);
                return pixels;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Путь: руна на плаще: чтение текстуры не удалось — " + ex.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Expects "u,v,degrees,height", for example "0.5,0.7,0,0.2". With a CapeRuneHeight of 0.4
        /// the scale is 0.5, so a glyph of half-height 0.2 spans 0.1 UV on each side of v = 0.7. A
        /// wrong field count, an unparseable number or a height of 0 or less logs a warning and
        /// returns false.
        /// </summary>
        private static bool TryPlacementOverride(out Affine map)
        {
            map = default;
            string text = (PluginConfig.CapeRunePlacement.Value ?? "").Trim();
            if (text.Length == 0) return false;
            string[] part = text.Split(',');
            if (part.Length != 4 || !F(part[0], out float u) || !F(part[1], out float v) || !F(part[2], out float degrees) || !F(part[3], out float metres) || metres <= 0)
            {
                Plugin.Log.LogWarning("Путь: руна на плаще: CapeRunePlacement ждёт «u,v,градусы,высота» — значение пропущено.");
                return false;
            }
            // The configured height is clamped to at least 0.01 so a zero setting cannot divide by
            // zero.
            float scale = metres / Mathf.Max(0.01f, PluginConfig.CapeRuneHeight.Value);
            float a = degrees * Mathf.Deg2Rad;
            // A rotation by the given angle times the scale, with (u, v) as the offset. The centre
            // stays at zero, so Raster's offsets map straight around (u, v).
            map = new Affine
            {
                Ax = scale * Mathf.Cos(a), Ay = -scale * Mathf.Sin(a), Cu = u,
                Bx = scale * Mathf.Sin(a), By = scale * Mathf.Cos(a), Cv = v,
                CentreX = 0, CentreY = 0,
            };
            _lastFit = "ручное размещение " + text;
            return true;
        }

        private static bool F(string s, out float v)
        {
            // Invariant culture means the decimal point is always '.', whatever the system locale.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static bool TryFit(string cape, SkinnedMeshRenderer smr, Transform root, out Affine map)
        {
            map = default;
            if (!Vertices(smr, root, out Vector3[] pos, out Vector2[] uv, out string how))
            {
                _lastFit = cape + ": вершины недоступны (" + how + ")";
                Plugin.Log.LogWarning("Путь: руна на плаще: " + _lastFit);
                return false;
            }
            Bounds b = new Bounds(pos[0], Vector3.zero);
            foreach (Vector3 v in pos) b.Encapsulate(v);
            float top = b.max.y;
            float drop = PluginConfig.CapeRuneDrop.Value;
            float height = Mathf.Max(0.2f, PluginConfig.CapeRuneHeight.Value * 0.9f);
            float yLo = top - drop - height, yHi = top - drop + height;

            List<int> pick = Select(pos, 0.12f, yLo, yHi);
            if (pick.Count < 12) pick = Select(pos, 0.22f, yLo, yHi);
            if (pick.Count < 6)
            {
                _lastFit = cape + ": мало вершин на спине (" + pick.Count + " из " + pos.Length + "; " + how + "; габариты " + V(b.min) + "–" + V(b.max) + ")";
                Plugin.Log.LogWarning("Путь: руна на плаще: " + _lastFit);
                return false;
            }
            map = Affine.Fit(pos, uv, pick, out float residual);
            if (float.IsNaN(residual) || float.IsInfinity(residual))
            {
                _lastFit = cape + ": вершины спины лежат на одной линии (" + pick.Count + "), подгонка невозможна — задайте CapeRunePlacement";
                Plugin.Log.LogWarning("Путь: руна на плаще: " + _lastFit);
                return false;
            }

            // Сбрасываем вершины, далёкие от первой подгонки, и повторяем её.
            List<int> keep = new List<int>();
            float outlier = Mathf.Max(0.01f, residual * 2.5f);
            foreach (int i in pick)
                if (map.Error(pos[i], uv[i]) <= outlier) keep.Add(i);
            if (keep.Count >= 6 && keep.Count < pick.Count)
                map = Affine.Fit(pos, uv, keep, out residual);

            map.CentreX = 0;
            map.CentreY = top - drop;
            _lastFit = cape + ": " + how + ", вершин " + pos.Length + ", на спине " + pick.Count + "/" + keep.Count
                + ", верх y=" + top.ToString("F2") + ", центр y=" + map.CentreY.ToString("F2") + ", "
                + "невязка UV " + residual.ToString("F4")
                + ", масштаб " + map.PixelsPerMetre(1, 1).ToString("F3") + " UV/м, центр UV " + map.Map(0, map.CentreY).x.ToString("F3") + "," + map.Map(0, map.CentreY).y.ToString("F3");
            return true;
        }

        /// <summary>
        /// Formats a point with two decimals, for logs and the dump report.
        /// </summary>
        private static string V(Vector3 v) { return "(" + v.x.ToString("F2") + "," + v.y.ToString("F2") + "," + v.z.ToString("F2") + ")"; }

        /// <summary>Итог подгонки, записанный извне.</summary>
        internal static void Note(string fit)
        {
            // Lets other code overwrite the placement diagnostic shown by the status command, and
            // logs it.
            _lastFit = fit;
            Plugin.Log.LogInfo("Путь: руна на плаще: " + fit);
        }

        private static List<int> Select(Vector3[] pos, float halfWidth, float yLo, float yHi)
        {
            List<int> window = new List<int>();
            for (int i = 0; i < pos.Length; i++)
                if (Mathf.Abs(pos[i].x) <= halfWidth && pos[i].y >= yLo && pos[i].y <= yHi) window.Add(i);
            if (window.Count == 0) return window;

            float[] zs = new float[window.Count];
            for (int i = 0; i < window.Count; i++) zs[i] = pos[window[i]].z;
            Array.Sort(zs);
            float frontier = zs[Mathf.Clamp(Mathf.RoundToInt(zs.Length * 0.6f), 0, zs.Length - 1)];

            List<int> spine = new List<int>();
            foreach (int i in window)
                if (pos[i].z <= frontier) spine.Add(i);
            return spine;
        }

        /// <summary>
        /// Вершины плаща в локальных координатах root и их UV: запечённая поза, а если
        /// её нет — поза привязки из sharedMesh. Сантиметры переводятся в метры.
        /// </summary>
        private static bool Vertices(SkinnedMeshRenderer smr, Transform root, out Vector3[] pos, out Vector2[] uv, out string how)
        {
            // The baked, skinned pose is tried first, because it reflects the cape as currently
            // posed. Each vertex goes from renderer space to world space to root space.
            pos = null;
            uv = null;
            how = "";
            Mesh baked = new Mesh();
            try
            {
                smr.BakeMesh(baked);
                Vector3[] verts = baked.vertices;
                Vector2[] bakedUv = baked.uv;
                if (verts != null && verts.Length != 0)
                {
                    pos = new Vector3[verts.Length];
                    for (int i = 0; i < verts.Length; i++)
                        pos[i] = root.InverseTransformPoint(smr.transform.TransformPoint(verts[i]));
                    // Baked UVs are kept only when their count matches the vertices. Otherwise the
                    // shared mesh's UVs are tried below.
                    uv = bakedUv != null && bakedUv.Length == verts.Length ? bakedUv : null;
                    how = "BakeMesh";
                }
            }
            catch (Exception ex) { how = "BakeMesh: " + ex.Message; }
            finally { UnityEngine.Object.Destroy(baked); }

            try
            {
                Mesh shared = smr.sharedMesh;
                // Without a baked pose, the shared mesh's bind pose is used, moved through the
                // same transforms.
                if (pos == null)
                {
                    Vector3[] verts = shared.vertices;
                    if (verts != null && verts.Length != 0)
                    {
                        pos = new Vector3[verts.Length];
                        for (int i = 0; i < verts.Length; i++)
                            pos[i] = root.InverseTransformPoint(smr.transform.TransformPoint(verts[i]));
                        how += (how.Length > 0 ? "; " : "") + "sharedMesh (поза привязки)";
                    }
                }
                if (pos != null && uv == null)
                {
                    Vector2[] sharedUv = shared.uv;
                    if (sharedUv != null && sharedUv.Length == pos.Length)
                    {
                        uv = sharedUv;
                        how += ", UV из sharedMesh";
                    }
                }
            }
            catch (Exception ex) { how += (how.Length > 0 ? "; " : "") + "sharedMesh: " + ex.Message; }

            // Both positions and UVs are required. The returned text records which sources were
            // used and what failed.
            if (pos == null || uv == null)
            {
                how += pos == null ? " — нет вершин" : " — нет UV";
                return false;
            }
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 q in pos)
            {
                lo = Mathf.Min(lo, q.y);
                hi = Mathf.Max(hi, q.y);
            }
            // A height span over 10 units is taken as centimetres and scaled by 0.01. For example,
            // a 170-unit span becomes 1.7 m.
            if (hi - lo > 10f)
            {
                for (int i = 0; i < pos.Length; i++) pos[i] *= 0.01f;
                how += " (см→м)";
            }
            return true;
        }

        /// <summary>Сведения о надетом плаще в журнал; вершины и UV — в файл в папке BepInEx.</summary>
        private static string Dump()
        {
            // Only the local player's cape is reported. Report is a shared builder, so it is
            // emptied before each dump.
            Player player = Player.m_localPlayer;
            VisEquipment vis = player != null ? player.GetComponent<VisEquipment>() : null;
            List<GameObject> ours = vis != null ? ShoulderInstances.Invoke(vis) : null;
            if (ours == null || ours.Count == 0) return "на вас нет плаща.";
            SkinnedMeshRenderer body = BodyModel.Invoke(vis);
            Transform root = body.transform.parent != null ? body.transform.parent : body.transform;
            Report.Length = 0;
            foreach (GameObject instance in ours)
            {
                foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Report.Append(string.Format("{0}: mesh {1} readable={2} materials {3}; ",
                        smr.name, smr.sharedMesh?.name, smr.sharedMesh?.isReadable, Shaders(smr.sharedMaterials)));
                    // Bone names are listed in order, with "null" for missing bones.
                    Report.Append("кости: " + string.Join(",", Array.ConvertAll(smr.bones, bone => bone != null ? bone.name : "null")) + "; ");
                    foreach (Material m in smr.sharedMaterials)
                    {
                        if (m != null && m.HasProperty(MainTex) && m.GetTexture(MainTex) != null)
                        {
                            Texture tex = m.GetTexture(MainTex);
                            Report.Append(string.Format("_MainTex {0} {1}×{2}; ", tex.name, tex.width, tex.height));
                        }
                        Report.Append(m != null && m.HasProperty(EmissionMap) ? "есть _EmissionMap; " : "нет _EmissionMap; ");
                    }
                    if (Vertices(smr, root, out Vector3[] pos, out Vector2[] uv, out string how))
                    {
                        Bounds box = new Bounds(pos[0], Vector3.zero);
                        foreach (Vector3 v in pos) box.Encapsulate(v);
                        Report.Append(string.Format("{0}: вершин {1}, габариты {2}–{3}. ", how, pos.Length, V(box.min), V(box.max)));
                        StringBuilder lines = new StringBuilder();
                        // One line per vertex: "x y z u v", positions to three decimals and UVs to
                        // four, in invariant format. The file is named after the shared mesh and
                        // is overwritten on each dump.
                        for (int i = 0; i < pos.Length; i++)
                            lines.Append(string.Format(CultureInfo.InvariantCulture, "{0:F3} {1:F3} {2:F3} {3:F4} {4:F4}\n",
                                pos[i].x, pos[i].y, pos[i].z, uv[i].x, uv[i].y));
                        string file = Path.Combine(Paths.BepInExRootPath, "elralix.Path.cape-" + smr.sharedMesh.name + ".txt");
                        File.WriteAllText(file, lines.ToString());
                        Report.Append("Файл " + file + ". ");
                    }
                    else Report.Append("вершины недоступны: " + how + ". ");
                }
            }
            Plugin.Log.LogInfo("Путь: pathcape dump: " + Report);
            return Report.ToString();
        }

        private static void RestoreAll()
        {
            // Unsubscribing comes first, so the handler cannot put our mesh back while it is being
            // restored. Then the original materials return, the mesh and UVs are restored, and
            // only the material copies are destroyed. Cached textures survive for reuse.
            foreach (Applied a in Active) { Unsubscribe(a); if (a.Renderer != null) a.Renderer.sharedMaterials = a.Original; RestoreMesh(a); DestroyMine(a); }
            Active.Clear();
        }

        private static void Prune()
        {
            // Walks backwards so RemoveAt does not shift unvisited entries. Destroyed Unity
            // objects compare equal to null, and since nothing is left to restore, only the
            // subscriptions and copies are dropped.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (Active[i].Owner == null || Active[i].Renderer == null) { Unsubscribe(Active[i]); DestroyMine(Active[i]); Active.RemoveAt(i); }
            }
        }

        private static void DestroyMine(Applied a)
        {
            // Destroys only what Apply created: slots that differ from the original and the
            // appended extra slot. Shared original materials are never destroyed.
            for (int i = 0; i < a.Mine.Length; i++)
                if (a.Mine[i] != null && (i >= a.Original.Length || a.Mine[i] != a.Original[i])) UnityEngine.Object.Destroy(a.Mine[i]);
        }

        /// <summary>Удаляет нарисованные текстуры и меши из кэша.</summary>
        private static void ClearCache()
        {
            // Null entries mark failed attempts and hold nothing. Callers revert renderers before
            // this, because live materials may still use these textures and meshes.
            foreach (Painted pw in Cache.Values)
                if (pw != null)
                {
                    if (pw.Albedo != null) UnityEngine.Object.Destroy(pw.Albedo);
                    if (pw.Emission != null) UnityEngine.Object.Destroy(pw.Emission);
                    if (pw.Mesh != null) UnityEngine.Object.Destroy(pw.Mesh);
                    if (pw.AlbedoLeft != null) UnityEngine.Object.Destroy(pw.AlbedoLeft);
                    if (pw.EmissionLeft != null) UnityEngine.Object.Destroy(pw.EmissionLeft);
                    foreach (KeyValuePair<int, Texture2D> kv in pw.Extra) UnityEngine.Object.Destroy(kv.Value);
                }
            Cache.Clear();
        }

        private static Color ParseColor(string hex)
        {
            // Accepts the hex with or without '#', so "ff0000" and "#ff0000" give the same colour.
            // Anything that does not parse gives white.
            return ColorUtility.TryParseHtmlString("#" + (hex ?? "").Trim().TrimStart('#'), out Color c) ? c : Color.white;
        }

        /// <summary>Аффинная карта плоскость → плоскость UV.</summary>
        internal struct Affine
        {
            /// <summary>
            /// Maps plane coordinates to UV: u = Ax·x + Ay·y + Cu and v = Bx·x + By·y + Cv.
            /// </summary>
            public float Ax, Ay, Cu;
            public float Bx, By, Cv;
            public float CentreX, CentreY;   // центр руны на плоскости

            public Vector2 Map(float x, float y)
            {
                return new Vector2(Ax * x + Ay * y + Cu, Bx * x + By * y + Cv);
            }

            /// <summary>
            /// Distance in UV units between the mapped point and the real UV. Only the point's x
            /// and y are used.
            /// </summary>
            public float Error(Vector3 p, Vector2 uv)
            {
                return (Map(p.x, p.y) - uv).magnitude;
            }

            /// <summary>Масштаб карты в пикселях на метр, в среднем по двум осям.</summary>
            public float PixelsPerMetre(int w, int h)
            {
                // Length of the mapped unit step along each axis, in pixels. For example, Ax = By
                // = 0.5 and Ay = Bx = 0 on a 1024×1024 texture give 512 pixels per unit.
                float sx = new Vector2(Ax * w, Bx * h).magnitude;
                float sy = new Vector2(Ay * w, By * h).magnitude;
                return (sx + sy) * 0.5f;
            }

            /// <summary>Метод наименьших квадратов: u=Ax·x+Ay·y+Cu, v=Bx·x+By·y+Cv.</summary>
            public static Affine Fit(Vector3[] pos, Vector2[] uv, List<int> pick, out float residual)
            {
                // Normal equations for a least-squares plane through the picked points, using
                // pos.y as the second coordinate. One 3×3 system is solved separately for u and
                // for v.
                double sx = 0, sz = 0, sxx = 0, sxz = 0, szz = 0, n = pick.Count;
                double su = 0, sxu = 0, szu = 0, sv = 0, sxv = 0, szv = 0;
                foreach (int i in pick)
                {
                    double x = pos[i].x, z = pos[i].y, u = uv[i].x, v = uv[i].y;
                    sx += x; sz += z; sxx += x * x; sxz += x * z; szz += z * z;
                    su += u; sxu += x * u; szu += z * u;
                    sv += v; sxv += x * v; szv += z * v;
                }
                double[,] m = { { sxx, sxz, sx }, { sxz, szz, sz }, { sx, sz, n } };
                double[] bu = Solve(m, new double[] { sxu, szu, su });
                double[] bv = Solve(m, new double[] { sxv, szv, sv });
                Affine map = new Affine { Ax = (float)bu[0], Ay = (float)bu[1], Cu = (float)bu[2], Bx = (float)bv[0], By = (float)bv[1], Cv = (float)bv[2] };
                // The residual is the mean UV error over the picked points. A singular system
                // yields NaN coefficients, and the residual then becomes NaN as well.
                double e = 0;
                foreach (int i in pick) e += map.Error(pos[i], uv[i]);
                residual = (float)(e / System.Math.Max(1, n));
                return map;
            }

            private static double[] Solve(double[,] m, double[] r)
            {
                // Gaussian elimination with partial pivoting, working on copies so the caller's
                // matrix can be reused for the second right-hand side.
                double[,] a = (double[,])m.Clone();
                double[] b = (double[])r.Clone();
                for (int d = 0; d < 3; d++)
                {
                    int p = d;
                    for (int q = d + 1; q < 3; q++) if (System.Math.Abs(a[q, d]) > System.Math.Abs(a[p, d])) p = q;
                    if (p != d)
                    {
                        for (int c = 0; c < 3; c++) { double t = a[d, c]; a[d, c] = a[p, c]; a[p, c] = t; }
                        double tb = b[d]; b[d] = b[p]; b[p] = tb;
                    }
                    double piv = a[d, d];
                    // A pivot below 1e-12 marks a singular system, for example points lying on one
                    // line. All three results are then NaN.
                    if (System.Math.Abs(piv) < 1e-12) return new double[] { double.NaN, double.NaN, double.NaN };
                    for (int q = d + 1; q < 3; q++)
                    {
                        double f = a[q, d] / piv;
                        for (int c = d; c < 3; c++) a[q, c] -= f * a[d, c];
                        b[q] -= f * b[d];
                    }
                }
                double[] x = new double[3];
                // Back substitution from the last row up.
                for (int d = 2; d >= 0; d--)
                {
                    double s = b[d];
                    for (int c = d + 1; c < 3; c++) s -= a[d, c] * x[c];
                    x[d] = s / a[d, d];
                }
                return x;
            }
        }

        /// <summary>
        /// Таблица титулов → руны: имя титула даёт код, код — ключ и уровень, ключ — глиф.
        /// </summary>
        internal static class TitleRunes
        {
            /// <summary>
            /// _codeByName maps title text to a title code and is built once. _glyphByKey maps rune
            /// keys to glyph names. _glyphConfig is the setting text that map was built from.
            /// </summary>
            private static Dictionary<string, string> _codeByName;
            private static Dictionary<string, string> _glyphByKey;
            private static string _glyphConfig;

            /// <summary>
            /// Руна, цвет, уровень и степень свечения по ID игрока.
            /// </summary>
            public static bool TryFor(long playerId, out Glyph glyph, out Color color, out int tier, out float glow)
            {
                // Every out value gets a neutral default, so callers see white, tier 0 and no glow
                // on failure. ID 0 or an ID missing from the table fails at once.
                glyph = null;
                color = Color.white;
                tier = 0;
                glow = 0f;
                if (playerId == 0 || !ClientSide.TitlesById.TryGetValue(playerId, out string name)) return false;
                return TryForName(name, out glyph, out color, out tier, out glow);
            }

            /// <summary>Руна и цвет по имени титула.</summary>
            public static bool TryForName(string name, out Glyph glyph, out Color color) => TryForName(name, out glyph, out color, out _);

            /// <summary>Руна со штрихами уровня — по выбранной форме и просвету.</summary>
            public static Glyph Marked(Glyph glyph, int tier) =>
                glyph.WithTierMarks(tier, PluginConfig.CapeRuneTierMark.Value,
                    PluginConfig.CapeRuneTierMarkGap.Value, PluginConfig.CapeRuneTierMarkStep.Value);

            /// <summary>Руна и цвет титула вместе с уровнем титула.</summary>
            public static bool TryForName(string name, out Glyph glyph, out Color color, out int tier) => TryForName(name, out glyph, out color, out tier, out _);

            /// <summary>Руна, цвет, уровень и степень свечения по имени титула.</summary>
            public static bool TryForName(string name, out Glyph glyph, out Color color, out int tier, out float glow)
            {
                glyph = null;
                color = Color.white;
                tier = 0;
                glow = 0f;
                // The name table is filled on first use and never rebuilt; Reset clears only the
                // glyph map. Entries come from craft ranks 1–3, sagas 1–7 in two variants, sea in
                // two variants, quarry levels 1–4 and three special titles. If two sources give
                // the same title text, the later entry wins.
                if (_codeByName == null)
                {
                    _codeByName = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (Craft craft in new[] { Craft.Smith, Craft.Armorer, Craft.Fletcher, Craft.Herbalist })
                        for (int r = 1; r < Ranks.Count; r++) _codeByName[Ranks.Title(craft, r)] = Titles.Code(craft, r);
                    for (int t = 1; t <= Sagas.Count; t++)
                    {
                        _codeByName[Sagas.Title(t, false)] = Sagas.TitleCode(t, false);
                        _codeByName[Sagas.Title(t, true)] = Sagas.TitleCode(t, true);
                    }
                    _codeByName[Sea.Title(false)] = Sea.TitleCode(false);
                    _codeByName[Sea.Title(true)] = Sea.TitleCode(true);
                    foreach (QuarryKind k in Quarry.Kinds)
                        for (int lv = 1; lv <= Quarry.Tiers; lv++) _codeByName[k.Title(lv)] = k.TitleCode(lv);
                    // Особые титулы — свой код на титул.
                    _codeByName["Укротивший вдову"] = "seadragon:1";
                    _codeByName["Покоритель лужи"] = "raft:1";
                    _codeByName["Тягловый ярл"] = "cart:1";
                }
                if (string.IsNullOrEmpty(name) || !_codeByName.TryGetValue(name, out string code)) return false;
                // CapeKeys.TryKey splits the code into a rune key and a tier. A code it cannot
                // read means no rune.
                if (!CapeKeys.TryKey(code, out string key, out tier)) return false;
                // Карта из настроек слита с умолчаниями, чтобы неполный список не терял
                // остальных ключей.
                string map = PluginConfig.CapeRuneByTitle.Value ?? "";
                // The glyph map is rebuilt whenever the setting text differs from the one it was
                // built from, or after Reset.
                if (_glyphByKey == null || _glyphConfig != map)
                {
                    _glyphByKey = CapeKeys.Merge("smith=kenaz,armorer=algiz,fletcher=tiwaz,herbalist=berkana,saga:1=fehu,saga:2=eihwaz,saga:3=nauthiz,saga:4=isa,saga:5=jera,saga:6=perthro,saga:7=sowilo,sea=laguz,serpent=thurisaz,valkyrie=dagaz,troll=hagalaz,seeker=ingwaz,seadragon=seadragon,raft=raft,cart=cart", map);
                    _glyphConfig = map;
                }
                if (!_glyphByKey.TryGetValue(key, out string gname) || (glyph = Glyphs.Get(gname)) == null) return false;
                // The seadragon key has its own colour and glow. Every other key is coloured by
                // tier and gets no glow of its own.
                color = ParseColor(key == "seadragon" ? SeaDragonColor() : TierColor(tier));
                glow = key == "seadragon" ? CapeKeys.Glow(0f, PluginConfig.CapeRuneSeaDragonGlow.Value, 0f) : 0f;
                return true;
            }

            /// <summary>Цвет руны морского змея; по умолчанию тёмно-красный.</summary>
            internal static string SeaDragonColor()
            {
                string s = (PluginConfig.CapeRuneSeaDragonColor.Value ?? "").Trim();
                // An empty or blank setting gives the built-in colour.
                return s == "" ? "4A0A0A" : s;
            }

            /// <summary>Цвет уровня титула; пустые значения настройки берут цвет по умолчанию.</summary>
            internal static string TierColor(int tier)
            {
                string[] user = (PluginConfig.CapeRuneColors.Value ?? "").Split(',');
                string[] defaults = "6D8BA3,A88A44,A45645,3A7D6E".Split(',');
                // The tier is clamped to 1–4 before indexing. For example, tier 6 uses the fourth
                // colour and tier 0 the first. With the setting "FF0000,,00FF00", tier 2 finds an
                // empty entry and takes the second default.
                int i = Mathf.Clamp(tier, 1, defaults.Length) - 1;
                string value = i < user.Length ? user[i].Trim() : "";
                return value == "" ? defaults[i] : value;
            }

            /// <summary>
            /// Only the glyph map is dropped. It is rebuilt from the current setting on the next
            /// lookup.
            /// </summary>
            public static void Reset() => _glyphByKey = null;
        }

        /// <summary>Начертание руны — Core.RuneGlyphs (тестируется без игры).</summary>
        internal sealed class Glyph
        {
            /// <summary>
            /// Strokes and Thin are flat lists of segments (x1, y1, x2, y2) in units of half the
            /// rune height. Thin segments are drawn with ThinWidth instead of Width.
            /// </summary>
            public readonly string Name;
            public readonly float[] Strokes;
            public readonly float Width;
            public readonly float[] Thin;
            public readonly float ThinWidth;
            public readonly float Extent;
            public readonly float WidthMax;
            public readonly float Scale;

            /// <summary>
            /// Strokes only, with scale, width and thin width all 1 and no thin strokes.
            /// </summary>
            public Glyph(string name, params float[] strokes) : this(name, strokes, 1f, 1f, null, 1f) { }

            public Glyph(string name, float[] strokes, float scale, float width, float[] thin, float thinWidth)
            {
                Name = name;
                Strokes = strokes;
                // Non-positive widths and scale fall back to 1. Extent is the largest absolute
                // coordinate, but never below 1. WidthMax counts ThinWidth only when at least one
                // full thin segment exists.
                Width = width > 0 ? width : 1f;
                Thin = thin ?? System.Array.Empty<float>();
                ThinWidth = thinWidth > 0 ? thinWidth : 1f;
                Scale = scale > 0 ? scale : 1f;
                float extent = 1f;
                for (int i = 0; i < Strokes.Length; i++) extent = Mathf.Max(extent, Mathf.Abs(Strokes[i]));
                for (int i = 0; i < Thin.Length; i++) extent = Mathf.Max(extent, Mathf.Abs(Thin[i]));
                Extent = extent;
                WidthMax = Thin.Length >= 4 ? Mathf.Max(Width, ThinWidth) : Width;
            }

            /// <summary>Расстояние со знаком до края штрихов при половине высоты s и полуширине half.</summary>
            public float EdgeDist(float x, float y, float s, float half)
            {
                // Negative inside a stroke and positive outside: for each scaled segment, the
                // value from Projection.Dist less half that stroke's width, and the minimum over
                // all segments. Incomplete trailing groups of fewer than four numbers are ignored.
                float d = float.MaxValue;
                float main = half * Width;
                for (int i = 0; i + 3 < Strokes.Length; i += 4)
                    d = Mathf.Min(d, Projection.Dist(x, y, Strokes[i] * s, Strokes[i + 1] * s, Strokes[i + 2] * s, Strokes[i + 3] * s) - main);
                float sub = half * ThinWidth;
                for (int i = 0; i + 3 < Thin.Length; i += 4)
                    d = Mathf.Min(d, Projection.Dist(x, y, Thin[i] * s, Thin[i + 1] * s, Thin[i + 2] * s, Thin[i + 3] * s) - sub);
                return d;
            }

            /// <summary>
            /// Руна со штрихами уровня (до восьми) под ней. Форма — по <paramref name="kind"/>:
            /// bars — короткими полосками, иначе точечными штрихами; none — без меток.
            /// Отступ <paramref name="gap"/> не бывает меньше нуля. Производное имя — свой кэш.
            /// </summary>
            public Glyph WithTierMarks(int tier, string kind, float gap, float step)
            {
                // tier − 1 marks, at most eight, so tier 1 or below returns the glyph unchanged.
                // For example, tier 3, "bars", gap 0.2 and step 0.3 give n = 2 at y = −1.2,
                // centred at x = ±0.15, each bar reaching ±0.15 beyond its centre.
                int n = Mathf.Clamp(tier - 1, 0, 8);
                kind = (kind ?? "").Trim().ToLowerInvariant();
                if (n == 0 || kind == "" || kind == "none") return this;
                float y = -1f - Mathf.Max(0f, gap);
                // Kinds other than "bars" give zero-length segments, which are drawn as dots of
                // the stroke width.
                float spread = kind == "bars" ? 0.15f : 0f;
                List<float> all = new List<float>(Strokes);
                for (int i = 0; i < n; i++)
                {
                    // Marks are centred on x = 0 and spaced by step, never closer than 0.05.
                    float cx = (i - (n - 1) * 0.5f) * Mathf.Max(0.05f, step);
                    all.Add(cx - spread); all.Add(y); all.Add(cx + spread); all.Add(y);
                }
                // The derived name, such as "fehu+bars2", keeps marked glyphs apart in Paint's
                // cache key.
                return new Glyph(Name + "+" + kind + n, all.ToArray(), Scale, Width, Thin, ThinWidth);
            }
        }

        /// <summary>Руны из Core.RuneGlyphs и три особых глифа.</summary>
        internal static class Glyphs
        {
            private static Glyph[] Build()
            {
                // Built once when the class is first used. Besides the Core runes there are three
                // special glyphs; seadragon has scale 0.68, width 0.8 and thin strokes at 0.6 of
                // that width.
                List<Glyph> all = new List<Glyph>();
                foreach (RuneGlyph r in RuneGlyphs.All) all.Add(new Glyph(r.Name, r.Strokes));
                all.Add(new Glyph("seadragon", WidowRune.Rune, WidowRune.Scale, WidowRune.Width, WidowRune.Small, WidowRune.Width * WidowRune.SmallWidth));
                all.Add(new Glyph("raft", RaftRune.Strokes));
                all.Add(new Glyph("cart", CartRune.Strokes));
                return all.ToArray();
            }

            private static readonly Glyph[] All = Build();

            public static string Names => string.Join(", ", Array.ConvertAll(All, g => g.Name));

            public static Glyph Get(string name)
            {
                // The lookup lowercases and trims the input, so it matches only names stored in
                // lowercase. A null or unknown name gives null.
                string n = (name ?? "").Trim().ToLowerInvariant();
                foreach (Glyph g in All) if (g.Name == n) return g;
                return null;
            }
        }

        /// <summary>
        /// Растр руны по аффинной карте: для каждого пикселя — расстояние до ближайшего
        /// штриха и мягкий край.
        /// </summary>
        internal static class Raster
        {
            public static int Draw(Glyph glyph, Affine map, int w, int h, float height, float width, Color tint, float opacity, Color32[] albedo, Color32[] emission)
            {
                // Glyph coordinates are multiplied by half the height. All segment ends are mapped
                // to pixels first, and their bounding box, padded by the widest half-width plus 2
                // pixels and clamped to the texture, limits the pixel loop.
                float s = height * 0.5f;
                int n = glyph.Strokes.Length / 4, total = n + glyph.Thin.Length / 4;
                Vector2[] from = new Vector2[total];
                Vector2[] to = new Vector2[total];
                float[] half = new float[total];
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                float ppm = map.PixelsPerMetre(w, h);
                // Half stroke widths in pixels, never below 0.75, so a very thin or distant stroke
                // still shows.
                float half0 = Mathf.Max(0.75f, width * 0.5f * glyph.Width * ppm);
                float half1 = Mathf.Max(0.75f, width * 0.5f * glyph.ThinWidth * ppm);
                for (int i = 0; i < total; i++)
                {
                    float[] all = i < n ? glyph.Strokes : glyph.Thin;
                    int j = (i < n ? i : i - n) * 4;
                    from[i] = Px(map, all[j] * s, all[j + 1] * s, w, h);
                    to[i] = Px(map, all[j + 2] * s, all[j + 3] * s, w, h);
                    half[i] = i < n ? half0 : half1;
                    x0 = Mathf.Min(new float[] { x0, from[i].x, to[i].x }); x1 = Mathf.Max(new float[] { x1, from[i].x, to[i].x });
                    y0 = Mathf.Min(new float[] { y0, from[i].y, to[i].y }); y1 = Mathf.Max(new float[] { y1, from[i].y, to[i].y });
                }
                float pad = Mathf.Max(half0, half1);
                int minX = Mathf.Clamp(Mathf.FloorToInt(x0 - pad - 2), 0, w - 1);
                int maxX = Mathf.Clamp(Mathf.CeilToInt(x1 + pad + 2), 0, w - 1);
                int minY = Mathf.Clamp(Mathf.FloorToInt(y0 - pad - 2), 0, h - 1);
                int maxY = Mathf.Clamp(Mathf.CeilToInt(y1 + pad + 2), 0, h - 1);
                Color32 tint32 = tint;
                int changed = 0;
                for (int yy = minY; yy <= maxY; yy++)
                {
                    for (int xx = minX; xx <= maxX; xx++)
                    {
                        float d = float.MaxValue;
                        Vector2 p = new Vector2(xx + 0.5f, yy + 0.5f);
                        for (int i = 0; i < total; i++) d = Mathf.Min(d, Dist(p, from[i], to[i]) - half[i]);
                        // Coverage ramps over one pixel: d = −0.5 gives 1, d = 0 gives 0.5 and d ≥
                        // 0.5 gives nothing. Albedo blends toward the tint by coverage × opacity,
                        // while emission is overwritten with grey at that coverage.
                        float cov = Mathf.Clamp01(0.5f - d);
                        if (cov <= 0) continue;
                        int idx = yy * w + xx;
                        albedo[idx] = Color32.Lerp(albedo[idx], tint32, cov * opacity);
                        if (emission != null)
                        {
                            byte e = (byte)Mathf.RoundToInt(cov * 255f);
                            emission[idx] = new Color32(e, e, e, 255);
                        }
                        changed++;
                    }
                }
                return changed;
            }

            private static Vector2 Px(Affine map, float dx, float dy, int w, int h)
            {
                // The rune offset is added to the map's centre, and the UV is wrapped into [0, 1)
                // before scaling to pixels. For example, u = 1.2 on a 1024-wide texture lands at x
                // = 204.8.
                Vector2 uv = map.Map(map.CentreX + dx, map.CentreY + dy);
                return new Vector2(Mathf.Repeat(uv.x, 1f) * w, Mathf.Repeat(uv.y, 1f) * h);
            }

            private static float Dist(Vector2 p, Vector2 a, Vector2 b)
            {
                // Distance from p to the segment a–b, with the projection clamped to the segment's
                // ends. A segment shorter than about 0.001 is treated as its start point.
                Vector2 seg = b - a;
                float l = seg.sqrMagnitude;
                float t = l > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p - a, seg) / l) : 0f;
                return ((p - (a + seg * t))).magnitude;
            }
        }
    }
}
