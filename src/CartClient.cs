/*
 * Keeps a client-side list of registered carts and, every quarter second, steps each one. Each
 * step syncs a child workbench and the creak sound, handles a frozen portal arrival, applies the
 * brake, rights a tipped cart, pulls nearby drops into its container, recounts cargo and shows
 * grumble lines. State that every client must see lives in the cart's ZDO: the consecration key,
 * the arrival position and stamp, and the last grumble kind and time. Per-client bookkeeping lives
 * in CartRef. Register must run first, from the Vagon Awake postfix, because every other entry
 * point finds carts only through that list. Tick drives everything else, while hitch, hover,
 * portal and server-reply hooks call in from outside.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    /// <summary>
    /// Освящённая телега на клиенте: походная мастерская, скрип под весом, тормоз, самоподъём,
    /// подбор добычи, ворчание и перенос через портал вместе с седоком.
    /// </summary>
    internal static class CartClient
    {
        /// <summary>
        /// Prefab hash compared against the attacker's ZDO when the attacking character is not
        /// loaded on this client.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();

        /// <summary>
        /// Удар нанесло существо, а не игрок.
        /// </summary>
        internal static bool CreatureHit(HitData hit)
        {
            // Prefers the live Character and falls back to the attacker's ZDO prefab only when
            // none is found, so unloaded attackers are still classified.
            Character who = hit.GetAttacker();
            if (who != null)
            {
                return !who.IsPlayer();
            }

            // With no attacker id or no ZDO manager, the hit is treated as not coming from a
            // creature.
            if (hit.m_attacker.IsNone() || ZDOMan.instance == null)
            {
                return false;
            }

            ZDO z = ZDOMan.instance.GetZDO(hit.m_attacker);
            // A missing ZDO yields false, and any prefab other than Player counts as a creature.
            return z != null && z.GetPrefab() != PlayerHash;
        }

        /// <summary>
        /// Accessors for Vagon's private view and rigidbodies, looked up by field name and read
        /// once in Register.
        /// </summary>
        private static readonly AccessTools.FieldRef<Vagon, ZNetView> ViewOf = AccessTools.FieldRefAccess<Vagon, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Vagon, Rigidbody[]> BodiesOf = AccessTools.FieldRefAccess<Vagon, Rigidbody[]>("m_bodies");
        private static readonly AccessTools.FieldRef<Vagon, Rigidbody> BodyOf = AccessTools.FieldRefAccess<Vagon, Rigidbody>("m_body");
        /// <summary>
        /// Seconds between Tick passes, and also the amount added to CartRef.Down on each tipped
        /// pass, so that timer advances in quarter-second steps.
        /// </summary>
        private const float Step = 0.25f;
        /// <summary>
        /// GreedySeconds throttles pickup per cart; GreedyPerPass caps how many drops are actually
        /// stored in one pass.
        /// </summary>
        private const float GreedySeconds = 1f;
        private const int GreedyPerPass = 8;
        /// <summary>
        /// After a portal request the cart counts as moving for this long, which suppresses
        /// self-righting, pickup and load grumbles; any server reply other than "ok" ends the wait
        /// early.
        /// </summary>
        private const float TransitSeconds = 15f;
        /// <summary>
        /// Once an arrival stamp is older than this, the owner stops waiting for the teleport or
        /// the area and places the cart anyway.
        /// </summary>
        private const double ArriveGiveUpSeconds = 60d;
        /// <summary>
        /// The cart is moved to the stored exit only if it is already within this horizontal
        /// distance of it; otherwise it stays where it is.
        /// </summary>
        private const float ArriveKeepMeters = 12f;
        /// <summary>
        /// Search radius Consecrate uses when the player is not hitched to any cart.
        /// </summary>
        private const float ConsecrateMeters = 5f;
        /// <summary>
        /// Parsed grumble phrases are cached together with the config text they came from and are
        /// re-parsed only when that text changes.
        /// </summary>
        private static Dictionary<string, string[]> _phrases;
        private static string _phrasesText;

        /// <summary>
        /// Entries are removed lazily in Tick, once the Vagon or its view is gone or its step
        /// throws.
        /// </summary>
        private static readonly List<CartRef> Carts = new List<CartRef>();
        /// <summary>
        /// Shared result buffer for the overlap queries in Blocked and Greedy; each reads it only
        /// within one call, and at most 64 colliders are seen per query.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[64];
        /// <summary>
        /// Layer masks are built on first use; zero means not built yet.
        /// </summary>
        private static int _solidMask;
        private static int _itemMask;
        private static int _groundMask;

        /// <summary>
        /// Physics hold on the cart's bodies: Brake pins only the main body horizontally, while
        /// Frozen locks every body completely.
        /// </summary>
        internal enum Hold
        {
            None,
            Brake,
            Frozen
        }

        /// <summary>
        /// Per-client state of one registered cart; only Key is refreshed from the ZDO each pass,
        /// and everything else is lost when the entry is dropped.
        /// </summary>
        internal sealed class CartRef
        {
            public Vagon Vagon;
            public ZNetView View;
            public Rigidbody Body;
            public Rigidbody[] Bodies;
            public GameObject Station;
            public CraftingStation Bench;
            public Hold Hold;
            /// <summary>
            /// Empty whenever the cart is not consecrated or Right is empty; StepCart treats a
            /// non-empty key as consecrated.
            /// </summary>
            public string Key = "";
            public float Down;                  // подряд опрокинут, сек
            /// <summary>
            /// Creak values captured at registration, so Creak always scales from the originals
            /// rather than compounding its own changes.
            /// </summary>
            public float BaseMaxVol;
            public float BaseMaxPitch;
            public float BaseMinPitch;
            public bool Counted;                // была загрузка, дельта есть
            /// <summary>
            /// Ore counts stacks of non-teleportable items, Stone counts teleportable items
            /// CartGrumbles.IsStone accepts, and Total counts every stack.
            /// </summary>
            public int Ore;                     // нетелепортируемое
            public int Stone;
            public int Total;
            /// <summary>
            /// Load grumbles need ownership on two consecutive passes, so a cart whose ownership
            /// has just moved recounts silently first.
            /// </summary>
            public bool WasOwner;
            /// <summary>
            /// A Time.time deadline set by Teleported when a portal request is sent.
            /// </summary>
            public float TransitUntil;
            public float NextGreedy;            // подбор идёт не чаще раза в секунду
            /// <summary>
            /// Compared with the ZDO's say stamp, so each grumble is shown at most once per client.
            /// </summary>
            public long ShownAt;                // последняя показанная реплика
        }

        /// <summary>
        /// Teleported honours a remembered portal entry only if it is at most 120 seconds old and
        /// the player is within 8 m of that portal's position.
        /// </summary>
        private const float PortalMemorySeconds = 120f;
        private const float PortalMemoryMeters = 8f;
        /// <summary>
        /// Minus one means no portal entry is remembered; Teleported resets it after every check.
        /// </summary>
        private static float _portalAt = -1f;
        private static string _right = "";
        private static string _rightRaw;
        /// <summary>
        /// An empty result disables every consecration-dependent behaviour on this client. The name
        /// is cached against the raw config value, so Cart.RightName runs again only after the
        /// setting changes.
        /// </summary>
        internal static string Right
        {
            get
            {
                ProfileView profile = ClientSide.Profile;
                if (profile == null || !profile.CartKnown)
                {
                    return "";
                }

                string raw = PluginConfig.CartRight.Value;
                if (raw != _rightRaw)
                {
                    _rightRaw = raw;
                    _right = Cart.RightName(raw);
                }

                return _right;
            }
        }

        /// <summary>
        /// Only valid views with the cart prefab are registered. A missing body array becomes empty
        /// so SetHold and Put can always iterate it.
        /// </summary>
        internal static void Register(Vagon vagon)
        {
            ZNetView view = ViewOf(vagon);
            if (view == null || !view.IsValid() || view.GetZDO().GetPrefab() != CartWatch.CartHash)
            {
                return;
            }

            CartRef c = new CartRef
            {
                Vagon = vagon, View = view, Body = BodyOf(vagon),
                Bodies = BodiesOf(vagon) ?? new Rigidbody[0],
                BaseMaxVol = vagon.m_maxVol, BaseMaxPitch = vagon.m_maxPitch, BaseMinPitch = vagon.m_minPitch
            };
            Carts.Add(c);

            // A cart that loads with a pending arrival stamp is frozen at once, before the first
            // Tick, so it cannot roll before its owner places it.
            if (view.GetZDO().GetLong(CartWatch.ArriveAtHash, 0L) != 0L)
            {
                SetHold(c, Hold.Frozen);
            }
        }

        private static float _next;
        private static int _errors;

        /// <summary>
        /// Runs at most once per Step regardless of frame rate. Iterating backwards keeps RemoveAt
        /// from skipping the entry that follows a removed one.
        /// </summary>
        public static void Tick()
        {
            if (Carts.Count == 0 || Time.time < _next)
            {
                return;
            }

            // The next deadline is set before the network check, so a pass without ZNet still
            // waits a full step.
            _next = Time.time + Step;
            if (ZNet.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            // Read once per pass, so every cart in the pass sees the same name.
            string right = Right;
            for (int i = Carts.Count - 1; i >= 0; i--)
            {
                CartRef c = Carts[i];
                if (c.Vagon == null || c.View == null || !c.View.IsValid())
                {
                    Carts.RemoveAt(i);
                    continue;
                }

                try
                {
                    StepCart(c, right);
                }
                catch (Exception e)
                {
                    // A cart whose step throws is dropped until it registers again, and its
                    // constraints are released; only the first five failures are logged.
                    Carts.RemoveAt(i);
                    try { SetHold(c, Hold.None); } catch (Exception) { }

                    if (_errors++ < 5)
                    {
                        Plugin.Log.LogError("Путь: освящённая телега (клиент): " + e);
                    }
                }
            }
        }

        /// <summary>
        /// Arrival runs before the brake so an arriving cart keeps its Frozen hold. Workbench and
        /// Creak run for every cart so they can undo their effects once the key disappears.
        /// </summary>
        private static void StepCart(CartRef c, string right)
        {
            ZDO zdo = c.View.GetZDO();
            // With no Right name the key is treated as empty, so all consecrated behaviour stops
            // on this client without the ZDO being touched.
            c.Key = right == "" ? "" : zdo.GetString(CartWatch.KeyHash, "");
            bool sacred = c.Key != "";
            bool owner = c.View.IsOwner();

            Workbench(c, sacred);
            Creak(c, sacred);
            bool arriving = Arrival(c, zdo, owner);

            // An unconsecrated cart releases its hold unless an arrival froze it, and it clears
            // Counted so a later consecration starts with a silent recount.
            if (!sacred)
            {
                if (!arriving)
                {
                    SetHold(c, Hold.None);
                }

                c.Counted = false;
                c.WasOwner = owner;
                return;
            }

            bool attached = c.Vagon.IsAttached();
            // Moving covers both a frozen arrival and the wait after a portal request.
            bool moving = arriving || Time.time < c.TransitUntil;
            if (!arriving)
            {
                // Only the owner brakes, when CartRules.Brakes accepts the config, hitch state and
                // tilt and the cart is not resting on a collider that has a rigidbody.
                SetHold(c, (owner && CartRules.Brakes(PluginConfig.CartBrake.Value, attached, c.Vagon.transform.up.y) && !OnVehicle(c)) ? Hold.Brake : Hold.None);
            }

            // Self-righting and pickup run only on the owner, so only one client moves the cart or
            // fills its container.
            if (owner && !moving)
            {
                SelfRight(c, zdo, attached);
                Greedy(c);
            }

            // Non-owners still recount, so their counts are current by the time they become owner
            // and may speak.
            Load(c, zdo, owner && c.WasOwner && !moving);
            Say(c, zdo, right);
            c.WasOwner = owner;
        }

        /// <summary>
        /// The same test StepCart uses for its sacred flag, for callers that have only a view.
        /// </summary>
        internal static bool Sacred(ZNetView view)
        {
            return view != null && view.IsValid()
                && view.GetZDO().GetPrefab() == CartWatch.CartHash
                && Right != "" && view.GetZDO().GetString(CartWatch.KeyHash, "") != "";
        }

        private static CartRef Find(Vagon vagon)
        {
            for (int i = 0; i < Carts.Count; i++)
            {
                if (Carts[i].Vagon == vagon)
                {
                    return Carts[i];
                }
            }

            return null;
        }

        private static CartRef Find(ZDOID uid)
        {
            for (int i = 0; i < Carts.Count; i++)
            {
                CartRef c = Carts[i];
                if (c.View != null && c.View.IsValid() && c.View.GetZDO().m_uid == uid)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// The early return happens only when None is already set and None is requested again. Any
        /// other call reapplies constraints to every body, so Frozen and Brake are reasserted each
        /// pass, and a constraint is written only when it differs.
        /// </summary>
        private static void SetHold(CartRef c, Hold hold)
        {
            if (c.Hold == hold && hold == Hold.None)
            {
                return;
            }

            c.Hold = hold;
            foreach (Rigidbody body in c.Bodies)
            {
                if (body == null)
                {
                    continue;
                }

                RigidbodyConstraints want;
                if (hold == Hold.Frozen)
                {
                    want = RigidbodyConstraints.FreezeAll;
                }
                else if (hold == Hold.Brake && body == c.Body)
                {
                    // Only the main body's horizontal position is locked; height and rotation stay
                    // free so the cart can still settle, and the other bodies stay unconstrained.
                    want = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
                }
                else
                {
                    want = RigidbodyConstraints.None;
                }

                if (body.constraints != want)
                {
                    body.constraints = want;
                }
            }
        }

        /// <summary>
        /// Hitching releases only the brake; a Frozen arrival is left alone, and the next pass
        /// decides the hold again.
        /// </summary>
        internal static void Hitch(Vagon vagon)
        {
            CartRef c = Find(vagon);
            if (c != null && c.Hold == Hold.Brake)
            {
                SetHold(c, Hold.None);
            }
        }

        /// <summary>
        /// Casts 3 m down from 1 m above the cart and skips the cart's own colliders. Returns true
        /// only when the nearest remaining hit has an attached rigidbody; no hits give false.
        /// </summary>
        private static bool OnVehicle(CartRef c)
        {
            if (_groundMask == 0)
            {
                // Unlike SolidMask, this mask includes the vehicle layer.
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            RaycastHit[] hits = Physics.RaycastAll(c.Vagon.transform.position + Vector3.up, Vector3.down, 3f, _groundMask);

            bool onGround = false;
            bool onVehicle = false;
            float best = float.MaxValue;
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || h.collider.transform.IsChildOf(c.Vagon.transform))
                {
                    continue;
                }

                if (h.distance < best)
                {
                    best = h.distance;
                    onGround = true;
                    onVehicle = h.collider.attachedRigidbody != null;
                }
            }

            return onGround && onVehicle;
        }

        /// <summary>
        /// Opens the cart's bench only for the local player; false when the cart has no bench or is
        /// not registered.
        /// </summary>
        internal static bool UseBench(Vagon vagon, Humanoid user)
        {
            CartRef c = vagon == null ? null : Find(vagon);
            if (c == null || c.Bench == null || user == null || user != Player.m_localPlayer)
            {
                return false;
            }

            c.Bench.Interact(user, false, false);
            return true;
        }

        /// <summary>
        /// Empty for unregistered or unconsecrated carts. Otherwise the name is added, followed by
        /// a key hint whose label depends on gamepad mode when a bench exists.
        /// </summary>
        internal static string HoverLines(Vagon vagon)
        {
            CartRef c = vagon == null ? null : Find(vagon);
            if (c == null || c.Key == "")
            {
                return "";
            }

            string lines = "\n«" + Right + "»";
            if (c.Bench != null)
            {
                string key = !ZInput.IsNonClassicFunctionality() || !ZInput.IsGamepadActive()
                    ? "$KEY_AltPlace + $KEY_Use"
                    : "$KEY_AltKeys + $KEY_Use";
                lines += Localization.instance.Localize("\n[<color=yellow><b>" + key + "</b></color>] ") + "Походная мастерская";
            }

            return lines;
        }

        /// <summary>
        /// The bench follows config live: it is removed when the cart loses its key or range is at
        /// most zero, created on the first consecrated pass, and its range is updated afterwards.
        /// </summary>
        private static void Workbench(CartRef c, bool sacred)
        {
            float range = PluginConfig.CartWorkbenchRange.Value;
            if (!sacred || range <= 0f)
            {
                if (c.Station != null)
                {
                    UnityEngine.Object.Destroy(c.Station);
                    c.Station = null;
                    c.Bench = null;
                }

                return;
            }

            if (c.Station == null)
            {
                // MakeStation already applied the range, so there is nothing more to sync on this
                // pass.
                MakeStation(c, range);
                return;
            }

            // Конфиг правят живьём.
            if (c.Bench != null && c.Bench.m_rangeBuild != range)
            {
                c.Bench.m_rangeBuild = range;
            }
        }

        /// <summary>
        /// Copies the settings of the stock workbench prefab onto a new CraftingStation, with roof
        /// and fire checks off and a 4 m use distance. If the prefab is missing, a warning is
        /// logged once and creation is retried every pass.
        /// </summary>
        private static void MakeStation(CartRef c, float range)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
            CraftingStation bench = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (bench == null)
            {
                if (!_benchWarned)
                {
                    _benchWarned = true;
                    Plugin.Log.LogWarning("Путь: в игре нет верстака piece_workbench — освящённая телега не служит мастерской");
                }

                return;
            }

            GameObject g = new GameObject("SansaraCartWorkbench");
            // Keeping the object inactive while its fields are copied defers the component's Unity
            // startup until activation, after configuration.
            g.SetActive(false);
            g.transform.SetParent(c.Vagon.transform, false);
            g.transform.localPosition = new Vector3(0f, 0.8f, 0f);

            CraftingStation cs = g.AddComponent<CraftingStation>();
            cs.m_name = bench.m_name;
            cs.m_icon = bench.m_icon;
            cs.m_discoverRange = bench.m_discoverRange;
            cs.m_rangeBuild = range;
            cs.m_extraRangePerLevel = bench.m_extraRangePerLevel;

            cs.m_craftRequireRoof = false;
            cs.m_craftRequireFire = false;

            cs.m_showBasicRecipies = bench.m_showBasicRecipies;
            cs.m_useDistance = 4f;
            cs.m_useAnimation = bench.m_useAnimation;
            cs.m_craftingSkill = bench.m_craftingSkill;
            cs.m_hasCraftTab = bench.m_hasCraftTab;
            cs.m_canRepair = bench.m_canRepair;
            cs.m_upgrader = bench.m_upgrader;
            cs.m_craftItemEffects = bench.m_craftItemEffects;
            cs.m_craftItemDoneEffects = bench.m_craftItemDoneEffects;
            cs.m_repairItemDoneEffects = bench.m_repairItemDoneEffects;
            cs.m_craftItemDoneFailEffects = bench.m_craftItemDoneFailEffects;
            g.SetActive(true);

            c.Station = g;
            c.Bench = cs;
        }

        private static bool _benchWarned;

        /// <summary>
        /// Скрип телеги громче и выше с ростом груза.
        /// </summary>
        private static void Creak(CartRef c, bool sacred)
        {
            // The factor comes from CartRules.Creak on total weight and is zero when the cart is
            // unconsecrated, creak is off or there is no inventory, which restores the base sound.
            // A factor of 1 gives 2.5 times the volume, max pitch +0.35 and min pitch +0.15.
            float creak = 0f;
            if (sacred && PluginConfig.CartCreak.Value && c.Vagon.m_container != null && c.Vagon.m_container.GetInventory() != null)
            {
                creak = CartRules.Creak(c.Vagon.m_container.GetInventory().GetTotalWeight());
            }

            c.Vagon.m_maxVol = c.BaseMaxVol * (1f + 1.5f * creak);
            c.Vagon.m_maxPitch = c.BaseMaxPitch + 0.35f * creak;
            c.Vagon.m_minPitch = c.BaseMinPitch + 0.15f * creak;
        }

        /// <summary>
        /// Опрокинутая телега сама встаёт на колёса, пролежав на боку достаточно долго.
        /// </summary>
        private static void SelfRight(CartRef c, ZDO zdo, bool attached)
        {
            Transform t = c.Vagon.transform;
            // An up.y below 0.25 means a tilt of more than about 75.5 degrees; anything more
            // upright resets the timer.
            if (t.up.y >= CartRules.FlippedUp)
            {
                c.Down = 0f;
                return;
            }

            // Counts only consecutive tipped owner passes, so 20 passes make 5 seconds.
            // CartRules.RightsItself decides using the config seconds, hitch state and whether the
            // container is open.
            c.Down += Step;
            bool inUse = c.Vagon.m_container != null && c.Vagon.m_container.IsInUse();
            if (!CartRules.RightsItself(c.Down, PluginConfig.CartSelfRightSeconds.Value, attached, inUse))
            {
                return;
            }

            c.Down = 0f;
            Vector3 pos = t.position;
            Vector3 forward = t.forward;
            forward.y = 0f;
            // Keeps the heading by flattening forward; when forward is nearly vertical, the
            // transform's yaw is used instead.
            float yaw = forward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(forward).eulerAngles.y : t.eulerAngles.y;
            float ground;
            // Finds the highest solid surface up to 10 m below a point 2 m above the cart, or
            // keeps the current height, then stands the cart 0.4 m above it, upright with the same
            // heading.
            float y = Floor(c, pos + Vector3.up * 2f, 10f, out ground) ? ground : pos.y;
            Put(c, new Vector3(pos.x, y + 0.4f, pos.z), Quaternion.Euler(0f, yaw, 0f));
            Mark(zdo, "flip");
        }

        /// <summary>
        /// The user and id pair forms the cart's ZDOID. "tag" writes the key only for a loaded cart
        /// that Sea.TryParseShipKey accepts. For "portal", any reply except "ok" ends the transit
        /// wait, and "trial" also marks a grumble. Other kinds are ignored.
        /// </summary>
        internal static void OnNote(ZRpc rpc, string kind, long user, int id, string text)
        {
            try
            {
                ZDOID uid = new ZDOID(user, (uint)id);
                if (kind == "tag")
                {
                    GameObject instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(uid) : null;
                    ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
                    long owner;
                    uint serial;
                    if (view == null || !view.IsValid() || view.GetZDO().GetPrefab() != CartWatch.CartHash
                        || !Sea.TryParseShipKey(text, out owner, out serial))
                    {
                        return;
                    }

                    // Ownership is claimed before the write so this client's value is the one that
                    // spreads.
                    view.ClaimOwnership();
                    view.GetZDO().Set(CartWatch.KeyHash, text);
                    return;
                }

                if (kind != "portal" || text == "ok")
                {
                    return;
                }

                CartRef c = Find(uid);
                if (c == null)
                {
                    return;
                }

                c.TransitUntil = 0f;
                if (text == "trial")
                {
                    Mark(c.View.GetZDO(), "trial");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Путь: освящённая телега, ответ сервера: " + e);
            }
        }

        /// <summary>
        /// Игрок вошёл в портал: запоминаем портал, место и время.
        /// </summary>
        internal static void PortalEntered(TeleportWorld portal, Player player)
        {
            // Only portal entries by the local player are remembered.
            if (portal == null || player == null || player != Player.m_localPlayer)
            {
                return;
            }

            ZNetView view = portal.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            _portal = view.GetZDO().m_uid;
            _portalPos = portal.transform.position;
            _portalAt = Time.time;
        }

        /// <summary>
        /// Игрок телепортировался: впряжённую освящённую телегу просим перенести следом.
        /// </summary>
        internal static void Teleported(Player player, Vector3 pos, Quaternion rot)
        {
            if (player == null || player != Player.m_localPlayer || _portalAt < 0f)
            {
                return;
            }

            bool recent = Time.time - _portalAt <= PortalMemorySeconds
                && Vector3.Distance(player.transform.position, _portalPos) <= PortalMemoryMeters;
            // Cleared whether or not the entry was recent, so one portal entry serves at most one
            // teleport.
            _portalAt = -1f;
            if (!recent || !ClientSide.Connected || Right == "" || !PluginConfig.CartPortal.Value)
            {
                return;
            }

            // Requests transit only for the first consecrated cart the local player owns and is
            // hitched to, then stops, so at most one cart follows per teleport. The request
            // carries the cart and portal keys, the destination, the yaw and the ZDO data
            // revision.
            foreach (CartRef c in Carts)
            {
                if (c.Vagon == null || c.View == null || !c.View.IsValid() || c.Key == "" || !Hitched(c, player))
                {
                    continue;
                }

                ZDO zdo = c.View.GetZDO();
                CartPortalRequest request = new CartPortalRequest
                {
                    Cart = Sea.ShipKey(zdo.m_uid.UserID, zdo.m_uid.ID),
                    Portal = Sea.ShipKey(_portal.UserID, _portal.ID),
                    X = pos.x, Y = pos.y, Z = pos.z, Yaw = rot.eulerAngles.y,
                    Revision = zdo.DataRevision
                };
                // Set before sending, so the cart neither self-rights nor picks up while waiting
                // for the reply.
                c.TransitUntil = Time.time + TransitSeconds;
                ClientSide.Request("cart-portal", request.Serialize());
                return;
            }
        }

        /// <summary>
        /// Any exception from the ownership or attachment check counts as not hitched.
        /// </summary>
        private static bool Hitched(CartRef c, Player player)
        {
            try
            {
                return c.View.IsOwner() && c.Vagon.IsAttached(player);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Телега, прибывшая через портал, заморожена, пока владелец не поставит её у выхода.
        /// </summary>
        private static bool Arrival(CartRef c, ZDO zdo, bool owner)
        {
            // Returns true while the cart should be treated as arriving. A zero stamp means no
            // arrival, and then only a Frozen hold is released, leaving any brake untouched.
            long at = zdo.GetLong(CartWatch.ArriveAtHash, 0L);
            if (at == 0L)
            {
                if (c.Hold == Hold.Frozen)
                {
                    SetHold(c, Hold.None);
                }

                return false;
            }

            SetHold(c, Hold.Frozen);
            Player player = Player.m_localPlayer;
            // Non-owners, or an owner with no local player, only keep the cart frozen.
            if (!owner || player == null)
            {
                return true;
            }

            // The owner waits while the stamp is at most 60 seconds old and the player is still
            // teleporting or the cart's area is not loaded.
            if (ZNet.instance.GetTimeSeconds() - at <= ArriveGiveUpSeconds
                && (player.IsTeleporting() || !ZNetScene.instance.IsAreaReady(c.Vagon.transform.position)))
            {
                return true;
            }

            // Without a stored exit the cart's own position is used, which always passes the
            // distance check.
            Vector3 exit = zdo.GetVec3(CartWatch.ArrivePosHash, c.Vagon.transform.position);
            if (Utils.DistanceXZ(exit, c.Vagon.transform.position) <= ArriveKeepMeters)
            {
                PutAtExit(c, exit, zdo.GetFloat(CartWatch.ArriveYawHash, 0f));
            }

            // Clearing the stamp ends the arrival for every client. A set toll flag is consumed
            // here and turned into a "toll" grumble.
            zdo.Set(CartWatch.ArriveAtHash, 0L);
            SetHold(c, Hold.None);
            if (zdo.GetBool(CartWatch.TolledHash, false))
            {
                zdo.Set(CartWatch.TolledHash, false);
                Mark(zdo, "toll");
            }

            return false;
        }

        /// <summary>
        /// Tries four offsets from CartExit.Offset around the exit, each with its own heading. A
        /// candidate needs a floor within 6.5 m below a point 2 m above it, no more than 2.5 m from
        /// exit.y minus 1; with exit.y at 10, the floor must lie between 6.5 and 11.5.
        /// </summary>
        private static void PutAtExit(CartRef c, Vector3 exit, float yaw)
        {
            bool held = false;
            Vector3 last = Vector3.zero;
            Quaternion lastRot = Quaternion.identity;

            for (int i = 0; i < CartExit.Count; i++)
            {
                float ox, oz, perp;
                CartExit.Offset(i, yaw, out ox, out oz, out perp);

                Vector3 pos = new Vector3(exit.x + ox, exit.y, exit.z + oz);
                float ground;
                if (!Floor(c, pos + Vector3.up * 2f, 6.5f, out ground) || Mathf.Abs(ground - (exit.y - 1f)) > 2.5f)
                {
                    continue;
                }

                Quaternion rot = Quaternion.Euler(0f, perp, 0f);
                // The cart rests 0.3 m above the floor, while the obstruction box is centred 1.2 m
                // up.
                Vector3 place = new Vector3(pos.x, ground + 0.3f, pos.z);

                if (!Blocked(c, new Vector3(pos.x, ground + 1.2f, pos.z), rot))
                {
                    Put(c, place, rot);
                    return;
                }

                if (!held)
                {
                    held = true;
                    last = place;
                    lastRot = rot;
                }
            }

            if (held)
            {
                // Во всех четырёх полно — ставим там, пусть и впритык: лучше у края, чем под землёй.
                Put(c, last, lastRot);
                return;
            }

            // No candidate had a floor, so the cart is dropped onto the surface under it, searched
            // 30 m down from 3 m above, with its rotation kept; if none is found, it is not moved.
            Vector3 here = c.Vagon.transform.position;
            float height;
            if (Floor(c, here + Vector3.up * 3f, 30f, out height))
            {
                Put(c, new Vector3(here.x, height + 0.3f, here.z), c.Vagon.transform.rotation);
            }
        }

        /// <summary>
        /// Solid mask for placement rays and boxes; unlike OnVehicle, it has no vehicle layer.
        /// </summary>
        private static int SolidMask
        {
            get
            {
                if (_solidMask == 0)
                {
                    _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                }

                return _solidMask;
            }
        }

        /// <summary>
        /// Any collider with an attached rigidbody, or one belonging to this cart, never counts as
        /// floor or obstruction.
        /// </summary>
        private static bool Foreign(CartRef c, Collider col)
        {
            return col != null && col.attachedRigidbody == null && !col.transform.IsChildOf(c.Vagon.transform);
        }

        /// <summary>
        /// RaycastAll results are not ordered, so the highest hit point is kept. Height is zero
        /// when the method returns false.
        /// </summary>
        private static bool Floor(CartRef c, Vector3 from, float depth, out float height)
        {
            height = 0f;
            bool found = false;
            RaycastHit[] hits = Physics.RaycastAll(from, Vector3.down, depth, SolidMask);
            for (int i = 0; i < hits.Length; i++)
            {
                if (!Foreign(c, hits[i].collider))
                {
                    continue;
                }

                if (!found || hits[i].point.y > height)
                {
                    height = hits[i].point.y;
                    found = true;
                }
            }

            return found;
        }

        private static bool Blocked(CartRef c, Vector3 center, Quaternion rot)
        {
            // Half-extents give a 1.8 by 1.0 by 3.2 m box turned to the candidate heading.
            int n = Physics.OverlapBoxNonAlloc(center, new Vector3(0.9f, 0.5f, 1.6f), Buffer, rot, SolidMask);
            for (int i = 0; i < n; i++)
            {
                if (Foreign(c, Buffer[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The transform is moved directly, non-kinematic bodies lose all velocity, and
        /// SyncTransforms lets later physics queries in the same pass see the new pose.
        /// </summary>
        private static void Put(CartRef c, Vector3 pos, Quaternion rot)
        {
            Transform t = c.Vagon.transform;
            t.position = pos;
            t.rotation = rot;

            foreach (Rigidbody body in c.Bodies)
            {
                if (body != null && !body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
            }

            Physics.SyncTransforms();
        }

        /// <summary>
        /// Seen drops an ItemDrop that several colliders report in one pass; it is cleared before
        /// and after each use.
        /// </summary>
        private static readonly HashSet<ItemDrop> Seen = new HashSet<ItemDrop>();
        /// <summary>
        /// The last portal the local player entered and its position, remembered alongside
        /// _portalAt.
        /// </summary>
        private static ZDOID _portal;
        private static Vector3 _portalPos;

        /// <summary>
        /// Телега сама подбирает лежащие рядом предметы в свой сундук.
        /// </summary>
        private static void Greedy(CartRef c)
        {
            float meters = PluginConfig.CartGreedyMeters.Value;
            // The negated test also rejects NaN. The throttle is set before the other checks, so a
            // blocked pass still waits a full second.
            if (!(meters > 0f) || Time.time < c.NextGreedy)
            {
                return;
            }

            c.NextGreedy = Time.time + GreedySeconds;
            Container box = c.Vagon.m_container;
            Player player = Player.m_localPlayer;
            // Nothing is picked up while the container is open or the player is teleporting.
            if (box == null || box.IsInUse() || player == null || player.IsTeleporting())
            {
                return;
            }

            Inventory inventory = box.GetInventory();
            if (inventory == null)
            {
                return;
            }

            if (_itemMask == 0)
            {
                _itemMask = LayerMask.GetMask("item");
            }

            // Drops owned by the server peer are skipped; with no server peer, this check is off.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            long serverId = server != null ? server.m_uid : 0L;
            Vector3 center = c.Vagon.transform.position + Vector3.up * 0.8f;
            // The sphere is centred 0.8 m above the cart. The item's own position is checked again
            // later because a collider can overlap while the item's centre lies farther away.
            int n = Physics.OverlapSphereNonAlloc(center, meters, Buffer, _itemMask);
            Seen.Clear();
            // Only stored items count towards the limit of eight, so rejected drops do not use up
            // the pass.
            for (int taken = 0, i = 0; i < n && taken < GreedyPerPass; i++)
            {
                Rigidbody body = Buffer[i] != null ? Buffer[i].attachedRigidbody : null;
                ItemDrop item = body != null ? body.GetComponent<ItemDrop>() : null;
                if (item == null || !Seen.Add(item))
                {
                    continue;
                }

                ZNetView view = item.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !item.m_autoPickup || item.IsPiece() || item.m_itemData == null
                    || item.m_itemData.m_shared.m_questItem || Vector3.Distance(item.transform.position, center) > meters)
                {
                    continue;
                }

                if (serverId != 0L && view.GetZDO().GetOwner() == serverId)
                {
                    continue;
                }

                // A drop that cannot be picked up yet gets an ownership request, so a later pass
                // may take it.
                if (!item.CanPickup(true))
                {
                    item.RequestOwn();
                    continue;
                }

                if (item.InTar())
                {
                    continue;
                }

                // The drop is destroyed only after AddItem succeeds, so a full container leaves it
                // on the ground.
                item.Load();
                if (inventory.CanAddItem(item.m_itemData, -1) && inventory.AddItem(item.m_itemData))
                {
                    ZNetScene.instance.Destroy(item.gameObject);
                    taken++;
                }
            }

            Seen.Clear();
        }

        /// <summary>
        /// Пересчитывает груз и ворчит о его перемене.
        /// </summary>
        private static void Load(CartRef c, ZDO zdo, bool speak)
        {
            Inventory inventory = c.Vagon.m_container != null ? c.Vagon.m_container.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }

            // The teleport test comes first, so a non-teleportable item counts as ore even if its
            // name would match stone.
            int ore = 0;
            int stone = 0;
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                total += item.m_stack;
                if (!item.m_shared.m_teleportable)
                {
                    ore += item.m_stack;
                }
                else if (item.m_dropPrefab != null && CartGrumbles.IsStone(item.m_dropPrefab.name))
                {
                    stone += item.m_stack;
                }
            }

            // A change is judged only against an earlier count. CartGrumbles.OnLoad compares the
            // old and new counts and returns a grumble kind or an empty string.
            if (c.Counted && speak)
            {
                string kind = CartGrumbles.OnLoad(c.Ore, ore, c.Stone, stone, c.Total, total);
                if (kind != "")
                {
                    Mark(zdo, kind);
                }
            }

            // Counts are always stored, so the next comparison is against this pass.
            c.Ore = ore;
            c.Stone = stone;
            c.Total = total;
            c.Counted = true;
        }

        private static void Mark(ZDO zdo, string kind)
        {
            // Only the owner writes grumbles, and CartGrumbles.Allowed rules on the kind, the
            // current time, the last stamp and the config seconds.
            if (!zdo.IsOwner())
            {
                return;
            }

            double now = ZNet.instance.GetTimeSeconds();
            if (!CartGrumbles.Allowed(kind, now, zdo.GetLong(CartWatch.SayAtHash, 0L), PluginConfig.CartGrumbleSeconds.Value))
            {
                return;
            }

            zdo.Set(CartWatch.SayKindHash, kind);
            // 0 значит «не было».
            zdo.Set(CartWatch.SayAtHash, Math.Max(1L, (long)now));
        }

        /// <summary>
        /// Показывает над телегой её последнюю реплику, один раз на каждую.
        /// </summary>
        private static void Say(CartRef c, ZDO zdo, string right)
        {
            // Each stamp is shown once per client. Nothing is shown when chat is missing,
            // grumbling is off (zero, negative or NaN), or CartGrumbles.Visible rejects the
            // stamp's age.
            long at = zdo.GetLong(CartWatch.SayAtHash, 0L);
            if (at == c.ShownAt || Chat.instance == null || !(PluginConfig.CartGrumbleSeconds.Value > 0f)
                || !CartGrumbles.Visible(ZNet.instance.GetTimeSeconds(), at))
            {
                return;
            }

            // Recorded before the line is chosen, so a stamp that yields an empty line is not
            // retried.
            c.ShownAt = at;
            string text = PluginConfig.CartGrumbles.Value;
            if (_phrases == null || text != _phrasesText)
            {
                _phrasesText = text;
                _phrases = CartGrumbles.Parse(text, null);
            }

            // CartGrumbles.Pick gets the kind, the cart's key and the stamp; the line appears 2.2
            // m above the cart with the Right name as speaker.
            string line = CartGrumbles.Pick(_phrases, zdo.GetString(CartWatch.SayKindHash, ""), c.Key, at);
            if (line != "")
            {
                Chat.instance.SetNpcText(c.Vagon.gameObject, Vector3.up * 2.2f, CartGrumbles.CullMeters, CartGrumbles.ShowSeconds, right, line, false);
            }
        }

        /// <summary>
        /// Просит сервер освятить впряжённую или ближайшую телегу.
        /// </summary>
        internal static void Consecrate()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ClientSide.Connected)
            {
                return;
            }

            // A cart the player is hitched to wins at once. Otherwise the nearest within 5 m is
            // chosen, and a later cart at exactly the same distance replaces an earlier one.
            CartRef near = null;
            float best = ConsecrateMeters;
            foreach (CartRef c in Carts)
            {
                if (c.Vagon == null || c.View == null || !c.View.IsValid())
                {
                    continue;
                }

                if (Hitched(c, player))
                {
                    near = c;
                    break;
                }

                float dist = Vector3.Distance(c.Vagon.transform.position, player.transform.position);
                if (dist <= best)
                {
                    best = dist;
                    near = c;
                }
            }

            if (near == null)
            {
                player.Message(MessageHud.MessageType.Center, "Встаньте рядом с телегой или впрягитесь в неё.");
                return;
            }

            // Only the request is sent; a consecrated key arrives later through OnNote's "tag"
            // kind.
            ZDOID uid = near.View.GetZDO().m_uid;
            ClientSide.Request("cart-consecrate", Sea.ShipKey(uid.UserID, uid.ID));
        }
    }
}
