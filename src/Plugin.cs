/*
 * Loads the mod and drives its per-frame work. Awake binds config, registers cape and sail runes
 * only outside batch mode (refreshing them after Jotunn config sync), registers the seal item and
 * rune effect, applies the assembly's Harmony patches, then sets up ping logging, the "path" admin
 * channel, the forge-bonus export and the deed-bus subscription. Update runs client ticks outside
 * batch mode and server ticks while ServerSide.Active; OnDestroy saves server state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Sansara.Admin;
using Sansara.Deeds;
using Sansara.Pings;
using System;
using UnityEngine;

namespace LanneRix {
    /// <summary>
    /// Точка входа модуля «Путь»: настройки, руны, предметы, патчи, каналы
    /// пингов и управления, экспорт бонуса кузницы и подписка на шину подвигов.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "sansara.Path";
        public const string Name = "LanneRix";
        public const string Version = "0.9.6";

        /// <summary>Ключ данных AppDomain, под которым публикуется бонус кузницы
        /// (<c>Func&lt;string, float&gt;</c>).</summary>
        public const string ForgeBonusKey = "sansara.Path.forgeBonus.v1";

        internal static ManualLogSource Log;
        internal static ConfigFile ConfigFile;

        private void Awake() {
            Log = Logger;
            ConfigFile = Config;
            PluginConfig.Bind(Config);

            // Batch mode means a headless process, so rune registration and the config-sync
            // refresh happen only on instances with graphics.
            if (!Application.isBatchMode) {
                CapeRunes.Register();
                SailRunes.Register();
                SynchronizationManager.OnConfigurationSynchronized += (_, e) => {
                    CapeRunes.OnConfigSynced();
                    SailRunes.OnConfigSynced();
                };
            }
            SealItem.Register();
            RunesEffect.Register();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            // Боковой канал пингов.
            PingSender.Log = Log;
            PingTextPatch.Log = Log;
            PingTextPatch.Ensure();

            // Боковой канал управления.
            AdminChannel.Register("path", PathAdmin.Verbs, PathAdmin.Handle, Log);

            // Экспорт бонуса кузницы через данные AppDomain под ключом ForgeBonusKey.
            System.AppDomain.CurrentDomain.SetData(ForgeBonusKey,
                (Func<string, float>)ClientSide.ForgeBonus);

            // Подписка на шину подвигов.
            if (!DeedBus.Subscribe(Guid, ServerSide.OnDeed)) {
                Log.LogError("Путь: не удалось подписаться на шину подвигов (DeedBus).");
            }

            Log.LogInfo($"LanneRix {Version} loaded: {PluginConfig.Describe()}");
        }

        private void Update() {
            // One try covers every step, so an exception skips the remaining steps for that frame
            // only; the next frame runs them again.
            try {
                if (!Application.isBatchMode) {
                    PathWindow.Update();
                    ClientSide.Tick();
                    CapeRunes.Tick();
                    SailRunes.Tick();
                }
                // This check does not depend on batch mode, so a graphical instance with
                // ServerSide.Active runs both blocks.
                if (ServerSide.Active) {
                    AdminChannel.Tick();
                    AdminChannel.CheckFile(Guid, "Путь", PathAdmin.Handle);
                    ServerSide.Tick();
                }
            } catch (Exception ex) {
                Log.LogError("Путь: tick: " + ex);
            }
        }

        /// <summary>
        /// Runs unconditionally on unload, whether or not the server side was active.
        /// </summary>
        private void OnDestroy() { ServerSide.SaveNow(); }
    }
}
