/*
 * Once a second, rebuilds a per-client list of consecrated rafts and marks which ones have a
 * player standing inside their hull box. A consecrated raft is a Raft-prefab ZDO that carries a
 * ship key. The Harmony patches below read that list and the Truce flag, and every one of them
 * returns early while Truce is false. Under a truce, IsEnemy is cleared between a known serpent
 * and a player aboard, and damage among them or to a consecrated hull may be blocked. Owned
 * serpents are steered into a visit to the nearest crewed raft. Escort necks tagged with a raft
 * key are tamed at Awake and follow the raft with that key. Any exception in Tick switches all of
 * this off until restart.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Исполняется на всех клиентах: понимает и «союз» (IsEnemy), и «борт» освящённого плота.
    /// </summary>
    internal static class RaftClient
    {
        /// <summary>
        /// Snapshot of one loaded consecrated raft for the current second. Refresh creates new
        /// instances each time, so Crewed starts false and is only set by the player pass that
        /// follows.
        /// </summary>
        internal sealed class RaftRef
        {
            public Ship Ship;
            public string Key = "";
            /// <summary>Есть ли на борту хоть кто-то — считается по каждому клиенту отдельно.</summary>
            public bool Crewed;
        }

        /// <summary>
        /// Escort neck registered at Awake together with the raft key it belongs to. FollowRafts
        /// drops entries whose character or view has been destroyed.
        /// </summary>
        private sealed class NeckRef
        {
            public Character Character;
            public ZNetView View;
            public MonsterAI Ai;
            public string Key = "";
        }

        internal static readonly int SerpentHash = StringExtensionMethods.GetStableHashCode("Serpent");
        internal static readonly int NeckHash = StringExtensionMethods.GetStableHashCode("Neck");
        private static readonly int RaftHash = StringExtensionMethods.GetStableHashCode("Raft");
        internal static readonly int VisitAtHash = StringExtensionMethods.GetStableHashCode("sansara.Path.raft.visit");
        internal static readonly int VisitRaftHash = StringExtensionMethods.GetStableHashCode("sansara.Path.raft.visited");

        private static readonly List<RaftRef> Rafts = new List<RaftRef>();
        private static readonly List<NeckRef> Necks = new List<NeckRef>();
        /// <summary>
        /// Every Serpent passed to OnCreature, whether or not a truce holds. Destroyed entries
        /// compare equal to null and are pruned at each Refresh. Membership is how AtPeace, Blocks
        /// and the patches recognise a serpent.
        /// </summary>
        internal static readonly HashSet<Character> Serpents = new HashSet<Character>();
        /// <summary>
        /// Maps a serpent's ZDO id to the visit timestamp whose taunt was last shown, so one visit
        /// prints once on this client.
        /// </summary>
        private static readonly Dictionary<ZDOID, long> Shown = new Dictionary<ZDOID, long>();
        /// <summary>
        /// Time.time before which Tick does nothing, which gives the one-second cadence.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Latched by the first exception in Tick and never reset, so the whole client side stays
        /// off.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Delegates to the BaseAI movement methods, resolved on the first DriveSerpent call and
        /// then reused.
        /// </summary>
        private static Func<BaseAI, float, Vector3, float, bool, bool> _moveTo;
        private static Action<BaseAI, Vector3> _lookAt;
        /// <summary>
        /// True only when at least one consecrated raft is loaded and serpent taunts are enabled in
        /// config.
        /// </summary>
        internal static bool Truce { get; private set; }

        /// <summary>
        /// Refresh must run first, because FollowRafts and ShowTaunts use the Rafts list and the
        /// Truce value it has just rebuilt.
        /// </summary>
        public static void Tick()
        {
            if (_failed || Time.time < _next) { return; }
            _next = Time.time + 1f;
            try
            {
                Refresh();
                FollowRafts();
                ShowTaunts();
            }
            catch (Exception error)
            {
                // Clearing Truce and Rafts as well makes every patch pass vanilla behaviour
                // through from now on.
                _failed = true;
                Truce = false;
                Rafts.Clear();
                Plugin.Log.LogError("Путь: освящённый плот (клиент) отключён до перезапуска игры: " + error);
            }
        }

        // ----- плоты ---------------------------------------------------------------------------

        private static void Refresh()
        {
            Rafts.Clear();
            Serpents.RemoveWhere(c => c == null);
            // Without a network or a local player, Rafts stays empty, so Under, Aboard and
            // IsConsecrated all report nothing.
            if (ZNet.instance == null || Player.m_localPlayer == null) { Truce = false; return; }

            foreach (IMonoUpdater instance in Ship.Instances)
            {
                Ship ship = instance as Ship;
                ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid() || view.GetZDO().GetPrefab() != RaftHash) { continue; }
                string key = view.GetZDO().GetString(SeaWatch.ShipKeyHash, "");
                if (key == "") { continue; }   // только освящённые
                Rafts.Add(new RaftRef { Ship = ship, Key = key });
            }

            // один проход по игрокам заранее: Crewed — отношение к набору игроков, а не к плоту,
            // и искать «кто на борту» из цикла по плотам было бы O(плоты × игроки).
            if (Rafts.Count > 0)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    // Under returns the first raft whose hull holds the position, so each player
                    // crews at most one raft.
                    RaftRef under = player != null ? Under(player.transform.position) : null;
                    if (under != null) { under.Crewed = true; }
                }
            }
            Truce = Rafts.Count > 0 && PluginConfig.RaftSerpentTaunts.Value;
        }

        /// <summary>
        /// Takes the offset from the ship origin and the ship's yaw and hands them, with the cached
        /// hull box, to SeaGeometry.OnBoard. Rafts are checked in list order. Null means the
        /// position is on no raft, which includes the case where the hull is not yet known.
        /// </summary>
        private static RaftRef Under(Vector3 pos)
        {
            foreach (RaftRef raft in Rafts)
            {
                if (raft.Ship == null) { continue; }
                HullBox box = Hull(raft.Ship);
                Vector3 local = pos - raft.Ship.transform.position;
                if (box != null && SeaGeometry.OnBoard(box, local.x, local.y, local.z, raft.Ship.transform.eulerAngles.y))
                {
                    return raft;
                }
            }
            return null;
        }

        private static HullBox _hull;

        /// <summary>Кэш корпуса плота: ящик плавучего коллайдера в локальных координатах корабля.</summary>
        private static HullBox Hull(Ship ship)
        {
            // Built once, from the first ship with a float collider, and then reused for every
            // raft; Under only ever passes Raft-prefab ships. Only the X and Z extents are kept.
            // For example, size (2, 1, 4) at scale 1 gives HalfX 1 and HalfZ 2.
            if (_hull == null && ship.m_floatCollider != null)
            {
                BoxCollider col = ship.m_floatCollider;
                // The collider centre is taken into world space and then into ship-local space, so
                // an offset child collider still lines up with the ship.
                Vector3 center = ship.transform.InverseTransformPoint(col.transform.TransformPoint(col.center));
                Vector3 size = Vector3.Scale(col.size, col.transform.lossyScale);
                _hull = new HullBox { CenterX = center.x, CenterZ = center.z, HalfX = Mathf.Abs(size.x) / 2f, HalfZ = Mathf.Abs(size.z) / 2f };
            }
            return _hull;
        }

        // ----- союз ----------------------------------------------------------------------------

        internal static bool Aboard(Character c)
        {
            // Only players can count as aboard; a creature standing on the deck never does.
            return c != null && c.IsPlayer() && Under(c.transform.position) != null;
        }

        /// <summary>
        /// True only when exactly one side is a known serpent and the other is a player on a
        /// consecrated raft. For example, a is a serpent and b is a player inside a hull, so
        /// Aboard(b) is true and the pair is at peace.
        /// </summary>
        internal static bool AtPeace(Character a, Character b)
        {
            bool aSerpent = Serpents.Contains(a);
            if (aSerpent == Serpents.Contains(b)) { return false; }    // порода против породы — не наше дело
            return Aboard(aSerpent ? b : a);
        }

        /// <summary>
        /// The attacker may be null, as with a hit that has no attacker. Only hits with a serpent
        /// on one side go to RaftRules.BlocksDamage. Its last argument is false here and true in
        /// the hull patch.
        /// </summary>
        internal static bool Blocks(Character victim, Character attacker)
        {
            bool victimSerpent = Serpents.Contains(victim);
            bool attackerSerpent = attacker != null && Serpents.Contains(attacker);
            if (!victimSerpent && !attackerSerpent) { return false; }
            return RaftRules.BlocksDamage(attackerSerpent, victimSerpent, Aboard(attacker), Aboard(victim), false);
        }

        /// <summary>
        /// Checks against the loaded Rafts list, so the answer is false until the next Refresh
        /// after a raft loads, and always false after a failure.
        /// </summary>
        internal static bool IsConsecrated(StaticTarget target)
        {
            Ship ship = target.GetComponentInParent<Ship>();
            if (ship == null) { return false; }
            foreach (RaftRef raft in Rafts)
            {
                if (raft.Ship == ship) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Reads the ZDO directly, so it does not depend on the Rafts list or on Refresh timing.
        /// </summary>
        internal static bool IsConsecrated(ZDO zdo)
        {
            return zdo.GetPrefab() == RaftHash && zdo.GetString(SeaWatch.ShipKeyHash, "") != "";
        }

        // ----- свита: каждый клиент ведёт шеи, которыми владеет ---------------------------------

        internal static void OnCreature(Character c, ZNetView view)
        {
            // Called from the Character.Awake patch for every non-player creature with a valid
            // view. Serpents are only recorded here. Necks without a raft key are left as vanilla.
            ZDO zdo = view.GetZDO();
            int prefab = zdo.GetPrefab();
            if (prefab == SerpentHash)
            {
                Serpents.Add(c);
                return;
            }
            if (prefab != NeckHash) { return; }
            string key = zdo.GetString(RaftWatch.NeckKeyHash, "");
            if (key == "") { return; }   // дикая шея — не наша

            // A tagged neck picks no targets, ignores fire and low health, swims at least 6, and
            // drops no loot when killed.
            c.m_aiCannotTargetOthers = true;
            c.m_swimSpeed = Mathf.Max(c.m_swimSpeed, RaftRules.NeckSwimSpeed);   // чтобы шея поспевала за плотом
            MonsterAI ai = c.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
                ai.m_fleeIfLowHealth = 0f;
            }
            CharacterDrop drop = c.GetComponent<CharacterDrop>();
            if (drop != null) { drop.SetDropsEnabled(false); }

            Necks.Add(new NeckRef { Character = c, View = view, Ai = ai, Key = key });
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip the next entry. Only the owner of a neck
        /// sets its follow target. If the neck's raft is not loaded, the target becomes null and
        /// the neck stops following.
        /// </summary>
        private static void FollowRafts()
        {
            for (int i = Necks.Count - 1; i >= 0; i--)
            {
                NeckRef neck = Necks[i];
                if (neck.Character == null || neck.View == null) { Necks.RemoveAt(i); continue; }
                // An entry that fails this check is kept, because ownership or validity can change
                // on a later tick.
                if (neck.Ai == null || !neck.View.IsValid() || !neck.View.IsOwner()) { continue; }

                GameObject want = null;
                foreach (RaftRef raft in Rafts)
                {
                    if (raft.Key == neck.Key && raft.Ship != null) { want = raft.Ship.gameObject; break; }
                }
                // SetFollowTarget is only called when the target actually changes.
                if (neck.Ai.GetFollowTarget() != want) { neck.Ai.SetFollowTarget(want); }
            }
        }

        // ----- змеи: визит к плоту с экипажем ---------------------------------------------------

        internal static void DriveSerpent(MonsterAI ai, Character serpent, ZNetView view, float dt)
        {
            // Called from the UpdateAI postfix for known serpents while the truce holds, and only
            // the owner drives. It picks the nearest crewed raft within 50 m measured
            // horizontally. For example, rafts at 30 m and 45 m lead to the 30 m one. If the only
            // raft is 60 m away, the vanilla AI keeps control.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null) { return; }

            Vector3 pos = serpent.transform.position;
            RaftRef raft = null;
            float best = RaftSerpent.ApproachMeters;
            foreach (RaftRef r in Rafts)
            {
                if (!r.Crewed || r.Ship == null) { continue; }
                float d = Utils.DistanceXZ(pos, r.Ship.transform.position);
                if (d > best) { continue; }
                best = d;
                raft = r;
            }
            if (raft == null) { return; }

            if (_moveTo == null)
            {
                // MoveTo/LookAt у BaseAI защищённые — берём делегатами
                _moveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo", null, null));
                _lookAt = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "LookAt", null, null));
            }

            ZDO zdo = view.GetZDO();
            Vector3 target = raft.Ship.transform.position;
            double now = ZNet.instance.GetTimeSeconds();
            // The phase is decided from the visit time stored on the serpent's ZDO, whether the
            // stored raft key matches this raft, and the distance. Because the visit lives in ZDO
            // data, it survives a change of owner and every client can read it in ShowTaunts.
            switch (RaftSerpent.Phase(now, zdo.GetLong(VisitAtHash, 0L), zdo.GetString(VisitRaftHash, "") == raft.Key, best))
            {
                case SerpentPhase.Approach:
                    // MoveTo is given 10 as its distance argument and true for running.
                    _moveTo(ai, dt, target, 10f, true);
                    break;
                case SerpentPhase.Arrive:
                    // Records the raft key and the current time, which starts the visit;
                    // ShowTaunts on every client keys off this timestamp.
                    zdo.Set(VisitRaftHash, raft.Key);
                    zdo.Set(VisitAtHash, (long)now);
                    ai.StopMoving();
                    _lookAt(ai, target);
                    break;
                case SerpentPhase.Stay:
                    ai.StopMoving();
                    _lookAt(ai, target);
                    break;
                case SerpentPhase.Leave:
                    // Heads 40 m straight away from the raft on the horizontal plane. If the
                    // serpent sits almost on the raft's origin, where the squared offset is at
                    // most 0.01, it uses its own forward direction instead.
                    Vector3 away = pos - target;
                    away.y = 0f;
                    away = away.sqrMagnitude > 0.01f ? away.normalized : serpent.transform.forward;
                    _moveTo(ai, dt, pos + away * 40f, 0f, true);
                    break;
            }
        }

        /// <summary>Реплика змея над головой — по разу на визит.</summary>
        private static void ShowTaunts()
        {
            // Runs for every serpent, not only owned ones, because the visit time comes from
            // synced ZDO data. RaftSerpent.TauntVisible decides whether the visit is within its
            // display window.
            if (!Truce || Serpents.Count == 0 || Chat.instance == null) { return; }
            double now = ZNet.instance.GetTimeSeconds();
            foreach (Character serpent in Serpents)
            {
                ZNetView view = serpent != null ? serpent.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid()) { continue; }
                ZDO zdo = view.GetZDO();
                long at = zdo.GetLong(VisitAtHash, 0L);
                if (!RaftSerpent.TauntVisible(now, at)) { continue; }
                if (Shown.TryGetValue(zdo.m_uid, out long seen) && seen == at) { continue; }
                // When more than 64 entries have built up, the map is emptied wholesale rather
                // than trimmed.
                if (Shown.Count > 64) { Shown.Clear(); }
                Shown[zdo.m_uid] = at;
                // The line comes from RaftTaunts.Pick with the raft key and the visit time. It
                // appears 4 units above the serpent and carries the serpent's hover name.
                Chat.instance.SetNpcText(serpent.gameObject, Vector3.up * 4f, RaftSerpent.TauntCull, RaftSerpent.TauntSeconds, serpent.GetHoverName(), RaftTaunts.Pick(zdo.GetString(VisitRaftHash, ""), at), false);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class RaftCreaturePatch
    {
        /// <summary>
        /// Runs after every Character.Awake. Skipped in batch mode, for players and for views that
        /// are not valid.
        /// </summary>
        private static void Postfix(Character __instance, ZNetView ___m_nview)
        {
            try
            {
                // без графики (выделенный сервер) ни вести, ни показывать некому
                if (Application.isBatchMode || ___m_nview == null || !___m_nview.IsValid() || __instance.IsPlayer())
                {
                    return;
                }
                RaftClient.OnCreature(__instance, ___m_nview);
            }
            catch (Exception) { }   // не роняем игру
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class RaftPeacePatch
    {
        // Can only turn an existing enemy result into peace; it never creates hostility.
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result || !RaftClient.Truce) { return; }
            try
            {
                if (RaftClient.AtPeace(a, b)) { __result = false; }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class RaftSerpentVisitPatch
    {
        /// <summary>
        /// Runs only when vanilla UpdateAI returned true. DriveSerpent's MoveTo, StopMoving and
        /// LookAt calls come after vanilla's own calls for that update.
        /// </summary>
        private static void Postfix(MonsterAI __instance, float dt, bool __result, Character ___m_character, ZNetView ___m_nview)
        {
            if (!__result || !RaftClient.Truce) { return; }
            try
            {
                if (RaftClient.Serpents.Contains(___m_character)) { RaftClient.DriveSerpent(__instance, ___m_character, ___m_nview, dt); }
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class RaftCrewDamagePatch
    {
        /// <summary>
        /// Judged only on the owner of the victim's view. Returning false skips vanilla RPC_Damage,
        /// so the hit is lost. Any exception lets the damage through.
        /// </summary>
        private static bool Prefix(Character __instance, ZNetView ___m_nview, HitData hit)
        {
            if (!RaftClient.Truce) { return true; }
            try
            {
                if (hit == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) { return true; }
                return !RaftClient.Blocks(__instance, hit.GetAttacker());
            }
            catch (Exception) { return true; }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class RaftHullDamagePatch
    {
        /// <summary>
        /// Applies only to pieces whose ZDO is a consecrated raft. Both aboard flags are false, the
        /// hull flag is true, and the serpent flag depends on the attacker.
        /// </summary>
        private static bool Prefix(ZNetView ___m_nview, HitData hit)
        {
            if (!RaftClient.Truce) { return true; }
            try
            {
                if (hit == null || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || !RaftClient.IsConsecrated(___m_nview.GetZDO())) { return true; }
                Character attacker = hit.GetAttacker();
                return !RaftRules.BlocksDamage(attacker != null && RaftClient.Serpents.Contains(attacker), false, false, false, true);
            }
            catch (Exception) { return true; }
        }
    }
}
