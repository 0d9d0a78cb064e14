/*
 * Entry point of the mod: Awake binds config, registers items, effects, Harmony patches, an admin
 * channel and a deed-bus subscription, and Update drives the per-frame ticks. Client pieces such
 * as the window and runes are registered and ticked only outside batch mode, and server pieces
 * only while ServerSide.Active is true, so a listen host runs both. OnDestroy calls
 * ServerSide.SaveNow on unload.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Elralix.Admin;
using UnityEngine;

namespace LanneRix
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elralix.Path";
        public const string Name = "LanneRix";
        public const string Version = "0.9.5";

        /// <summary>
        /// Awake stores ClientSide.ForgeBonus under this key in AppDomain data, so any code in the
        /// process can fetch it with AppDomain.GetData and cast it to Func&lt;string, float&gt;.
        /// </summary>
        public const string ForgeBonusKey = "elralix.Path.forgeBonus.v1";

        internal static ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigFile ConfigFile;

        private void Awake()
        {
            Log = Logger;
            ConfigFile = Config;
            PluginConfig.Bind(Config);
            // isBatchMode is true in headless runs, where the rune setup and its config-sync
            // handler are skipped.
            if (!Application.isBatchMode)
            {
                CapeRunes.Register();
                SailRunes.Register();
                SynchronizationManager.OnConfigurationSynchronized += (_, _) => { CapeRunes.OnConfigSynced(); SailRunes.OnConfigSynced(); };
            }
            SealItem.Register();
            RunesEffect.Register();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            AdminChannel.Register("path", PathAdmin.Verbs, PathAdmin.Handle, Log);
            AppDomain.CurrentDomain.SetData(ForgeBonusKey, new Func<string, float>(ClientSide.ForgeBonus));
            // Subscribe reports failure by returning false; loading continues and only an error is
            // logged.
            if (!Elralix.Deeds.DeedBus.Subscribe(Guid, ServerSide.OnDeed))
                Log.LogError("Путь: не удалось подписаться на шину подвигов (DeedBus).");
            Log.LogInfo($"LanneRix {Version} loaded: {PluginConfig.Describe()}");
        }

        private void Update()
        {
            // An exception is logged and ends this frame's tick, and the next frame starts again
            // from the top.
            try
            {
                if (!Application.isBatchMode)
                {
                    PathWindow.Update();
                    ClientSide.Tick();
                    CapeRunes.Tick();
                    SailRunes.Tick();
                }
                if (ServerSide.Active)
                {
                    AdminChannel.Tick();
                    AdminChannel.CheckFile(Guid, "Путь", PathAdmin.Handle);
                    ServerSide.Tick();
                }
            }
            catch (Exception ex) { Log.LogError("Путь: tick: " + ex); }
        }

        private void OnDestroy()
        {
            ServerSide.SaveNow();   // не потерять последние подвиги при выгрузке модов
        }
    }
}
