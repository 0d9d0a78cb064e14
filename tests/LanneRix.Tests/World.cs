using System.IO;
using LanneRix.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanneRix.Tests
{
    /// <summary>
    /// The plugin started once per test run by the example's own start. The plugin's state is static, as in
    /// the game, so every test shares this server and client.
    /// </summary>
    internal static class World
    {
        public const string PlayerName = Program.PlayerName;
        private static GameSession _session;
        private static GameSession.Side _client;

        public static GameSession Session { get { Start(); return _session; } }
        public static GameSession.Side Client { get { Start(); return _client; } }

        private static void Start()
        {
            if (_session != null) return;
            _session = Program.Start(Path.Combine(Path.GetTempPath(), "LanneRix.Tests." + System.Environment.ProcessId), out _client);
            _session.Run(2f);
        }

        private static GameSession.Side _focus;

        /// <summary>
        /// Makes the plugin's client half serve the given client (it serves the one that connected last, as a
        /// game process serves its one player): reconnects it when needed and waits for its profile.
        /// </summary>
        public static void Use(GameSession.Side client)
        {
            _focus = client;
            Session.Enter(client);
            if (!ClientSide.Connected)
            {
                Session.Reconnect(client);
                Run(6f);
            }
            // Another client's profile may have been the last to arrive in this one process.
            if (ClientSide.Profile == null || ClientSide.Profile.Name != client.Name)
            {
                ClientSide.Request("profile");
                Run(0.5f);
            }
        }

        /// <summary>A new player logs in and is served by the plugin's client half, once the server's scan (5 s) has bound its profile.</summary>
        public static GameSession.Side Join(string name, long id, UnityEngine.Vector3 at)
        {
            var side = Session.Connect(name, "Steam_" + id, id, at);
            Use(side);
            Run(6f);
            return side;
        }

        /// <summary>An admin line for the admin channel, run by the server's next frames; returns the reply.</summary>
        public static string Admin(string line, string admin = "admin", string adminId = "")
        {
            string reply = null;
            Elralix.Admin.AdminChannel.Submit(line, admin, adminId, r => reply = r);
            Run(0.5f);
            return reply;
        }

        /// <summary>Runs frames, then leaves the process on the side of the client in use.</summary>
        public static void Run(float seconds)
        {
            Session.Run(seconds);
            Session.Enter(_focus ?? Client);
        }
    }
}
