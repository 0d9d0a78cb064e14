/*
 * Drives the plugin's window through the shared World session the way a player would. Keys are
 * queued on Input.keysDown and frames are run, buttons are found by their drawn label under
 * GUIManager.CustomGUIFront and invoked, and assertions read back every Text and TMP_Text. Each
 * test makes a client current with World.Use, often after NewPlayer connects a fresh one, then
 * acts through the window or admin lines. It then closes the window and hands the process back to
 * World.Client, because the plugin's state and the one GUI root are shared by all tests. Config
 * values a test changes are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elralix.Admin;
using Jotunn.Managers;
using LanneRix.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The Path window (F8) driven as a player drives it, and the requests its buttons send.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Queues the key, then runs 0.2 s of frames by default so the window's update sees it
        /// before the caller asserts.
        /// </summary>
        private static void Press(KeyCode key, float seconds = 0.2f) { Input.keysDown.Add(key); World.Run(seconds); }

        /// <summary>
        /// Null while no window has been built; a built but hidden window still returns its
        /// GameObject, which is why Open also checks activeSelf.
        /// </summary>
        private static GameObject Panel => GUIManager.CustomGUIFront.transform.Find("LanneRixWindow")?.gameObject;

        /// <summary>
        /// GetComponentsInChildren without an argument skips inactive objects, so buttons of hidden
        /// parts of the window are not found.
        /// </summary>
        private static IEnumerable<Button> Buttons() => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>();

        /// <summary>
        /// Assumes each button has a legacy Text label; a button without one makes this throw a
        /// NullReferenceException.
        /// </summary>
        private static string Label(Button b) => b.GetComponentInChildren<Text>().text;

        private static void Click(string label)
        {
            // First throws InvalidOperationException when no active button carries the label,
            // which fails the test at the missing label.
            Button b = Buttons().First(x => Label(x) == label);
            b.onClick.Invoke();
            // Half a second of frames lets the click's request reach the server and its reply be
            // drawn before the caller asserts.
            World.Run(0.5f);
        }

        /// <summary>
        /// TMP_Text strings come first and legacy Text strings after them, so callers test
        /// membership, not order.
        /// </summary>
        private static List<string> Lines() =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<TMP_Text>().Select(t => t.text)
                .Concat(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text)).ToList();

        private static bool Open => Panel != null && Panel.activeSelf;

        /// <summary>Opens the window on the client in use (F8) at the given tab, with the newest profile drawn.</summary>
        private static void OpenAt(string tab)
        {
            // F8 is pressed only when the window is not already showing.
            if (!Open) Press(KeyCode.F8);
            Assert.True(Open);
            Button b = Buttons().First(x => Label(x) == tab);
            // The tab button is clicked only when it accepts clicks; a non-interactable one is
            // left as it is.
            if (b.interactable) Click(tab);
        }

        private static void Close() { if (Open) Press(KeyCode.Escape); }

        [Fact]
        public void HotkeyOpensTheTabs_LoadingUntilProfile_EscAndCloseButton_OfflineMessage()
        {
            // A player who has just logged in presses F8 before the profile has come.
            Close();
            // The new client connects but is not made current yet, and the 0.1 s press below is
            // shorter than the default, so the window shows the loading line before any profile is
            // drawn.
            var ulf = World.Session.Connect("Ульвгрим", "Steam_76561198000006601", 76561198000006601L, new Vector3(30f, 30f, 30f));
            Press(KeyCode.F8, 0.1f);
            Assert.Contains("Загрузка…", Lines());
            World.Use(ulf);
            // The first five buttons must be the built-in tabs in this order.
            Assert.Equal(new[] { "Герой", "Ремесло", "Саги", "Руны", "Заказы" },
                Buttons().Select(Label).Take(5));
            // Help must be the last button once the close button is skipped.
            Assert.Equal("Помощь", Buttons().Select(Label).Last(l => l != "Закрыть (Esc)"));
            World.Run(1f);
            Assert.Contains("Ульвгрим", Lines());

            Click("Саги");
            foreach (string sub in new[] { "Мастер", "Биомы", "Море", "Охота", "Плот и телега" }) Assert.Contains(sub, Buttons().Select(Label));
            Click("Помощь");
            // The eight buttons from «Начало» on must equal HelpPages.Titles exactly and in order.
            Assert.Equal(HelpPages.Titles, Buttons().Select(Label).SkipWhile(l => l != "Начало").Take(8));
            // The help text must name the configured hotkey, so the check follows
            // PluginConfig.Hotkey rather than a fixed key.
            Assert.Contains(Lines(), l => l.Contains("сейчас " + PluginConfig.Hotkey.Value));
            Click("Жители");
            Assert.Contains("Жители", Lines());

            // Both ways of closing are checked: Esc here, and the close button after reopening.
            Press(KeyCode.Escape);
            Assert.False(Open);
            Press(KeyCode.F8);
            Click("Закрыть (Esc)");
            Assert.False(Open);

            // The connection drops: offline, F8 only tells where «Путь» works.
            Offline(ulf);
            Press(KeyCode.F8);
            // Without a connection F8 leaves the window closed and only posts a hint on the
            // message HUD.
            Assert.False(Open);
            Assert.Contains(ulf.MessageHud.m_shown, m => m.m_text.Contains("работает на сервере"));
            // World.Use reconnects the shared client when the client half reports no connection.
            World.Use(World.Client);
        }

        /// <summary>The player's connection drops (ZNet.Disconnect on both ends, as the game does).</summary>
        private static void Offline(GameSession.Side side)
        {
            // Both ends drop their peer, so neither the server nor the client keeps the other.
            World.Session.Server.Net.Disconnect(side.PeerOnServer);
            side.Net.Disconnect(side.ServerPeer);
        }

        /// <summary>A new player in the world, whom the plugin's client half now serves.</summary>
        private static GameSession.Side NewPlayer(string name, long id)
        {
            // The id's last two digits set the x position 40 m apart from 500; for example, id
            // …6602 gives 2, so x = 500 + 80 = 580.
            var side = World.Session.Connect(name, "Steam_" + id, id, new Vector3(500f + 40f * (id % 100), 30f, 500f));
            World.Use(side);
            World.Run(5.5f); // the server's scan binds the player to a profile
            return side;
        }

        [Fact]
        public void CraftIsChosenAndSwitchedFromTheCraftTab()
        {
            NewPlayer("Сигрлинн", 76561198000006602L);
            OpenAt("Ремесло");
            // Choosing a craft first asks a question that starts with the button text and «?»;
            // only «Да» sends the choice.
            Click("Стать: " + Crafts.Name(Craft.Smith));
            Assert.Contains(Lines(), l => l.StartsWith("Стать: " + Crafts.Name(Craft.Smith) + "?"));
            Click("Да");
            Assert.Equal(Craft.Smith, ClientSide.Profile.Craft);
            Assert.Contains("Сменить ремесло можно после " + ClientSide.Profile.NextSwitch + ".", Lines());
            // A non-empty NextSwitch keeps the previous assert from passing on a sentence with no
            // date in it.
            Assert.NotEqual("", ClientSide.Profile.NextSwitch);

            float days = PluginConfig.SwitchCooldownDays.Value;
            // A zero cooldown lets the same test switch crafts at once; finally restores the
            // configured value for later tests.
            PluginConfig.SwitchCooldownDays.Value = 0f;
            try
            {
                Close(); OpenAt("Ремесло"); // reopening asks for a fresh profile
                Click("Сменить ремесло…");
                Click("Сменить на: " + Crafts.Name(Craft.Armorer));
                Click("Да");
            }
            finally { PluginConfig.SwitchCooldownDays.Value = days; }
            Assert.Equal(Craft.Armorer, ClientSide.Profile.Craft);
            Close();
            World.Use(World.Client);
        }

        private static string Admin(string line) => World.Admin(line);

        [Fact]
        public void TitleIsChosenOnTheHeroTab_AndOtherPlayersSeeIt()
        {
            var side = NewPlayer("Хальвгрим", 76561198000006603L);
            for (int ch = 1; ch <= 5; ch++) Admin("path seadeed Хальвгрим " + ch); // the Sea saga earns a title
            OpenAt("Герой");
            Click("Хозяин морей");
            Assert.Equal("Хозяин морей", ClientSide.Profile.Title);
            // The chosen title's button is redrawn with the «[x] » mark.
            Assert.Contains("[x] Хозяин морей", Buttons().Select(Label));
            Close();
            World.Run(5.5f); // the server's scan sends the new title table to every client
            // TitlesById is keyed by the player's numeric id.
            Assert.Equal("Хозяин морей", ClientSide.TitlesById[76561198000006603L]);

            World.Use(World.Client); // another player's game reads the table that reached it
            // On another client, GetHoverName joins the player's name and title with «, ».
            Assert.Equal("Хальвгрим, Хозяин морей", side.LocalPlayer.GetHoverName());
        }

        [Fact]
        public void RunesArePutOnAndTakenOff_TheEffectFollows_ShelterOnlyUnderOwnDome()
        {
            const long id = 76561198000006604L;
            var side = NewPlayer("Торгрима", id);
            foreach (string deed in new[] { "hunt", "trial", "treasure" }) Admin("path deed Торгрима " + deed + " 1"); // «Лёгкий шаг»
            // Deeds are published from the server side, so the process enters the server first;
            // the callback passed below does nothing.
            World.Session.Enter(World.Session.Server);
            Elralix.Deeds.DeedBus.Publish("trial", "kell_plus", 5, "victory", new[] { id }, new[] { "Торгрима" }, _ => { }); // «Зимний покров»
            // A fueled shield-generator ZDO, three metres away and with this player's id as
            // creator, is made and turned into a scene object so DomeWatch can find it.
            ZDO generator = ZDOMan.instance.CreateNewZDO(side.LocalPlayer.transform.position + new Vector3(3f, 0f, 0f), DomeWatch.PrefabHash);
            generator.Set(ZDOVars.s_creator, id);
            generator.Set(ZDOVars.s_fuel, 5f);
            ZNetScene.instance.CreateObject(generator);
            World.Run(0.5f);
            SEMan seman = side.LocalPlayer.GetSEMan();
            // Applies the status effects' stamina-regen factor to 1, so 1 means no bonus and 1.15
            // means 15 % more.
            float Regen() { float r = 1f; seman.ModifyStaminaRegen(ref r); return r; }

            OpenAt("Руны");
            Click("Поставить");
            // Each «Поставить» click puts on one rune; both are needed for the two effects
            // asserted below.
            Click("Поставить");
            var effect = (RunesEffect)seman.GetStatusEffect(RunesEffect.Hash);
            Assert.Equal(-0.10f, effect.m_jumpStaminaUseModifier, 3);
            Assert.Equal(0.15f, effect.ShelterFraction, 3);
            Assert.Contains("«Лёгкий шаг»: ", effect.GetTooltipString());
            Assert.Contains("«Зимний покров»: ", effect.GetTooltipString());
            Assert.Equal(1f, Regen()); // no consecrated dome yet

            OpenAt("Саги");
            Click("Биомы");
            Click("Освятить купол");
            World.Run(3f);
            Close(); OpenAt("Саги");
            Assert.Contains(Lines(), l => l.StartsWith("Купол освящён"));
            // Under the consecrated dome the 0.15 shelter fraction shows up twice: regen goes from
            // 1 to 1.15, and a 100-damage hit is cut to 85.
            Assert.Equal(1.15f, Regen(), 3);
            var hit = new HitData(100f);
            seman.OnDamaged(hit, null);
            Assert.Equal(85f, hit.GetTotalDamage(), 3);
            side.LocalPlayer.transform.position += new Vector3(60f, 0f, 0f); // out of the dome
            World.Run(1f);
            // Sixty metres away the regen bonus is back to none.
            Assert.Equal(1f, Regen());

            float swap = PluginConfig.RuneSwapHours.Value;
            // Zero swap hours lets the runes come off right after going on; finally restores the
            // setting.
            PluginConfig.RuneSwapHours.Value = 0f;
            try
            {
                OpenAt("Руны");
                Click("Снять");
                Click("Снять");
            }
            finally { PluginConfig.RuneSwapHours.Value = swap; }
            // With both runes off, the status effect itself is gone.
            Assert.False(seman.HaveStatusEffect(RunesEffect.Hash));
            side.LocalPlayer.transform.position -= new Vector3(60f, 0f, 0f);
            Close();
            World.Use(World.Client);
        }

        /// <summary>
        /// Finds an input field by its placeholder text; the cast assumes legacy Text placeholders.
        /// </summary>
        private static InputField Field(string placeholder) =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<InputField>().First(f => ((Text)f.placeholder).text == placeholder);

        /// <summary>Clicks the first button with the label drawn after the row that starts with the text.</summary>
        private static void ClickAfter(string rowStart, string label)
        {
            bool seen = false;
            // Walks the active components in hierarchy order. Once a Text or TMP_Text starts with
            // rowStart, the first later button with the label is pressed, and buttons drawn before
            // that row are skipped.
            foreach (Component c in GUIManager.CustomGUIFront.GetComponentsInChildren<Component>())
            {
                if (c is Text t && t.text.StartsWith(rowStart) || c is TMP_Text m && m.text.StartsWith(rowStart)) seen = true;
                if (!seen || !(c is Button b) || Label(b) != label) continue;
                b.onClick.Invoke();
                World.Run(0.5f);
                return;
            }
            // Reached only when no matching button follows any matching row.
            throw new InvalidOperationException($"no «{label}» after «{rowStart}»");
        }

        /// <summary>
        /// Counts by the item's name token across every stack in the inventory.
        /// </summary>
        private static int Coins(GameSession.Side side) => side.LocalPlayer.GetInventory().CountItems("$item_coins");

        /// <summary>Fills the new-order form for a flint knife and asks; «Да» is left to the caller.</summary>
        private static void AskOrder(int coins, string master)
        {
            // The catalogue's display name is used both for the search and for the result button's
            // label «name · craft».
            string knife = OrderCatalog.Find("KnifeFlint").Name;
            OpenAt("Заказы");
            Field("Поиск по названию").text = knife;
            // Frames after typing let the search list redraw before its result is clicked.
            World.Run(0.2f);
            Click(knife + " · " + Crafts.Name(Craft.Smith));
            Field("Плата, монет").text = coins.ToString();
            Field("Мастер (имя, по желанию)").text = master;
            Click("Заказать");
        }

        /// <summary>
        /// The customer's newest order: the highest Id among orders with role «mine».
        /// </summary>
        private static OrderView Mine() => ClientSide.Profile.Orders.Where(o => o.Role == "mine").OrderBy(o => o.Id).Last();

        [Fact]
        public void MasterOrderIsPaidTakenAndFulfilled_PayoutOnce_DropCancelExpiryAndTooFewCoins()
        {
            var master = NewPlayer("Эйвгрим", 76561198000006606L);
            // The request runs while the master is current, so the master becomes a smith, the
            // craft the knife order names.
            ClientSide.Request("choose", Crafts.Code(Craft.Smith));
            var customer = NewPlayer("Гудрлинн", 76561198000006607L);
            customer.LocalPlayer.GetInventory().AddItem("Coins", 999, 1, 0, 0L, "");
            // 999 + 500 gives 1499 coins in two stacks.
            customer.LocalPlayer.GetInventory().AddItem("Coins", 500, 1, 0, 0L, "");

            AskOrder(100, "Эйвгрим");
            Click("Да"); // order-new → LanneRix_OrderBill: the coins go, the bill is kept
            // 1499 − 100 = 1399.
            Assert.Equal(1399, Coins(customer));
            Assert.True(customer.LocalPlayer.m_customData.ContainsKey(ClientSide.BillsKey));
            World.Run(1f); // order-paid → LanneRix_OrderPaidSeen: the bill is done with
            Assert.False(customer.LocalPlayer.m_customData.ContainsKey(ClientSide.BillsKey));
            int id = Mine().Id;
            Assert.Equal("open", Mine().State);

            Close();
            World.Use(master);
            OpenAt("Заказы");
            // The space after the id keeps «№1 » from matching a row «№12 …».
            ClickAfter("№" + id + " ", "Взять");
            Assert.True(ClientSide.Profile.Orders.Single(o => o.Id == id).TakenByMe);
            Close();
            Inventory tools = master.LocalPlayer.GetInventory();
            tools.AddItem("Wood", 2, 1, 0, 0L, "");
            tools.AddItem("Flint", 4, 1, 0, 0L, "");
            InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == "KnifeFlint");
            // Crafting goes through InventoryGui with the knife recipe set, as the game's craft
            // button does.
            InventoryGui.instance.DoCrafting(master.LocalPlayer);
            World.Run(1f);
            ItemDrop.ItemData knife = tools.GetAllItems().First(i => i.m_dropPrefab.name == "KnifeFlint");
            tools.RemoveItem(knife); // handed over
            customer.LocalPlayer.GetInventory().AddItem(knife);
            World.Use(customer);
            // The customer equips the knife after it changes hands, and the master is paid after
            // that.
            customer.LocalPlayer.EquipItem(knife);
            World.Run(1f);
            World.Use(master);
            World.Run(6f); // a scan: a payout not yet taken would come again
            // The master had no coins before, so 100 is one payout; the single log line and the
            // empty payout list show it was not paid twice.
            Assert.Equal(100, Coins(master));
            Assert.Single(Plugin.Log.Lines, l => l.Contains("Эйвгрим получил(а) 100 монет за заказ №" + id));
            Assert.Empty(ServerSide.State.PayoutsFor(Profile.KeyOf("Steam_76561198000006606", "Эйвгрим")));

            // Taken and dropped, then cancelled with the coins back (more than one stack of them).
            World.Use(customer);
            // 1200 is more than the first starting stack of 999, and 1399 − 1200 leaves 199.
            AskOrder(1200, "");
            Click("Да");
            World.Run(1f);
            int second = Mine().Id;
            Assert.Equal(199, Coins(customer));
            Close();
            World.Use(master);
            OpenAt("Заказы");
            ClickAfter("№" + second + " ", "Взять");
            ClickAfter("№" + second + " ", "Отказаться");
            Assert.False(ClientSide.Profile.Orders.Single(o => o.Id == second).TakenByMe);
            Close();
            World.Use(customer);
            OpenAt("Заказы");
            ClickAfter("№" + second + " ", "Отменить");
            // Cancelling returns all 1200 coins: 199 + 1200 = 1399.
            Assert.Equal(1399, Coins(customer));
            Assert.Equal("cancelled", Mine().State);

            // The order's days pass: it burns at the next scan and the coins come back.
            AskOrder(100, "");
            Click("Да");
            World.Run(1f);
            // Moves Created back by the order's whole lifetime in seconds plus one; with OrderDays
            // 3, for example, that is 259201 s, so the next scan sees the order as expired.
            ServerSide.State.Orders[Mine().Id].Created -= (long)(PluginConfig.OrderDays.Value * 86400f) + 1;
            World.Run(6f);
            // The 100 paid comes back: 1299 + 100 = 1399.
            Assert.Equal(1399, Coins(customer));
            Assert.Contains(customer.MessageHud.m_shown, m => m.m_text.Contains("сгорел"));

            // Coins spent between the question and «Да»: the bill cannot be paid, the order is cancelled.
            AskOrder(150, "");
            // 1399 − 1299 leaves 100 coins, fewer than the 150 asked, so the bill cannot be paid
            // at «Да».
            customer.LocalPlayer.GetInventory().RemoveItem("$item_coins", 1299);
            Click("Да");
            Assert.Equal(100, Coins(customer));
            Assert.Contains(customer.MessageHud.m_shown, m => m.m_text.StartsWith("Не хватает монет на заказ №" + Mine().Id));
            Close(); OpenAt("Заказы");
            // The window is reopened first so the profile read here is a fresh one.
            Assert.Equal("unpaid-expired", Mine().State);
            Close();
            World.Use(World.Client);
        }

        /// <summary>
        /// Static so the tab drawer registered at module load can read and change it.
        /// </summary>
        private static int _deals;

        /// <summary>Another plugin adds its tab at load, before any window is built (as in its Awake).</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterTradeTab() => PathTabs.Register("Торг", () =>
        {
            // The drawer runs each time the tab is drawn and reads _deals at that moment.
            PathTabs.Header("Торг у причала");
            PathTabs.Line("Сделок: " + _deals);
            PathTabs.Button("Торговать", () => _deals++);
        });

        [Fact]
        public void ExternalTabStandsBeforeHelp_ItsButtonRuns_RefreshRedraws()
        {
            World.Use(World.Client);
            OpenAt("Заказы");
            // The registered tab must be the last button before Help.
            List<string> tabs = Buttons().Select(Label).TakeWhile(l => l != "Помощь").ToList();
            Assert.Equal("Торг", tabs.Last());
            Click("Торг");
            Assert.Contains("Торг у причала", Lines());
            int before = _deals;
            Click("Торговать");
            Assert.Equal(before + 1, _deals);
            Assert.Contains("Сделок: " + before, Lines()); // drawn until the plugin asks to redraw
            // Refresh asks the window to redraw, and the short run lets the redraw happen.
            PathTabs.Refresh();
            World.Run(0.2f);
            Assert.Contains("Сделок: " + (before + 1), Lines());
            Close();
        }

        [Fact]
        public void OpenWindowTakesTheGamesInput_EscAndChatBindsStayWithTheField()
        {
            World.Use(World.Client);
            Player player = World.Client.LocalPlayer;
            // Reuses the player's controller or adds one, so TakeInput can be asked of it.
            var controller = player.gameObject.GetComponent<PlayerController>() ?? player.gameObject.AddComponent<PlayerController>();
            int ran = 0;
            new Terminal.ConsoleCommand("lannerix_window_bind", "", _ => ran++);
            Terminal.AddBind(KeyCode.K, "lannerix_window_bind");
            // The same command is bound to K in both the terminal binds and the ServerDevcommands
            // bind list, so either path running it raises ran.
            ServerDevcommands.BindManager.Binds.Add(new KeyValuePair<KeyCode, string>(KeyCode.K, "lannerix_window_bind"));
            try
            {
                OpenAt("Заказы");
                Assert.False(controller.TakeInput());
                // While the window is open, neither the controller nor the player takes game
                // input.
                Assert.False(player.TakeInput());

                Field("Поиск по названию").ActivateInputField(); // the player clicks into the field
                World.Run(0.2f);
                Input.keysDown.Add(KeyCode.Escape);
                Input.keysDown.Add(KeyCode.K);
                World.Client.Menu.Update();
                // Esc and K are queued together, and the menu and chat are updated directly, since
                // those are the places that open the menu or run binds.
                World.Client.Chat.Update();
                // With the field focused, no bound command is offered for K.
                Assert.Empty(ServerDevcommands.BindManager.GetBestKeyCommands());
                World.Run(0.2f);
                Assert.False(Menu.IsVisible());
                Assert.Equal(0, ran);
                Assert.True(Open); // Esc stayed with the field

                Click("Закрыть (Esc)");
                Assert.True(controller.TakeInput());
                // After closing, game input returns to the controller and the player.
                Assert.True(player.TakeInput());
                Input.keysDown.Add(KeyCode.K);
                World.Client.Chat.Update();
                Assert.Single(ServerDevcommands.BindManager.GetBestKeyCommands());
                // Clears the queued keys so they do not carry into later frames.
                Input.keysDown.Clear();
                Assert.Equal(1, ran);
            }
            finally
            {
                // The K binds are removed in finally so later tests press K without side effects.
                Terminal.GetBinds().Remove(KeyCode.K);
                ServerDevcommands.BindManager.Binds.RemoveAll(b => b.Key == KeyCode.K);
            }
        }

        [Fact]
        public void ForgeBonusAndRenownAreExportedForOtherMods()
        {
            var side = NewPlayer("Рагнгрим", 76561198000006608L);
            ClientSide.Request("choose", Crafts.Code(Craft.Smith));
            // Smith xp and the five Sea chapters give rank and renown for the exported functions
            // to report.
            Admin("path xp Рагнгрим smith 400");
            for (int ch = 1; ch <= 5; ch++) Admin("path seadeed Рагнгрим " + ch);
            string good = PluginConfig.GoodChance.Value, fine = PluginConfig.FineChance.Value;
            PluginConfig.GoodChance.Value = "100,100,100,100";
            // Good at 100 and Fine at 0 in all four entries make the crafted knife's quality
            // certain.
            PluginConfig.FineChance.Value = "0,0,0,0";
            try
            {
                Inventory bag = side.LocalPlayer.GetInventory();
                bag.AddItem("Wood", 2, 1, 0, 0L, "");
                bag.AddItem("Flint", 4, 1, 0, 0L, "");
                InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == "KnifeFlint");
                InventoryGui.instance.DoCrafting(side.LocalPlayer); // a Good item: the first chapter, rank 1
                World.Run(6f);
            }
            finally { PluginConfig.GoodChance.Value = good; PluginConfig.FineChance.Value = fine; }

            // Other mods read the forge bonus through an AppDomain data slot holding a
            // Func<string, float> keyed by prefab name.
            var forgeBonus = (Func<string, float>)AppDomain.CurrentDomain.GetData("elralix.Path.forgeBonus.v1");
            Assert.Equal(1, ClientSide.Profile.Rank);
            // A prefab of the player's craft gets the rank's default bonus; another craft's prefab
            // or an unknown one gets 0.
            Assert.Equal(PathSettings.DefaultForgeBonusByRank[1], forgeBonus("SwordIron"));
            Assert.Equal(0f, forgeBonus("ArmorIronChest")); // another craft's
            Assert.Equal(0f, forgeBonus("NoSuchPrefab"));
            var renown = (Func<string[]>)AppDomain.CurrentDomain.GetData("elralix.Path.renown.v1");
            // renown returns one to five lines, one of them starting with this player's name and
            // renown.
            Assert.InRange(renown().Length, 1, 5);
            Assert.Contains(renown(), l => l.StartsWith("Рагнгрим · " + ClientSide.Profile.Renown));

            Offline(side);
            // Once the player is offline, the bonus falls to 0.
            Assert.Equal(0f, forgeBonus("SwordIron"));
            World.Use(World.Client);
        }
    }
}
