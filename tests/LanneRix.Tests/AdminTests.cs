/*
 * Drives the plugin end to end inside the test World harness. A player joins, and admin lines,
 * deed-bus events, config reloads and save files act on the server half (ServerSide). The client
 * half and its HUD messages then show the outcome. Each test runs the world clock with World.Run
 * so timed saves and reward passes happen. Each test ends with World.Use(World.Client) so the next
 * test starts from the client side. Shared helpers edit private ServerSide fields by reflection to
 * simulate a restart and send OnDestroy to the plugin to force its final save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Elralix.Admin;
using Elralix.Chronicle;
using Elralix.Deeds;
using EventRewards;
using LanneRix.Core;
using TMPro;
using UnityEngine;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The server's admin verbs, deeds and sagas from other mods, saga rewards, build unlocks, settings and files.</summary>
    public class AdminTests
    {
        /// <summary>
        /// The admin's display name, which the log line for each admin verb must contain.
        /// </summary>
        private const string AdminName = "Один";

        /// <summary>
        /// Runs one admin line as this admin with a fixed platform id and returns the text reply.
        /// </summary>
        private static string Admin(string line) => World.Admin(line, AdminName, "Steam_76561198000000099");

        /// <summary>A new player logs in; the plugin's client half serves them until World.Use(World.Client).</summary>
        private static GameSession.Side Join(string name, long id) => World.Join(name, id, new Vector3(20f, 30f, 20f));

        /// <summary>
        /// Builds the profile key the same way the server does, from "Steam_" plus the numeric id
        /// and the character name.
        /// </summary>
        private static string KeyOf(long id, string name) => Profile.KeyOf("Steam_" + id, name);

        /// <summary>
        /// True if the given side's message HUD has shown this exact text at any time.
        /// </summary>
        private static bool Shown(GameSession.Side side, string text) => side.MessageHud.m_shown.Any(m => m.m_text == text);

        [Fact]
        public void EveryVerbAnswersThroughTheChannelAndTheCommandFile()
        {
            const long id = 76561198000000701L;
            var ulf = Join("Ульф Рыжий", id);
            try
            {
                // Every listed verb, given only a player name, must answer with something other
                // than the unknown-command text or an error.
                foreach (string verb in PathAdmin.Verbs)
                {
                    string reply = Admin("path " + verb + " Ульф Рыжий");
                    Assert.False(string.IsNullOrEmpty(reply), verb);
                    Assert.DoesNotContain("неизвестная команда", reply);
                    Assert.False(reply.StartsWith("ошибка"), verb + ": " + reply);
                }

                string raft = Admin("path raft Ульф Рыжий +500");

                Assert.StartsWith("Ульф Рыжий: ", raft);
                Assert.Equal(500L, ClientSide.Profile.RaftMeters);
                Assert.Contains(Plugin.Log.Lines, l => l.EndsWith("Путь: " + AdminName + ": raft " + KeyOf(id, "Ульф Рыжий") + " +500"));
                // An unknown verb gets a reply listing every verb in PathAdmin.Verbs order.
                Assert.Contains("команды: " + string.Join(", ", PathAdmin.Verbs), Admin("path fly Ульф"));

                // The file channel: a command written to the command file is picked up while the
                // world runs. The reply is written to the reply file, so that file is deleted
                // first to detect a fresh answer.
                string commands = AdminChannel.CommandFile(Plugin.Guid), replies = AdminChannel.ReplyFile(Plugin.Guid);
                File.Delete(replies);
                File.WriteAllText(commands, "info " + KeyOf(id, "Ульф Рыжий") + "\n");
                // Polls up to 30 times, sleeping 100 ms and running the world 0.1 s each time,
                // until the reply file appears.
                for (int i = 0; i < 30 && !File.Exists(replies); i++) { Thread.Sleep(100); World.Run(0.1f); }

                string file = File.ReadAllText(replies);
                Assert.Contains("> info " + KeyOf(id, "Ульф Рыжий") + "\n", file);
                Assert.Contains("Ульф Рыжий (" + KeyOf(id, "Ульф Рыжий") + ")", file);
                // The reply echoes the command after "> ", and the command file is removed once it
                // has been consumed.
                Assert.False(File.Exists(commands));
            }
            finally { World.Use(World.Client); }
        }

        [Fact]
        public void DeedsFromOtherModsWaitForThePlayerThenFillTheSagaAndGiveTheSeal()
        {
            const long id = 76561198000000702L;
            World.Session.Enter(World.Session.Server);
            // The deeds are published for a player id that has no profile yet. A non-zero return
            // from each Publish call and five pending entries show they are held for that id.
            foreach (string kind in new[] { "hunt", "trial", "treasure", "order", "raid" })
                Assert.NotEqual(0, DeedBus.Publish(kind, "mod:" + kind, 2, "victory", new[] { id }, new[] { "Сигрид" }, null));
            Assert.Equal(5, ServerSide.State.Pending.Count(d => d.PlayerId == id));

            var sigrid = Join("Сигрид", id);
            try
            {
                Profile p = ServerSide.State.Profiles[KeyOf(id, "Сигрид")];
                Assert.Equal(id, p.PlayerId);
                // Mask 31 sets all five bits, one for each published kind, and Awarded 2 marks a
                // full saga. The client's profile copy and the HUD messages must agree with the
                // server.
                Assert.Equal((31, 2), (p.Sagas[2].Mask, p.Sagas[2].Awarded));
                Assert.Contains(ClientSide.Profile.BiomeSagas, b => b.Tier == 2 && b.Mask == 31 && b.Awarded == 2);
                Assert.True(ClientSide.Profile.Renown > 0);
                Assert.Equal(p.Renown, ClientSide.Profile.Renown);
                Assert.True(Shown(World.Client, PathTexts.SagaPassed("Сигрид", 2)) && Shown(World.Client, PathTexts.SagaFull("Сигрид", 2)));
                string chronicle = File.ReadAllText(ChronicleFile.PathFor(Paths.ConfigPath, "Мидгард"));
                Assert.Contains("\"kind\":\"saga\",\"id\":\"BlackForest\",\"result\":\"full\",\"players\":[{\"id\":" + id + ",\"name\":\"Сигрид\"}]", chronicle);
                // Exactly one inventory item carries a seal key. Its tier in custom data is 2, and
                // the server marks that seal as delivered.
                var seal = sigrid.LocalPlayer.GetInventory().GetAllItems().Single(i => ItemKeys.GetSeal(i.m_customData) != "");
                Assert.Equal("2", seal.m_customData["elralix.Path.sealTier"]);
                Assert.True(ServerSide.State.Seals[ItemKeys.GetSeal(seal.m_customData)].Delivered);
            }
            finally { World.Use(World.Client); }
        }

        [Fact]
        public void AFullSagaQueuesItsRewardsOnce_AndRetryGivesTheFailedOne()
        {
            const long id = 76561198000000703L;
            string before = PluginConfig.SagaFullRewards.Value;
            // Only swamp_axe exists in the reward catalog, so the full tier-3 saga can queue the
            // axe but not the cloak. The old config value is restored in finally.
            PluginConfig.SagaFullRewards.Value = "3:swamp_axe+swamp_cloak";
            ServerCatalog.Current.Declare("swamp_axe", "Болотный топор");
            var gunnar = Join("Гейрмунд", id);
            try
            {
                foreach (string kind in new[] { "hunt", "trial", "treasure", "order", "raid" })
                    Admin("path deed Гейрмунд " + kind + " 3");
                World.Run(6f);

                // After 6 s the axe alone is queued, with the reason "path:saga:3:swamp_axe". The
                // cloak failure is logged as an unknown reward.
                Assert.Single(ExternalRewards.Queued, q => q.PlayerId == id);
                Assert.Contains(ExternalRewards.Queued, q => q.PlayerId == id && q.RewardId == "swamp_axe" && q.Reason == "path:saga:3:swamp_axe");
                Assert.True(Shown(gunnar, SagaRewards.Queued(3, "Болотный топор")));
                Assert.Contains(Plugin.Log.Lines, l => l.Contains("swamp_cloak") && l.Contains("не поставлена: неизвестная награда"));
                string key = KeyOf(id, "Гейрмунд");
                Assert.Contains("given\t" + key + "\t3\tswamp_axe\t", File.ReadAllText(ServerSide.LedgerPath));
                Assert.Contains("(журнал " + Path.GetFileName(ServerSide.LedgerPath) + ")", PluginConfig.SagaFullRewards.Description.Description);

                ServerCatalog.Current.Declare("swamp_cloak", "Болотный плащ");
                // Declaring the cloak is not enough. The failed attempt is remembered, so the next
                // pass skips it until the retry verb clears the remembered failures.
                World.Run(6f);
                Assert.DoesNotContain(ExternalRewards.Queued, q => q.PlayerId == id && q.RewardId == "swamp_cloak");
                Assert.StartsWith("неудачные попытки забыты", Admin("path sagarewards retry"));
                World.Run(6f);

                Assert.Equal(new[] { "swamp_axe", "swamp_cloak" }, ExternalRewards.Queued.Where(q => q.PlayerId == id).Select(q => q.RewardId));
                Assert.True(Shown(gunnar, SagaRewards.Queued(3, "Болотный плащ")));
                string ledger = File.ReadAllText(ServerSide.LedgerPath);
                // The ledger file ends with two given lines for this key and tier, one for each
                // reward.
                Assert.Equal(2, ledger.Split('\n').Count(l => l.StartsWith("given\t" + key + "\t3\t")));
            }
            finally
            {
                PluginConfig.SagaFullRewards.Value = before;
                World.Use(World.Client);
            }
        }

        [Fact]
        public void ALockedPieceOpensWhenItsSagaIsPassed()
        {
            var torvald = Join("Торвальд", 76561198000000704L);
            try
            {
                Player player = torvald.LocalPlayer;
                player.GetInventory().AddItem("Stone", 20, 1, 0, 0L, "");
                Piece piece = ZNetScene.instance.GetPrefab("sansara_runestone_hearth").GetComponent<Piece>();
                torvald.Hud.m_pieceDescription = new GameObject("desc").AddComponent<TextMeshProUGUI>();
                string lockText = PathTexts.BuildLocked(BuildUnlocks.Find(ClientSide.Profile.Unlocks, "sansara_runestone_hearth"));

                // Before the saga is passed, the requirement check and placement fail, and the HUD
                // shows the lock text.
                Assert.False(player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
                Assert.False(player.TryPlacePiece(piece));
                Assert.Equal(lockText, torvald.MessageHud.m_shown.Last().m_text);
                player.m_selectedPiece = piece;
                // The generic missing-requirement message, sent with the locked piece selected, is
                // replaced by the same lock text.
                player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                Assert.Equal(lockText, torvald.MessageHud.m_shown.Last().m_text);
                torvald.Hud.SetupPieceInfo(piece);
                Assert.EndsWith("<color=#ffb347>" + lockText + "</color>", torvald.Hud.m_pieceDescription.text);

                // Three deeds at tier 2 are enough to open this piece. The HUD announces it by the
                // piece's display name.
                foreach (string kind in new[] { "hunt", "trial", "treasure" })
                    Admin("path deed Торвальд " + kind + " 2");

                Assert.Contains(torvald.MessageHud.m_shown, m => m.m_text.EndsWith("в молоте открыта постройка «" + ClientSide.PieceName("sansara_runestone_hearth") + "»"));
                Assert.True(player.TryPlacePiece(piece));
                // The player started with 20 Stone and 10 remain, so the placement consumed 10.
                Assert.Equal(10, player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }
            finally { World.Use(World.Client); }
        }

        /// <summary>
        /// Collects every public static ConfigEntryBase on PluginConfig, plus the entries held in
        /// each HuntKindConfig of HuntKinds. An entry stored elsewhere would escape these checks.
        /// </summary>
        private static IEnumerable<ConfigEntryBase> Entries() =>
            typeof(PluginConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>()
                .Concat(PluginConfig.HuntKinds.SelectMany(k => typeof(PluginConfig.HuntKindConfig).GetFields()
                    .Select(f => f.GetValue(k)).OfType<ConfigEntryBase>()));

        private static int Logged(string text) => Plugin.Log.Lines.Count(l => l.Contains(text));

        [Fact]
        public void TheConfigFileHoldsEveryEntry_IsReadBack_AndBadValuesAreClampedWithOneWarningEach()
        {
            string path = Plugin.ConfigFile.ConfigFilePath, original = File.ReadAllText(path);
            var sections = new Dictionary<string, HashSet<string>>();
            string section = "";
            // Builds a map from section to keys out of the config file text. Comment lines
            // starting with "#" are skipped, and a key line is one containing " = ".
            foreach (string line in original.Split('\n'))
                if (line.StartsWith("[")) sections[section = line.Trim('[', ']')] = new HashSet<string>();
                else if (line.Contains(" = ") && !line.StartsWith("#")) sections[section].Add(line.Substring(0, line.IndexOf(" = ")));
            foreach (ConfigEntryBase e in Entries())
            {
                // Each entry must appear under its section, with the first line of its description
                // written as a "## " line. Its allowed-values text must sit directly above the key
                // line, and only Server entries are tagged admin-only.
                Assert.Contains(e.Definition.Key, sections[e.Definition.Section]);
                Assert.Contains("## " + e.Description.Description.Split('\n')[0] + "\n", original);
                if (e.Description.AcceptableValues != null)
                    Assert.Contains(e.Description.AcceptableValues.ToDescriptionString() + "\n" + e.Definition.Key + " = ", original);
                Assert.Equal(e.Definition.Section == "Server",
                    e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly));
            }

            try
            {
                World.Session.Enter(World.Session.Server);
                // RankXp 0,300,200,900 does not keep rising. The raw config value is kept, but the
                // server settings fall back to DefaultRankXp, and one warning is logged.
                File.WriteAllText(path, Regex.Replace(original, "^RankXp = .*$", "RankXp = 0,300,200,900", RegexOptions.Multiline));
                Plugin.ConfigFile.Reload();
                World.Run(2f);
                Assert.Equal("0,300,200,900", PluginConfig.RankXp.Value);
                Assert.Equal(PathSettings.DefaultRankXp, ServerSide.Settings().RankXp);
                Assert.Equal(1, Logged("Путь: настройки: RankXp"));

                // OrderMaxCoins 1 is clamped up to the current OrderMinCoins. The RankXp warning
                // count stays at 1, so a reload does not repeat an earlier warning.
                File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), "^OrderMaxCoins = .*$", "OrderMaxCoins = 1", RegexOptions.Multiline));
                Plugin.ConfigFile.Reload();
                World.Run(2f);
                Assert.Equal(PluginConfig.OrderMinCoins.Value, ServerSide.Settings().OrderMaxCoins);
                Assert.Equal(1, Logged("Путь: настройки: OrderMaxCoins"));
                Assert.Equal(1, Logged("Путь: настройки: RankXp"));
            }
            finally
            {
                File.WriteAllText(path, original);
                Plugin.ConfigFile.Reload();
                World.Use(World.Client);
            }
        }

        /// <summary>The server half forgets what it loaded, as a new server process starts with nothing, and loads its files again.</summary>
        private static void Restart()
        {
            // Clears the loaded state, the ledger, their broken flags and the side-file broken
            // reasons, and resets _checked, so the next World.Run loads everything from disk
            // again. A renamed field makes GetField return null and fails here.
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            foreach (string field in new[] { "_state", "_broken", "_ledger", "_ledgerBroken" })
                typeof(ServerSide).GetField(field, flags).SetValue(null, null);
            typeof(ServerSide).GetField("_checked", flags).SetValue(null, false);
            foreach (string part in new[] { "RaftBroken", "CartBroken", "DomeBroken" })
                typeof(ServerSide).GetProperty(part, flags).SetValue(null, null);
            World.Run(1f);
        }

        /// <summary>
        /// Calls the plugin's OnDestroy on the single Plugin object. The files test shows that this
        /// writes pending changes to disk at once.
        /// </summary>
        private static void OnDestroy() =>
            UnityEngine.Object.SendMessageTo(UnityEngine.Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None).Single(), "OnDestroy", typeof(MonoBehaviour));

        /// <summary>
        /// Reads the cart meters straight from the state and cart files on disk, not from the
        /// server's memory.
        /// </summary>
        private static long CartMetersOnDisk(string key)
        {
            PathState st = StateFile.Parse(File.ReadAllText(ServerSide.StatePath));
            CartFile.Apply(st, File.ReadAllText(ServerSide.CartPath), new List<string>());
            return st.Profiles[key].CartMeters;
        }

        /// <summary>
        /// All five server files as text, with a missing file read as empty, for comparing what is
        /// on disk before and after a restart.
        /// </summary>
        private static string Files() => string.Join("\n", new[] { ServerSide.StatePath, ServerSide.RaftPath, ServerSide.CartPath,
            ServerSide.DomePath, ServerSide.LedgerPath }.Select(p => File.Exists(p) ? File.ReadAllText(p) : ""));

        /// <summary>
        /// The server's in-memory state and ledger serialized in the same order, for comparing what
        /// was loaded.
        /// </summary>
        private static string Loaded()
        {
            PathState st = ServerSide.State;
            return string.Join("\n", StateFile.Serialize(st), RaftFile.Serialize(st), CartFile.Serialize(st), DomeFile.Serialize(st), ServerSide.Ledger.Serialize());
        }

        [Fact]
        public void TheFilesAreSavedAndReadBack_AndADamagedFileIsLeftAlone()
        {
            const long id = 76561198000000705L;
            string key = KeyOf(id, "Хельга");
            var helga = Join("Хельга", id);
            string good = null, goodRaft = null;
            try
            {
                Admin("path cart Хельга +700");
                // Polls up to 60 runs of 0.1 s until the first cart change reaches disk.
                for (int i = 0; i < 60 && CartMetersOnDisk(key) != 700L; i++) World.Run(0.1f);
                Assert.Equal(700L, CartMetersOnDisk(key));
                ClientSide.Request("order-new", MasterOrders.NewArg("AxeBronze", Grade.Common, 100, ""));
                World.Run(0.3f);
                Assert.Contains(StateFile.Parse(File.ReadAllText(ServerSide.StatePath)).Orders.Values, o => o.Customer == key && o.Prefab == "AxeBronze");
                // A later change is not written at once. It is still 700 on disk, and only after 5
                // s does it show as 701.
                Admin("path cart Хельга +1");
                Assert.Equal(700L, CartMetersOnDisk(key));
                World.Run(5f);
                Assert.Equal(701L, CartMetersOnDisk(key));
                Admin("path cart Хельга +1");
                // Destroying the plugin flushes the pending +1 at once, and no *.tmp file is left
                // in the config directory.
                OnDestroy();
                Assert.Equal(702L, CartMetersOnDisk(key));
                Assert.Empty(Directory.GetFiles(Paths.ConfigPath, "*.tmp"));

                string saved = Files(), before = Loaded();
                PathState old = ServerSide.State;
                // After a restart the server holds a new state object. Both what it loaded and the
                // files on disk match the values captured before.
                Restart();
                Assert.NotSame(old, ServerSide.State);
                Assert.Equal(before, Loaded());
                Assert.Equal(saved, Files());

                good = File.ReadAllText(ServerSide.StatePath);
                // A truncated state file sets BrokenReason. Admin verbs and client requests are
                // refused with a "not read" reply and an "unavailable" message.
                File.WriteAllText(ServerSide.StatePath, "profile\t" + key);
                Restart();
                Assert.NotNull(ServerSide.BrokenReason);
                Assert.StartsWith("состояние не прочитано (", Admin("path info Хельга"));
                ClientSide.Request("profile");
                World.Run(0.5f);
                Assert.Equal("«Путь» временно недоступен: администратор чинит данные.", helga.MessageHud.m_shown.Last().m_text);
                // Even after destroy and 6 s of running, the damaged state file is left exactly as
                // written.
                OnDestroy();
                World.Run(6f);
                Assert.Equal("profile\t" + key, File.ReadAllText(ServerSide.StatePath));

                File.WriteAllText(ServerSide.StatePath, good);
                goodRaft = File.ReadAllText(ServerSide.RaftPath);
                // A damaged raft file sets only RaftBroken. The main state still loads and cart
                // changes still save, but the raft verb is refused and the raft file is not
                // overwritten.
                File.WriteAllText(ServerSide.RaftPath, "raft?");
                Restart();
                Assert.Null(ServerSide.BrokenReason);
                Assert.NotNull(ServerSide.RaftBroken);
                Assert.StartsWith("файл плота не прочитан (", Admin("path raft Хельга"));
                Admin("path cart Хельга +1");
                World.Run(6f);
                Assert.Equal(703L, CartMetersOnDisk(key));
                Assert.Equal("raft?", File.ReadAllText(ServerSide.RaftPath));
            }
            finally
            {
                // Puts back the good state and raft files before the final restart, so later tests
                // load undamaged data.
                if (good != null && ServerSide.BrokenReason != null) File.WriteAllText(ServerSide.StatePath, good);
                if (goodRaft != null) File.WriteAllText(ServerSide.RaftPath, goodRaft);
                Restart();
                World.Use(World.Client);
            }
        }
    }
}
