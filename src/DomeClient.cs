/*
 * Marks a nearby shield generator as the player's through a server round trip, and keeps a flag
 * saying whether the local player stands inside their own marked dome. Consecrate picks a
 * generator within eight meters, remembers its ZDOID with a ten-second deadline and sends the
 * request. OnNote checks the server's tag note, claims the generator's ZDO when it answers the
 * pending request, and writes the key and reward strings onto it. Tick recomputes Inside at most
 * every half second, and OnNote resets that timer so the next Tick rechecks at once. Only
 * generators whose ZDO prefab equals DomeWatch.PrefabHash are considered.
 */
using BepInEx.Logging;
using HarmonyLib;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix
{
    internal static class DomeClient
    {
        private const float ConsecrateMeters = 8f;
        private const float CheckSeconds = 0.5f;
        /// <summary>
        /// The answer window uses Time.realtimeSinceStartup, while the check interval uses
        /// Time.time.
        /// </summary>
        private const float ConsecrateAnswerSeconds = 10f;

        private static float _nextCheck;
        private static ZDOID _consecrating = ZDOID.None;
        private static float _consecratingUntil;

        /// <summary>
        /// Inside is false when Compute throws, when there is no player or connection, or when the
        /// profile does not report a known, taken dome with a key.
        /// </summary>
        internal static bool Inside { get; private set; }

        internal static void Consecrate()
        {
            var player = Player.m_localPlayer;
            if (player == null || !ClientSide.Connected)
                return;
            ZNetView target = null;
            var mine = false;
            var distance = float.MaxValue;
            var instances = Instances();
            // A null instance list is treated as empty.
            for (var i = 0; instances != null && i < instances.Count; i++)
            {
                var view = View(instances[i]);
                if (view == null)
                    continue;
                var d = Vector3.Distance(instances[i].transform.position, player.transform.position);
                if (d > ConsecrateMeters)
                    continue;
                // own is true when the generator's creator id equals this player's id.
                var own = view.GetZDO().GetLong(ZDOVars.s_creator, 0L) == player.GetPlayerID();
                // The first candidate is taken, the player's own generator replaces a foreign one,
                // and among equals the nearer one wins. Example: a foreign generator at 3 m and
                // the player's own at 7 m gives the one at 7 m.
                if (target == null || (own && !mine) || (own == mine && d < distance))
                {
                    target = view;
                    mine = own;
                    distance = d;
                }
            }
            if (target == null)
            {
                player.Message(MessageHud.MessageType.Center, Dome.NotGenerator());
                return;
            }
            // Only the latest request is remembered; calling again replaces the pending key and
            // deadline.
            var key = target.GetZDO().m_uid;
            _consecrating = key;
            _consecratingUntil = Time.realtimeSinceStartup + ConsecrateAnswerSeconds;
            ClientSide.Request("dome-consecrate", Sea.ShipKey(key.UserID, key.ID));
        }

        internal static void OnNote(ZRpc rpc, string kind, long user, int id, string text)
        {
            try
            {
                if (kind != "tag")
                    return;
                // The note is split at the first tab into a key and a reward. With no tab the
                // reward is empty, and Dome.OwnMark still has to accept it.
                var cut = (text ?? "").Split(new[] { '\t' }, 2);
                var reward = cut.Length > 1 ? cut[1] : "";
                var settings = PathHelp.Settings();
                if (!Sea.TryParseShipKey(cut[0], out long _, out uint _) || !Dome.OwnMark(settings, reward))
                {
                    Plugin.Log.LogWarning("Путь: купол Келла — непонятная метка от сервера «" + text + "», пропущено");
                    return;
                }
                // The generator is located by the user and id arguments, not by the parsed key.
                var key = new ZDOID(user, (uint)id);
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(key) : null;
                var generator = go != null ? View(go.GetComponent<ShieldGenerator>()) : null;
                if (generator == null)
                    return;
                var zdo = generator.GetZDO();
                // The reward already stored on the generator, empty when absent, must also pass
                // OwnMark.
                if (!Dome.OwnMark(settings, zdo.GetString(DomeWatch.RewardKeyHash, "")))
                {
                    Plugin.Log.LogWarning(string.Format("Путь: купол Келла — на генераторе {0}:{1} другая награда, метка не записана", user, id));
                    return;
                }
                // An answer to the pending request within ten seconds claims the ZDO so this
                // client can write to it. Any other note is written only if this client already
                // owns the ZDO.
                if (key == _consecrating && Time.realtimeSinceStartup <= _consecratingUntil)
                {
                    _consecrating = ZDOID.None;
                    generator.ClaimOwnership();
                }
                else if (!generator.IsOwner())
                {
                    Plugin.Log.LogInfo(string.Format("Путь: купол Келла — генератор {0}:{1} не наш (ZDO у другого клиента), метка не записана", user, id));
                    return;
                }
                zdo.Set(DomeWatch.KeyHash, cut[0]);
                zdo.Set(DomeWatch.RewardKeyHash, reward);
                // Setting the timer to zero forces the next Tick to recompute Inside.
                _nextCheck = 0f;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Путь: купол Келла, ответ сервера: " + e);
            }
        }

        internal static void Tick()
        {
            if (Time.time < _nextCheck)
                return;
            // The next check time is set before computing, so a throwing Compute is retried only
            // after the interval.
            _nextCheck = Time.time + CheckSeconds;
            try
            {
                Inside = Compute();
            }
            catch (System.Exception e)
            {
                Inside = false;
                Plugin.Log.LogError("Путь: купол Келла, проверка «под своим куполом»: " + e);
            }
        }

        private static bool Compute()
        {
            var player = Player.m_localPlayer;
            var profile = ClientSide.Profile;
            if (player == null || !ClientSide.Connected || profile == null || !profile.DomeKnown
                || !profile.DomeTaken || string.IsNullOrEmpty(profile.DomeKey))
                return false;
            // Null configured rewards are treated as empty, and surrounding whitespace is trimmed.
            var reward = (PluginConfig.DomeReward.Value ?? "").Trim();
            var plusReward = (PluginConfig.DomePlusReward.Value ?? "").Trim();
            var instances = Instances();
            for (var i = 0; instances != null && i < instances.Count; i++)
            {
                var generator = instances[i];
                var view = View(generator);
                if (view == null || generator.m_shieldDome == null)
                    continue;
                var zdo = view.GetZDO();
                // The first generator whose key equals the profile's DomeKey decides the result,
                // and the rest are not examined.
                if (zdo.GetString(DomeWatch.KeyHash, "") != profile.DomeKey)
                    continue;
                var stored = zdo.GetString(DomeWatch.RewardKeyHash, "");
                // A matching generator with an empty reward, or one equal to neither configured
                // reward, gives false.
                if (stored == "" || (stored != reward && stored != plusReward))
                    return false;
                if (generator.GetFuelRatio() <= 0f)
                    return false;
                // DomeRules.Inside compares the distance from the dome object to the player with
                // the generator's m_radius.
                return DomeRules.Inside(Vector3.Distance(generator.m_shieldDome.transform.position, player.transform.position),
                    Radius(generator));
            }
            return false;
        }

        private static ZNetView View(ShieldGenerator g)
        {
            if (g == null)
                return null;
            var view = g.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetPrefab() == DomeWatch.PrefabHash ? view : null;
        }

        /// <summary>
        /// Gives access to ShieldGenerator's private static m_instances list; Instances() returns
        /// that list itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<System.Collections.Generic.List<ShieldGenerator>> Instances
            = AccessTools.StaticFieldRefAccess<System.Collections.Generic.List<ShieldGenerator>>(
                AccessTools.Field(typeof(ShieldGenerator), "m_instances"));

        /// <summary>
        /// Radius(generator) reads the private m_radius field of that generator.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> Radius
            = AccessTools.FieldRefAccess<ShieldGenerator, float>("m_radius");
    }
}
