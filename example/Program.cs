// The start: does BepInEx's and the game's part and runs the plugin on a dedicated server and one client.
using System.IO;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace LanneRix.Example
{
    public static class Program
    {
        public const string PlayerName = "Бьорн";

        /// <summary>Starts the plugin in a fresh config folder and logs one player in; returns the session.</summary>
        public static GameSession Start(string root, out GameSession.Side client)
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Paths.BepInExRootPath = root;
            Directory.CreateDirectory(Paths.ConfigPath);
            // BepInEx creates the plugin component in the client's process (its Awake runs now).
            Application.isBatchMode = false;
            var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The game loads its prefabs; Jotunn tells the mods.
            GamePrefabs.Create();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // A dedicated server starts, a player logs in, and Jotunn syncs the server's config.
            var session = new GameSession("Мидгард", plugin);
            client = session.Connect(PlayerName, "Steam_76561198000000001", 76561198000000001L, new Vector3(10f, 30f, 10f));
            SynchronizationManager.RaiseConfigurationSynchronized();
            return session;
        }

        public static void Main(string[] args)
        {
            var session = Start(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "LanneRix.Example"), out var client);
            session.Run(8f);

            session.Enter(session.Server);
            System.Console.WriteLine($"Сервер: выделенный, сторона сервера активна: {(ServerSide.Active ? "да" : "нет")}.");
            session.Enter(client);
            System.Console.WriteLine($"Клиент «{client.Name}»: подключён к серверу: {(ClientSide.Connected ? "да" : "нет")}.");
            var profile = ClientSide.Profile;
            System.Console.WriteLine(profile == null
                ? "Профиль не пришёл."
                : $"Профиль с сервера: {profile.Name}, ремесло {LanneRix.Core.Crafts.Name(profile.Craft)}, слава {profile.Renown}.");
        }
    }
}
