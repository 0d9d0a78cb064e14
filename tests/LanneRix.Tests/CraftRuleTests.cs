/*
 * Unit tests drive one PathState directly with a fixed clock, seeded Random instances and settings
 * whose good and fine chances are all zero, so every grade, xp figure and message is
 * deterministic. Plain builds the settings, Smithy gives one player the smith craft, and Craft
 * wraps OnCraft for that player. Each test calls OnCraft, OnWorn, OnStack, seal or masterpiece
 * methods in a set order on one shared state, then checks the outcomes and the state's
 * dictionaries. The ItemKeys, Affixes, Stacks and ItemClass helpers are checked as plain static
 * functions.
 */
using System;
using System.Collections.Generic;
using LanneRix.Core;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The rules the crafting jobs rest on: craft and wear outcomes, seals, masterpieces, item keys, stacks.</summary>
    public class CraftRuleTests
    {
        /// <summary>
        /// One fixed time for every call, so periods and cooldowns are measured from the same
        /// point; only the masterpiece test steps past it, by 86400 seconds.
        /// </summary>
        private const long Now = 1_800_000_000L;
        /// <summary>
        /// Smith and Alt share the part before the slash and differ only after it, while Other has
        /// its own; the wear test refuses a wear by Alt as the crafter's own.
        /// </summary>
        private const string Smith = "76561198000000101/Ульф";
        private const string Alt = "76561198000000101/Ульфа";
        private const string Other = "76561198000000102/Рагна";

        private static PathSettings Plain()
        {
            // Zero in all four slots of both chance arrays keeps every plain craft at Common with
            // no affix, so only a seal or a masterpiece raises the grade; the list handed to
            // Validate is dropped.
            var s = new PathSettings { GoodChance = new[] { 0f, 0f, 0f, 0f }, FineChance = new[] { 0f, 0f, 0f, 0f } };
            s.Validate(new List<string>());
            return s;
        }

        private static PathState Smithy(PathSettings s)
        {
            var st = new PathState();
            st.Choose(s, Smith, "Ульф", Core.Craft.Smith, Now);
            return st;
        }

        /// <summary>
        /// Every craft uses a Random seeded with 3 and a count of 1, so runs roll the same; tier 2
        /// and a bronze sword weapon are the defaults.
        /// </summary>
        private static Outcome Craft(PathState st, PathSettings s, string uid, int tier = 2, string seal = null, bool masterpiece = false,
            string prefab = "SwordBronze", ItemKind kind = ItemKind.Weapon) =>
            st.OnCraft(s, Smith, "Ульф", uid, prefab, kind, tier, 1, Now, new Random(3), seal, masterpiece);

        [Fact]
        public void CraftIsRefusedForADuplicateOrForeignItem_PaysFullXpThreeTimes_AndStopsAtTheCap()
        {
            var s = Plain();
            // A cap of 5 accepted crafts in the period; the refused crafts below do not count
            // toward it.
            s.MaxCraftsPerPeriod = 5;
            var st = Smithy(s);

            Assert.True(Craft(st, s, "a1").Accepted);
            // The same uid again is refused, and so are armor and ammo, which are not the smith's
            // kinds.
            Assert.False(Craft(st, s, "a1").Accepted);
            Assert.False(Craft(st, s, "a2", prefab: "HelmetBronze", kind: ItemKind.Armor).Accepted);
            Assert.False(Craft(st, s, "a3", prefab: "ArrowWood", kind: ItemKind.Ammo).Accepted);
            // a1 then b1 and b2 pay 20 each, making three paid crafts; b3 still counts as a craft
            // but pays 0, and b4 reports the xp limit of 3.
            Assert.Equal(new[] { 20, 20, 0 }, new[] { Craft(st, s, "b1").Xp, Craft(st, s, "b2").Xp, Craft(st, s, "b3").Xp });
            Assert.Contains("исчерпан (3)", Craft(st, s, "b4").Message);
            // a1, b1, b2, b3 and b4 are the five accepted crafts, so b5 meets the cap of 5, gets
            // the CraftCap text and is not stored in Items.
            Outcome capped = Craft(st, s, "b5");

            Assert.False(capped.Accepted);
            Assert.Equal(PathTexts.CraftCap(5), capped.Message);
            Assert.False(st.Items.ContainsKey("b5"));
            // With zero chances the stored item keeps Common grade and no affix.
            Assert.Equal(Grade.Common, st.Items["a1"].Grade);
            Assert.Equal(Affix.None, st.Items["a1"].Affix);
        }

        [Fact]
        public void SealMakesFineOnlyAtItsTier_IsSpentOnce_AndASealSpentByAnotherIsSuspect()
        {
            var s = Plain();
            var st = Smithy(s);
            // A tier-2 seal for the smith; UsedBy and Delivered are read from this same record
            // after the crafts, so the state updates it in place.
            SealRecord seal = st.IssueSeal(Smith, 2, Now);

            // Order matters: a tier-3 craft leaves the tier-2 seal unspent, the tier-2 craft
            // spends it for Fine, and a third craft with it gets Common and no seal.
            Outcome other = Craft(st, s, "s1", tier: 3, seal: seal.Uid);
            Outcome fine = Craft(st, s, "s2", tier: 2, seal: seal.Uid);
            Outcome again = Craft(st, s, "s3", tier: 2, seal: seal.Uid);
            // Other gets his own seal and spends it on his own craft before the smith tries the
            // same uid.
            SealRecord foreign = st.IssueSeal(Other, 2, Now);
            st.Choose(s, Other, "Рагна", Core.Craft.Smith, Now);
            st.OnCraft(s, Other, "Рагна", "s4", "SwordBronze", ItemKind.Weapon, 2, 1, Now, new Random(1), foreign.Uid);
            Outcome stolen = Craft(st, s, "s5", tier: 2, seal: foreign.Uid);

            Assert.Equal((Grade.Common, ""), (other.Grade, other.SealUsed));
            Assert.Equal((Grade.Fine, seal.Uid), (fine.Grade, fine.SealUsed));
            Assert.Equal(s.FinePercent, fine.Value);
            Assert.Equal((Smith, true), (seal.UsedBy, seal.Delivered));
            Assert.Equal((Grade.Common, ""), (again.Grade, again.SealUsed));
            Assert.Equal("", stolen.SealUsed);
            // Only the attempt on a seal already spent by another player lands in SealSuspects,
            // keyed by the seal uid with the trier's key; reusing the smith's own spent seal adds
            // nothing.
            Assert.False(st.SealSuspects.ContainsKey(seal.Uid));
            Assert.Equal(Smith, st.SealSuspects[foreign.Uid].Key);
            Assert.Empty(st.UndeliveredSeals(Smith));
            // Tier 8 is outside what IssueSeal accepts, so it returns null instead of a record.
            Assert.Null(st.IssueSeal(Smith, 8, Now));
        }

        [Fact]
        public void WearCreditsTheCrafterOnceAndNeverForHisOwnOrUnknownItems()
        {
            var s = Plain();
            // One xp bonus per day for wears; renown is still paid beyond it.
            s.DailyWornBonuses = 1;
            var st = Smithy(s);
            Craft(st, s, "w1");
            Craft(st, s, "w2");

            Outcome own = st.OnWorn(s, "w1", Alt, "Ульфа", 1, Now);
            // An unknown uid is refused, and the wearer is recorded in Suspects under that uid.
            Outcome unknown = st.OnWorn(s, "w9", Other, "Рагна", 1, Now);
            Outcome first = st.OnWorn(s, "w1", Other, "Рагна", 1, Now);
            // A second wearer of w1 is refused, because each uid credits its crafter once.
            Outcome second = st.OnWorn(s, "w1", "76561198000000103/Кетиль", "Кетиль", 1, Now);
            // w2 is accepted but over the daily limit of 1, so it pays 5 renown and 0 xp; with
            // w1's 5 the smith ends at 10 renown.
            Outcome overCap = st.OnWorn(s, "w2", Other, "Рагна", 1, Now);

            Assert.False(own.Accepted);
            Assert.False(unknown.Accepted);
            Assert.Equal(Other, st.Suspects["w9"].Key);
            Assert.True(first.Accepted);
            Assert.Equal((50, Smith, "Рагна носит ваше изделие: +5 Славы, +50 опыта"), (first.Xp, first.CrafterKey, first.Message));
            Assert.False(second.Accepted);
            Assert.Equal((true, 0, "Рагна носит ваше изделие: +5 Славы"), (overCap.Accepted, overCap.Xp, overCap.Message));
            Assert.Equal(10, st.Profiles[Smith].Renown);
            Assert.Equal(Other, st.Items["w1"].Wearer);
        }

        [Fact]
        public void MasterpieceNeedsAGrandMasterAPreparedNameTheFlagAndTheCooldown()
        {
            var s = Plain();
            var st = Smithy(s);

            Assert.StartsWith("Шедевр может создать только Великий мастер", st.PrepareMasterpiece(s, Smith, "Ульф", "Гром", Now));
            // Three chapters in the smith craft are what the test sets to pass the Grand Master
            // check.
            st.Profiles[Smith].Of(Core.Craft.Smith).Chapters = 3;
            // "Гром!" and a 25-letter name are refused, while "  Гром-2 " is accepted with its
            // surrounding spaces trimmed.
            Assert.StartsWith("Имя Шедевра", st.PrepareMasterpiece(s, Smith, "Ульф", "Гром!", Now));
            Assert.StartsWith("Имя Шедевра", st.PrepareMasterpiece(s, Smith, "Ульф", new string('я', 25), Now));
            Assert.Equal("Шедевр не готовился.", st.CancelMasterpiece(Smith));
            Assert.StartsWith("Шедевр «Гром-2» готов", st.PrepareMasterpiece(s, Smith, "Ульф", "  Гром-2 ", Now));
            // A prepared name alone does not make a masterpiece: m1 lacks the flag, while m2 has
            // it at tier 3 and gets the tier-3 trophy name.
            Outcome unflagged = Craft(st, s, "m1");
            Outcome master = Craft(st, s, "m2", tier: 3, masterpiece: true);

            Assert.NotEqual(Grade.Masterpiece, unflagged.Grade);
            Assert.Equal((Grade.Masterpiece, "Гром-2", "TrophyBonemass"), (master.Grade, master.MasterpieceName, master.Trophy));
            // The two affixes differ and both take MasterpiecePercent; the prepared name is
            // cleared once used.
            Assert.NotEqual(master.Affix, master.Affix2);
            Assert.Equal((s.MasterpiecePercent, s.MasterpiecePercent), (master.Value, master.Value2));
            Assert.Equal(PathTexts.Masterpiece("Ульф", "Гром-2"), Assert.Single(master.Announcements));
            Assert.Equal("SwordBronze", Assert.Single(master.Masterpieces).Prefab);
            Assert.Equal("", st.Profiles[Smith].MasterpieceName);
            // One day later the cooldown still refuses a new name, and a flagged craft with no
            // prepared name stays below Masterpiece.
            Assert.StartsWith("Следующий Шедевр — после", st.PrepareMasterpiece(s, Smith, "Ульф", "Буря", Now + 86400));
            Assert.NotEqual(Grade.Masterpiece, Craft(st, s, "m3", masterpiece: true).Grade);
            // Tier 8 has no trophy, shown by the empty string.
            Assert.Equal("", Masterpieces.TrophyFor(8));
        }

        [Fact]
        public void ItemKeysKeepOnlyTheirOwnKeys_AndTheTooltipBlockClampsTheEffect()
        {
            // A key of another mod and the event rewards id sit beside the written keys; both
            // survive the writes and stay out of snapshots.
            var data = new Dictionary<string, string> { ["other.mod"] = "x", [ItemKeys.EventRewardsId] = "r1" };
            ItemKeys.WriteMasterpiece(data, "Мастер Ульф", Affix.Sharp, 30f, Affix.Light, 5f, "Гром");

            // With a cap of 10, Sharp's written 30 is shown as +10 % in the block.
            string block = ItemKeys.TooltipBlock(data, 10f);
            // The snapshot holds the seven keys WriteMasterpiece added and nothing else.
            var copy = ItemKeys.Snapshot(data);
            // Rewriting as Common removes the name, grade and affix keys, leaving the foreign key,
            // the rewards id and the stamp in that order, so the tooltip then shows only the stamp
            // line.
            ItemKeys.Write(data, "Мастер Ульф", Grade.Common, Affix.Sharp, 5f);

            Assert.Equal("\n\n<color=#ffd24a>«Гром»</color>\n<color=#e8c070>Шедевр · Острота: +10 % урона · Лёгкость: −10 % веса</color>"
                + "\nКлеймо: Мастер Ульф", block);
            Assert.Equal(7, copy.Count);
            Assert.DoesNotContain("other.mod", copy.Keys);
            Assert.DoesNotContain(ItemKeys.EventRewardsId, copy.Keys);
            Assert.Equal(new[] { "other.mod", ItemKeys.EventRewardsId, ItemKeys.StampKey }, data.Keys);
            Assert.Equal("\n\nКлеймо: Мастер Ульф", ItemKeys.TooltipBlock(data, 10f));
            // An empty stamp yields no block at all.
            Assert.Equal("", ItemKeys.TooltipBlock(new Dictionary<string, string> { [ItemKeys.StampKey] = "" }, 10f));
            // A value that does not parse as a number makes TryAffix fail.
            Assert.False(ItemKeys.TryAffix(new Dictionary<string, string> { [ItemKeys.AffixKey] = "sharp", [ItemKeys.ValueKey] = "много" }, out _, out _));
            // Clamp turns NaN into 0, and even with a cap of 60 it gives 25 for 40.
            Assert.Equal((0f, 25f), (Affixes.Clamp(float.NaN, 10f), Affixes.Clamp(40f, 60f)));
        }

        [Fact]
        public void StackChanceFadesWithStockXpStaysInTheDailyCap_AndAHerbalistKeepsARecipesTopTier()
        {
            var s = Plain();
            s.StackXpPerDay = 10;
            var st = new PathState();
            string herb = "76561198000000104/Гудрун";
            st.Choose(s, herb, "Гудрун", Core.Craft.Herbalist, Now);

            // 6 and then 4 fill the daily limit of 10 exactly, so the third stack pays 0 while
            // MeadTasty still counts as the second new recipe.
            Outcome first = st.OnStack(s, herb, "Гудрун", "MeadHealthMinor", ItemKind.Cauldron, 3, 2, 1);
            Outcome higher = st.OnStack(s, herb, "Гудрун", "MeadHealthMinor", ItemKind.Cauldron, 5, 1, 1);
            Outcome spent = st.OnStack(s, herb, "Гудрун", "MeadTasty", ItemKind.Cauldron, 1, 1, 1);
            // Ammo is not a herbalist's kind, so the stack is refused.
            Outcome wrongCraft = st.OnStack(s, herb, "Гудрун", "ArrowWood", ItemKind.Ammo, 1, 1, 1);

            Assert.Equal((6, 4, 0), (first.Xp, higher.Xp, spent.Xp));
            Assert.Contains("новый рецепт (всего 1)", first.Message);
            Assert.DoesNotContain("новый рецепт", higher.Message);
            Assert.StartsWith("Ремесло: опыт за стопки на этот период исчерпан, предел 10, новый рецепт (всего 2)", spent.Message);
            Assert.False(wrongCraft.Accepted);
            // The recipe keeps its higher tier: 5 from the second stack, not the 3 from the first.
            Assert.Equal(5, st.Profiles[herb].Recipes["MeadHealthMinor"]);
            // At 40 % the chance is 0.4 with stock 10 against 10, halves to 0.2 at 12 and reaches
            // 0 at 30; 150 % caps at 1 and NaN gives 0.
            Assert.Equal(0.4d, Stacks.PathChance(40f, 10, 10), 6);
            Assert.Equal(0.2d, Stacks.PathChance(40f, 10, 12), 6);
            Assert.Equal(0d, Stacks.PathChance(40f, 10, 30));
            Assert.Equal(1d, Stacks.PathChance(150f, 10, 0));
            Assert.Equal(0d, Stacks.PathChance(float.NaN, 10, 0));
            // A chance of 1 rolls every one of the 3 batches.
            Assert.Equal(3, Stacks.Roll(1d, 3, new Random(1)));
            Assert.Equal(0, Stacks.Xp(2, 3, 12, 10));
            // The cauldron station makes a stack the Cauldron kind even under the Bows skill; with
            // the flag set and no station it is None.
            Assert.Equal(ItemKind.Cauldron, ItemClass.StackKind(9, "Bows", 100, false, ItemClass.CauldronStation));
            Assert.Equal(ItemKind.None, ItemClass.StackKind(9, "Bows", 100, true, ""));
            // ElementalMagic classifies as no kind, while Axes classifies as Tool.
            Assert.Equal(ItemKind.None, ItemClass.Classify(4, "ElementalMagic", 1, false));
            Assert.Equal(ItemKind.Tool, ItemClass.Classify(3, "Axes", 1, false));
        }
    }
}
