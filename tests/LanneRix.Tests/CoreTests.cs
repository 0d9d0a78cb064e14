/*
 * Exercises Core rules with no game world: a craft with forced grade odds and a seeded Random, the
 * profile view's round trip through its own text, the state file's read-back and refusal of
 * damaged text, the clamping in settings validation, and raft ship parsing. Each test builds its
 * own PathState and uses a fixed clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The Core rules as the server drives them: crafts, the profile sheet, the state file, settings.</summary>
    public class CoreTests
    {
        private const long Now = 1_800_000_000L;

        private static PathSettings Settings()
        {
            var s = new PathSettings();
            s.Validate(new List<string>());
            return s;
        }

        [Fact]
        public void CraftGetsGradeAffixStampAndXp_AndTheSheetSurvivesTheWire()
        {
            var s = Settings();
            // A 0% good chance and a 100% fine chance in the first slot make this craft come out
            // Fine, and the seed 7 fixes the rest of the roll.
            s.GoodChance[0] = 0f;
            s.FineChance[0] = 100f;
            var st = new PathState();
            string key = Profile.KeyOf("76561198000000001", "Бьорн");
            long period = Period.Of(Now, s.ResetOffsetHours, s.ResetHours);
            st.Choose(s, key, "Бьорн", Craft.Smith, Now);

            // Tier 3 is passed, so the XP must be CraftXpPerTier times 3.
            Outcome o = st.OnCraft(s, key, "Бьорн", "uid-1", "SwordIron", ItemKind.Weapon, 3, period, Now, new Random(7));

            Assert.True(o.Accepted);
            Assert.Equal(Grade.Fine, o.Grade);
            Assert.NotEqual(Affix.None, o.Affix);
            Assert.True(o.Value > 0f);
            Assert.NotEqual("", o.Stamp);
            Assert.Equal(s.CraftXpPerTier * 3, o.Xp);
            Assert.True(st.Items.ContainsKey("uid-1"));

            Profile p = st.For(key, "Бьорн");
            p.DomeLevel = 1; p.DomeKey = "5:7"; p.KellWins = 2;
            p.RaftMeters = 321; p.CartGranted = true; p.CartMeters = 1234;
            // The view is built, serialized and parsed back. A fresh profile shows every
            // configured unlock closed, and the dome, raft and cart values set above survive.
            var v = ProfileView.Parse(ProfileView.Build(st, s, key, "Бьорн", period, Now).Serialize());

            Assert.Equal("Бьорн", v.Name);
            Assert.Equal(Craft.Smith, v.Craft);
            Assert.Equal(o.Xp, v.Xp);
            Assert.Equal(s.BuildUnlocks.Select(u => u.Prefab), v.Unlocks.Select(u => u.Prefab));
            Assert.All(v.Unlocks, u => Assert.False(u.Open));
            Assert.True(v.DomeKnown && v.DomeTaken);
            Assert.Equal(("5:7", s.DomeRight, s.DomeRadius, 2), (v.DomeKey, v.DomeRight, v.DomeRadius, v.KellWins));
            Assert.True(v.RaftKnown);
            Assert.Equal((321L, (long)s.RaftTitleMeters), (v.RaftMeters, v.RaftTitleMeters));
            Assert.True(v.CartKnown && v.CartGranted && !v.CartTaken);
            Assert.Equal((1234L, s.CartRight), (v.CartMeters, v.CartRight));
        }

        [Fact]
        public void StateFileReadsBackTheProfiles_AndRefusesADamagedFile()
        {
            var s = Settings();
            var st = new PathState();
            string key = Profile.KeyOf("76561198000000002", "Сигрид");
            st.Choose(s, key, "Сигрид", Craft.Armorer, Now);
            st.OnCraft(s, key, "Сигрид", "uid-2", "ArmorIronChest", ItemKind.Armor, 3, 1, Now, new Random(1));
            string text = StateFile.Serialize(st);

            PathState back = StateFile.Parse(text);

            Profile p = back.Profiles[key];
            Assert.Equal(("Сигрид", Craft.Armorer), (p.Name, p.Craft));
            Assert.Equal(st.Profiles[key].Armorer.Xp, p.Armorer.Xp);
            Assert.Equal("ArmorIronChest", back.Items["uid-2"].Prefab);
            // One extra character after the craft field, or a profile line cut after its key, must
            // throw instead of loading partial data.
            Assert.Throws<FormatException>(() => StateFile.Parse(text.Replace("\tСигрид\tarmorer\t", "\tСигрид\tarmorer\tx")));
            Assert.Throws<FormatException>(() => StateFile.Parse("profile\t" + key));
        }

        [Fact]
        public void ValidateClampsABadValueAndWarns()
        {
            // RaftNecks 50 is clamped to 12. The falling step 300 to 200 in RankXp is repaired so
            // that index 2 exceeds index 1, and each fix adds a warning starting with its name.
            var s = new PathSettings { RaftNecks = 50, RankXp = new[] { 0, 300, 200, 900 } };
            var warnings = new List<string>();

            s.Validate(warnings);

            Assert.Equal(12, s.RaftNecks);
            Assert.Contains(warnings, w => w.StartsWith("RaftNecks"));
            Assert.Contains(warnings, w => w.StartsWith("RankXp"));
            Assert.True(s.RankXp[2] > s.RankXp[1]);
        }

        [Fact]
        public void RaftRightParsesAgainstRaftPrefabsOnly()
        {
            var warnings = new List<string>();

            // The default raft ship parses when checked against the raft prefabs, giving id
            // aegir_tub and prefab Raft. Without that list it is refused, with a single warning
            // that names Karve.
            SeaShipDef raft = Sea.ParseShip(Raft.DefaultShip, "SeaShipRaft", warnings, Sea.RaftPrefabs);
            SeaShipDef asShip = Sea.ParseShip(Raft.DefaultShip, "SeaShipPass", warnings);

            Assert.Equal(("aegir_tub", "Raft"), (raft.Id, raft.Prefab));
            Assert.True(Sea.IsRaftPrefab(raft.Prefab));
            Assert.Null(asShip);
            Assert.Single(warnings);
            Assert.Contains("Karve", warnings[0]);
        }
    }
}
