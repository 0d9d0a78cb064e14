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

        /// <summary>Runs frames, then leaves the process on the client's side.</summary>
        public static void Run(float seconds)
        {
            Session.Run(seconds);
            Session.Enter(Client);
        }
    }
}
