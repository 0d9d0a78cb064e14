/*
 * Integration tests run the game in process. World joins extra clients to one GameSession, makes
 * one of them the local side, and World.Run advances frames so client requests and server answers
 * travel. A test joins a player, picks a craft with ClientSide.Request, may raise xp or issue
 * seals through the Admin helper, then crafts via InventoryGui.DoCrafting in the Craft helper and
 * reads item tags, HUD messages and the cached profile. ClientSide is static, so after switching
 * sides Serve requests the profile again before it is read. Most tests hand the local role back to
 * World.Client at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Elralix.Admin;
using LanneRix.Core;
using UnityEngine;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The crafting jobs from the plugin's start: a player crafts at a station, the server answers through ZRpc.</summary>
    public class CraftTests
    {
        /// <summary>
        /// Counts every Join in the process; each new player takes the next value, which keeps
        /// names, platform ids and numbers distinct across tests.
        /// </summary>
        private static int _players;

        /// <summary>A new player of its own (unique name and platform id) joins; the plugin's client half serves it.</summary>
        private static GameSession.Side Join(string name)
        {
            // For the first join n is 1, giving the id Steam_76561198000050001, the number 505001
            // and a spawn at x 21.
            int n = ++_players;
            var side = World.Session.Connect(name, "Steam_7656119800005" + n.ToString("0000"), 505000L + n, new Vector3(20f + n, 30f, 20f));
            // The new side becomes the local one, and a second of frames lets the join complete
            // before the side is returned.
            World.Use(side);
            World.Run(1f);
            return side;
        }

        /// <summary>
        /// The plugin's client half serves this player again, with its own profile fresh (the client half is
        /// static, so a profile sent to another client on this process lands there too).
        /// </summary>
        private static void Serve(GameSession.Side side)
        {
            World.Use(side);
            // The request replaces the static ClientSide.Profile with this player's; half a second
            // of frames carries the answer back.
            ClientSide.Request("profile");
            World.Run(0.5f);
        }

        /// <summary>An admin verb of the "path" channel, run by the server's next frame; returns the reply.</summary>
        private static string Admin(string line) => World.Admin("path " + line, "Тест");

        /// <summary>
        /// Throws if no recipe makes the prefab.
        /// </summary>
        private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.First(r => r.m_item.name == prefab);

        /// <summary>
        /// The local player crafts (or upgrades) at the recipe's station with the materials given to the bag,
        /// then the messages travel; returns the items that came out.
        /// </summary>
        private static List<ItemDrop.ItemData> Craft(string prefab, ItemDrop.ItemData upgrade = null, int batches = 1)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe = RecipeOf(prefab);
            // An upgrade aims at one quality above the item's and a new craft at quality 1; the
            // materials are added for that quality times the batch count.
            int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
            foreach (var req in recipe.m_resources)
                player.GetInventory().AddItem(req.m_resItem.name, req.GetAmount(quality) * batches, 1, 0, 0L, "");
            // A snapshot of the bag before crafting: any item of the prefab that is not in it
            // afterwards is counted as made.
            var before = player.GetInventory().GetAllItems().ToList();
            player.SetCraftingStation(recipe.m_craftingStation);
            var gui = InventoryGui.instance;
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = upgrade;
            // Multi-crafting is switched on only for more than one batch.
            gui.m_multiCrafting = batches > 1;
            gui.m_multiCraftAmount = batches;
            gui.DoCrafting(player);
            // The made list is taken right after DoCrafting, before the second of frames in which
            // the messages travel; tests read the items' tags after Craft returns.
            var made = player.GetInventory().GetAllItems().Where(i => !before.Contains(i) && i.m_dropPrefab.name == prefab).ToList();
            World.Run(1f);
            return made;
        }

        /// <summary>Sets server config values for the test's body and puts them back after.</summary>
        private static void With(Action body, params (ConfigEntryBase entry, object value)[] values)
        {
            // The old boxed values are saved first and restored in finally, so a failing assertion
            // still leaves the config as it was.
            var old = values.Select(v => v.entry.BoxedValue).ToArray();
            try
            {
                foreach (var v in values) v.entry.BoxedValue = v.value;
                body();
            }
            finally
            {
                for (int i = 0; i < values.Length; i++) values[i].entry.BoxedValue = old[i];
            }
        }

        /// <summary>
        /// The texts shown by that side's MessageHud, in order.
        /// </summary>
        private static List<string> Shown(GameSession.Side side) => side.MessageHud.m_shown.Select(m => m.m_text).ToList();

        [Fact]
        public void CraftedWeaponIsStampedGradedAndPaysTheCrafter()
        {
            var smith = Join("Хальвдан");
            ClientSide.Request("choose", "smith");
            // 290 xp plus the craft's 20 makes 310, after which the profile reports rank 1 and the
            // first chapter is completed.
            Assert.StartsWith("Хальвдан: Кузнец — 290", Admin("xp Хальвдан smith 290"));
            With(() =>
            {
                // A good chance of 100 and a fine chance of 0 at every rank force the Good grade,
                // which brings an affix with a positive value.
                var sword = Assert.Single(Craft("SwordBronze"));

                var data = sword.m_customData;
                // The uid is 32 lowercase hex digits.
                Assert.Matches("^[0-9a-f]{32}$", data[ItemKeys.UidKey]);
                Assert.NotEqual("", data[ItemKeys.StampKey]);
                Assert.Equal("good", data[ItemKeys.GradeKey]);
                Assert.True(ItemKeys.TryAffix(data, out var affix, out var value) && affix != Affix.None && value > 0f);
                Assert.Contains(Shown(smith), m => m.Contains("+20 опыта"));
                Assert.Contains(Shown(smith), m => m.Contains("Хальвдан: глава «Первое клеймо» завершена"));
                Assert.Equal(1, ClientSide.Profile.Rank);
            }, (PluginConfig.GoodChance, "100,100,100,100"), (PluginConfig.FineChance, "0,0,0,0"));
            // Hands the local role back to the main client.
            World.Use(World.Client);
        }

        [Fact]
        public void UpgradeKeepsTheTagsRefillsDurabilityAndPaysUpgradeXp()
        {
            var smith = Join("Эйвинд");
            ClientSide.Request("choose", "smith");
            World.Run(0.5f);
            var sword = Assert.Single(Craft("SwordBronze"));
            // The sword is rewritten as Good with Temper 10, so the upgrade has known tags to
            // carry over.
            ItemKeys.Write(sword.m_customData, sword.m_customData[ItemKeys.StampKey], Grade.Good, Affix.Temper, 10f);
            var tags = ItemKeys.Snapshot(sword.m_customData);

            var better = Assert.Single(Craft("SwordBronze", sword));

            Assert.Equal(2, better.m_quality);
            Assert.Equal(tags, ItemKeys.Snapshot(better.m_customData));
            // The upgrade keeps the tags and refills durability to the new maximum: (100 + 50) ×
            // 1.3 = 195 at quality 2 under Temper 10.
            Assert.Equal((100f + 50f) * 1.3f, better.m_durability, 3);
            Assert.Contains(Shown(smith), m => m.StartsWith("Ремесло: +10 опыта за улучшение"));
            World.Use(World.Client);
        }

        [Fact]
        public void StackCraftRollsExtraBatchesAndPaysStackXpWithinTheDailyCap()
        {
            var fletcher = Join("Торстейн");
            With(() =>
            {
                // The craft is chosen inside With, so the yield chance of 100 at every rank and
                // the stack xp limit of 5 are already in force.
                ClientSide.Request("choose", "fletcher");
                World.Run(0.5f);
                Craft("ArrowWood", batches: 3);
                Craft("ArrowWood", batches: 3);

                // Each craft of 3 batches gives 60 arrows, and 3 extra batches give 60 more, so
                // two crafts give 240.
                Assert.Equal(240, Player.m_localPlayer.GetInventory().CountItems("$item_arrowwood"));
                Assert.Equal(2, Shown(fletcher).Count(m => m.Contains("лишние партии (3), +60 шт.")));
                // The first craft pays 3 xp and the second only the remaining 2, leaving the
                // profile at the limit of 5.
                Assert.Contains(Shown(fletcher), m => m.StartsWith("Ремесло: +3 опыта"));
                Assert.Contains(Shown(fletcher), m => m.StartsWith("Ремесло: +2 опыта"));
                Assert.Equal(5, ClientSide.Profile.Xp);
            }, (PluginConfig.YieldChanceByRank, "100,100,100,100"), (PluginConfig.StackXpPerDay, 5));
            World.Use(World.Client);
        }

        [Fact]
        public void WornItemCreditsItsCrafterOncePerUid()
        {
            var crafter = Join("Гуннар");
            ClientSide.Request("choose", "smith");
            World.Run(0.5f);
            var sword = Assert.Single(Craft("SwordBronze"));
            // The sword moves to another player's bag, because a crafter's own wear earns nothing.
            crafter.LocalPlayer.GetInventory().RemoveItem(sword);
            var wearer = Join("Сигурд");
            wearer.LocalPlayer.GetInventory().AddItem(sword);

            Assert.True(wearer.LocalPlayer.EquipItem(sword));
            World.Run(1f);
            // Serve reloads the crafter's profile into the static client before its renown is
            // read.
            Serve(crafter);
            int renown = ClientSide.Profile.Renown;
            World.Use(wearer);
            // Unequipping and equipping again is a second wear of the same uid and must not credit
            // again, so the crafter sees the message exactly once.
            wearer.LocalPlayer.UnequipItem(sword);
            wearer.LocalPlayer.EquipItem(sword);
            World.Run(1f);

            Assert.Equal(5, renown);
            Assert.Single(Shown(crafter), m => m == "Сигурд носит ваше изделие: +5 Славы, +50 опыта");
            World.Use(World.Client);
        }

        [Fact]
        public void AffixChangesTheGameGettersAndTheTooltipShowsItsBlock()
        {
            World.Use(World.Client);
            // A clone of the prefab's item data, tagged Good with the given affix at 10.
            ItemDrop.ItemData Tagged(string prefab, Affix affix)
            {
                var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
                ItemKeys.Write(item.m_customData, "Мастер-Кузнец Бьорн", Grade.Good, affix, 10f);
                return item;
            }

            // At 10 each affix scales its own getter: Sharp gives slash 35 × 1.1, Temper
            // durability 100 × 1.3, Sturdy helmet armor 8 × 1.1 and shield block 10 × 1.1; Light
            // gives a weight of 0.64 and leaves damage at 35.
            Assert.Equal(35f * 1.1f, Tagged("SwordBronze", Affix.Sharp).GetDamage().m_slash, 3);
            Assert.Equal(100f * 1.3f, Tagged("SwordBronze", Affix.Temper).GetMaxDurability(), 3);
            var light = Tagged("SwordBronze", Affix.Light);
            Assert.Equal(0.64f, light.GetWeight(), 3);
            Assert.Equal(0.64f, light.GetNonStackedWeight(), 3);
            Assert.Equal(8f * 1.1f, Tagged("HelmetBronze", Affix.Sturdy).GetArmor(), 3);
            Assert.Equal(10f * 1.1f, Tagged("ShieldWood", Affix.Sturdy).GetBaseBlockPower(), 3);
            Assert.Equal(35f, Tagged("SwordBronze", Affix.Light).GetDamage().m_slash);

            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            var tooltip = new GameObject("tooltip").AddComponent<UITooltip>();
            // The tooltip of a tagged item ends with the grade and affix line, followed by the
            // stamp line.
            grid.CreateItemTooltip(Tagged("SwordBronze", Affix.Sharp), tooltip);
            Assert.EndsWith("\n<color=#e8c070>Добротное · Острота: +10 % урона</color>\nКлеймо: Мастер-Кузнец Бьорн", tooltip.m_text);
            var seal = ObjectDB.instance.GetItemPrefab(SealItem.Prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            // A seal item's tooltip takes its topic and text from the seal keys, here for tier 3.
            seal.m_customData[ItemKeys.SealKey] = "печать-тест";
            seal.m_customData[ItemKeys.SealTierKey] = "3";
            grid.CreateItemTooltip(seal, tooltip);
            Assert.Equal(Sagas.SealName(3), tooltip.m_topic);
            Assert.Contains(PathTexts.SealIssued(3), tooltip.m_text);
        }

        [Fact]
        public void SealArrivesOnTheScanWaitsOnAFullBagAndMakesACraftOfItsTierFine()
        {
            var smith = Join("Ингрид");
            ClientSide.Request("choose", "smith");
            var bag = Player.m_localPlayer.GetInventory();
            while (bag.HaveEmptySlot()) bag.AddItem("Stone", 50, 1, 0, 0L, "");
            List<ItemDrop.ItemData> Seals() => bag.GetAllItems().Where(i => ItemKeys.GetSeal(i.m_customData) != null).ToList();

            // Six seconds of frames let the server scan and try to deliver; with no room the
            // player gets SealNoRoom and no seal.
            Admin("seal Ингрид 2");
            World.Run(6f);
            Assert.Contains(PathTexts.SealNoRoom(2), Shown(smith));
            Assert.Empty(Seals());
            // Once the bag is empty, the next scan delivers the seal.
            bag.RemoveAll();
            World.Run(6f);
            var seal = Assert.Single(Seals());
            // A seal removed after delivery is not sent again.
            bag.RemoveItem(seal);
            World.Run(6f);
            Assert.Empty(Seals());
            bag.AddItem(seal);
            // Five deeds at 3 bring a tier-3 seal beside the tier-2 seal that was put back.
            foreach (string deed in new[] { "hunt", "trial", "treasure", "order", "raid" })
                Admin("deed Ингрид " + deed + " 3");
            World.Run(1f);
            Assert.Equal(new[] { 2, 3 }, Seals().Select(i => ItemKeys.GetSealTier(i.m_customData)).OrderBy(t => t));

            // The bronze sword spends the tier-2 seal, so the craft is Fine and only the tier-3
            // seal remains.
            var sword = Assert.Single(Craft("SwordBronze"));

            Assert.Equal("fine", sword.m_customData[ItemKeys.GradeKey]);
            Assert.Contains(PathTexts.SealUsed(2), Shown(smith));
            Assert.Equal(3, ItemKeys.GetSealTier(Assert.Single(Seals()).m_customData));
            World.Use(World.Client);
        }

        [Fact]
        public void TitleShowsOnHoverAndInTheChatOfOtherPlayers()
        {
            var titled = Join("Асгейр");
            ClientSide.Request("choose", "smith");
            // 300 xp plus a Good craft give the rank whose title code is then chosen.
            Admin("xp Асгейр smith 300");
            With(() => Craft("SwordBronze"), (PluginConfig.GoodChance, "100,100,100,100"), (PluginConfig.FineChance, "0,0,0,0"));
            ClientSide.Request("title", Titles.Code(Core.Craft.Smith, 1));
            string title = Ranks.Title(Core.Craft.Smith, 1);

            World.Use(World.Client);
            // The main client becomes local and enters the titled player into its world, then
            // sends a chat line as that player, matched by host name.
            World.Session.Enter(titled);
            ZRoutedRpc.instance.InvokeRoutedRPC(0, "ChatMessage", Vector3.zero, (int)Talker.Type.Normal,
                new UserInfo { Name = "Асгейр", UserId = new Splatform.PlatformUserID(titled.PeerOnServer.m_socket.GetHostName()) }, "Хей!");
            World.Run(0.5f);

            // Other players see the title after the name on hover and before it in orange in chat;
            // the local player's own hover name stays plain.
            Assert.Equal("Асгейр, " + title, titled.LocalPlayer.GetHoverName());
            Assert.Equal(World.PlayerName, Player.m_localPlayer.GetHoverName());
            Assert.Equal("<color=orange>" + title + " Асгейр</color>: Хей!", World.Client.Chat.m_chatBuffer.Last());
        }

        [Fact]
        public void GrandMasterCraftsANamedMasterpieceWithTheBossTrophy()
        {
            var master = Join("Хильда");
            var made = new List<ItemDrop.ItemData>();
            With(() =>
            {
                // A fine chance of 100 makes each of the eight pieces Fine, while the xp of 5000
                // is set for the armorer craft.
                ClientSide.Request("choose", "armorer");
                Admin("xp Хильда armorer 5000");
                foreach (string prefab in new[] { "HelmetBronze", "HelmetBronze", "HelmetBronze", "ArmorBronzeChest",
                    "ArmorBronzeChest", "ArmorBronzeChest", "CapeDeerHide", "CapeFeather" })
                    made.AddRange(Craft(prefab));
            }, (PluginConfig.GoodChance, "0,0,0,0"), (PluginConfig.FineChance, "100,100,100,100"));
            // The pieces leave the crafter's bag so the same item objects can go to the wearers.
            foreach (var item in made) master.LocalPlayer.GetInventory().RemoveItem(item);
            // Three other players wear the eight pieces: the crafter becomes a Grand Master.
            foreach (var worn in new[] { made.Take(3), made.Skip(3).Take(3), made.Skip(6) })
            {
                // The name uses the count before Join raises it, so each wearer's name differs.
                var wearer = Join("Носящий" + _players);
                foreach (var item in worn)
                {
                    wearer.LocalPlayer.GetInventory().AddItem(item);
                    wearer.LocalPlayer.EquipItem(item);
                }
                World.Run(1f);
            }
            Serve(master);
            Assert.Equal(3, ClientSide.Profile.Rank);
            // Preparing, cancelling and preparing again checks that MasterpieceReady follows each
            // request.
            ClientSide.Request("masterpiece", "Первый");
            World.Run(0.5f);
            Assert.Equal("Первый", ClientSide.Profile.MasterpieceReady);
            ClientSide.Request("masterpiece-cancel");
            World.Run(0.5f);
            Assert.Equal("", ClientSide.Profile.MasterpieceReady);
            ClientSide.Request("masterpiece", "Звезда Севера");
            World.Run(0.5f);
            var bag = master.LocalPlayer.GetInventory();
            // The trophy placed in the bag is used up by the masterpiece craft, so none is left
            // afterwards.
            bag.AddItem("TrophyTheElder", 1, 1, 0, 0L, "");

            var helmet = Assert.Single(Craft("HelmetBronze"));

            Assert.Equal("masterpiece", helmet.m_customData[ItemKeys.GradeKey]);
            Assert.Equal("Звезда Севера", helmet.m_customData[ItemKeys.NameKey]);
            Assert.True(ItemKeys.TryAffix(helmet.m_customData, out var first, out _));
            Assert.True(ItemKeys.TryAffix2(helmet.m_customData, out var second, out _));
            Assert.NotEqual(first, second);
            Assert.Equal(0, bag.CountItems("$item_trophytheelder"));
            // The announcement reaches both the crafter and the main client, and the chronicle
            // file for the world "Мидгард" holds a masterpiece record keyed by prefab and name.
            Assert.All(new[] { master, World.Client }, side => Assert.Contains("Хильда: создан Шедевр «Звезда Севера»", Shown(side)));
            string chronicle = System.IO.File.ReadAllText(Elralix.Chronicle.ChronicleFile.PathFor(BepInEx.Paths.ConfigPath, "Мидгард"));
            Assert.Contains("\"kind\":\"masterpiece\",\"id\":\"HelmetBronze:Звезда Севера\"", chronicle);
            World.Use(World.Client);
        }
    }
}
