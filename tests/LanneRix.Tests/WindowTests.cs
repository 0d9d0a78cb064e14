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
using Xunit.Abstractions;

namespace LanneRix.Tests
{
    /// <summary>The Path window (F8) driven as a player drives it, and the requests its buttons send.</summary>
    public class WindowTests
    {
        private readonly ITestOutputHelper _out;
        public WindowTests(ITestOutputHelper o) { _out = o; }

        private static void Press(KeyCode key, float seconds = 0.2f) { Input.keysDown.Add(key); World.Run(seconds); }

        private static GameObject Panel => GUIManager.CustomGUIFront.transform.Find("LanneRixWindow")?.gameObject;

        private static IEnumerable<Button> Buttons() => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>();

        private static string Label(Button b) => b.GetComponentInChildren<Text>().text;

        private static void Click(string label)
        {
            Button b = Buttons().First(x => Label(x) == label);
            b.onClick.Invoke();
            World.Run(0.5f);
        }

        private static List<string> Lines() =>
            GUIManager.CustomGUIFront.GetComponentsInChildren<TMP_Text>().Select(t => t.text)
                .Concat(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text)).ToList();

        private static bool Open => Panel != null && Panel.activeSelf;

        /// <summary>Opens the window on the client in use (F8) at the given tab, with the newest profile drawn.</summary>
        private static void OpenAt(string tab)
        {
            if (!Open) Press(KeyCode.F8);
            Assert.True(Open);
            Button b = Buttons().First(x => Label(x) == tab);
            if (b.interactable) Click(tab);
        }

        private static void Close() { if (Open) Press(KeyCode.Escape); }

        [Fact]
        public void HotkeyOpensTheTabs_LoadingUntilProfile_EscAndCloseButton_OfflineMessage()
        {
            // A player who has just logged in presses F8 before the profile has come.
            var ulf = World.Session.Connect("Ульф", "Steam_76561198000000061", 76561198000000061L, new Vector3(30f, 30f, 30f));
            World.Use(ulf);
            Close();
            Press(KeyCode.F8, 0.1f);
            Assert.Contains("Загрузка…", Lines());
            Assert.Equal(new[] { "Герой", "Ремесло", "Саги", "Руны", "Заказы" },
                Buttons().Select(Label).Take(5));
            Assert.Equal("Помощь", Buttons().Select(Label).Last(l => l != "Закрыть (Esc)"));
            World.Run(1f);
            Assert.Contains("Ульф", Lines());

            Click("Саги");
            foreach (string sub in new[] { "Мастер", "Биомы", "Море", "Охота", "Плот и телега" }) Assert.Contains(sub, Buttons().Select(Label));
            Click("Помощь");
            Assert.Equal(HelpPages.Titles, Buttons().Select(Label).SkipWhile(l => l != "Начало").Take(8));
            Assert.Contains(Lines(), l => l.Contains("сейчас " + PluginConfig.Hotkey.Value));
            Click("Жители");
            Assert.Contains("Жители", Lines());

            Press(KeyCode.Escape);
            Assert.False(Open);
            Press(KeyCode.F8);
            Click("Закрыть (Esc)");
            Assert.False(Open);

            // Бьорн's game now has no link to the server: F8 only tells where «Путь» works.
            World.Session.Enter(World.Client);
            Press(KeyCode.F8);
            Assert.False(Open);
            Assert.Contains(World.Client.MessageHud.m_shown, m => m.m_text.Contains("работает на сервере"));
            World.Use(World.Client);
        }

        /// <summary>A new player in the world, whom the plugin's client half now serves.</summary>
        private static GameSession.Side NewPlayer(string name, long id)
        {
            var side = World.Session.Connect(name, "Steam_" + id, id, new Vector3(id % 100, 30f, 20f));
            World.Use(side);
            World.Run(5.5f); // the server's scan binds the player to a profile
            return side;
        }

        [Fact]
        public void CraftIsChosenAndSwitchedFromTheCraftTab()
        {
            NewPlayer("Сигрид", 76561198000000062L);
            OpenAt("Ремесло");
            Click("Стать: " + Crafts.Name(Craft.Smith));
            Assert.Contains(Lines(), l => l.StartsWith("Стать: " + Crafts.Name(Craft.Smith) + "?"));
            Click("Да");
            Assert.Equal(Craft.Smith, ClientSide.Profile.Craft);
            Assert.Contains("Сменить ремесло можно после " + ClientSide.Profile.NextSwitch + ".", Lines());
            Assert.NotEqual("", ClientSide.Profile.NextSwitch);

            float days = PluginConfig.SwitchCooldownDays.Value;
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

        private static string Admin(string line)
        {
            string answer = null;
            AdminChannel.Submit(line, "admin", "", r => answer = r);
            World.Run(0.5f);
            return answer;
        }

        [Fact]
        public void TitleIsChosenOnTheHeroTab_AndOtherPlayersSeeIt()
        {
            var side = NewPlayer("Хальвдан", 76561198000000063L);
            for (int ch = 1; ch <= 5; ch++) Admin("path seadeed Хальвдан " + ch); // the Sea saga earns a title
            OpenAt("Герой");
            Click("Хозяин морей");
            Assert.Equal("Хозяин морей", ClientSide.Profile.Title);
            Assert.Contains("[x] Хозяин морей", Buttons().Select(Label));
            Close();
            int logged = Plugin.Log.Lines.Count;
            World.Run(5.5f); // the server's scan sends the new title table to every client

            Assert.Equal(World.Session.Clients.Count, Plugin.Log.Lines.Skip(logged).Count(l => l.Contains("Путь: титулы:")));
            World.Session.Enter(World.Client);
            Assert.Equal("Хальвдан, Хозяин морей", side.LocalPlayer.GetHoverName());
            World.Use(World.Client);
        }

        [Fact]
        public void RunesArePutOnAndTakenOff_TheEffectFollows_ShelterOnlyUnderOwnDome()
        {
            const long id = 76561198000000064L;
            var side = NewPlayer("Торгерд", id);
            foreach (string deed in new[] { "hunt", "trial", "treasure" }) Admin("path deed Торгерд " + deed + " 1"); // «Лёгкий шаг»
            World.Session.Enter(World.Session.Server);
            Elralix.Deeds.DeedBus.Publish("trial", "kell_plus", 5, "victory", new[] { id }, new[] { "Торгерд" }, _ => { }); // «Зимний покров»
            ZDO generator = ZDOMan.instance.CreateNewZDO(side.LocalPlayer.transform.position + new Vector3(3f, 0f, 0f), DomeWatch.PrefabHash);
            generator.Set(ZDOVars.s_creator, id);
            generator.Set(ZDOVars.s_fuel, 5f);
            ZNetScene.instance.CreateObject(generator);
            World.Run(0.5f);
            SEMan seman = side.LocalPlayer.GetSEMan();
            float Regen() { float r = 1f; seman.ModifyStaminaRegen(ref r); return r; }

            OpenAt("Руны");
            Click("Поставить");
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
            Assert.Equal(1.15f, Regen(), 3);
            var hit = new HitData(100f);
            seman.OnDamaged(hit, null);
            Assert.Equal(85f, hit.GetTotalDamage(), 3);
            side.LocalPlayer.transform.position += new Vector3(60f, 0f, 0f); // out of the dome
            World.Run(1f);
            Assert.Equal(1f, Regen());

            float swap = PluginConfig.RuneSwapHours.Value;
            PluginConfig.RuneSwapHours.Value = 0f;
            try
            {
                OpenAt("Руны");
                Click("Снять");
                Click("Снять");
            }
            finally { PluginConfig.RuneSwapHours.Value = swap; }
            Assert.False(seman.HaveStatusEffect(RunesEffect.Hash));
            side.LocalPlayer.transform.position -= new Vector3(60f, 0f, 0f);
            Close();
            World.Use(World.Client);
        }
    }
}
