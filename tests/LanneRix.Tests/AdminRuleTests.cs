/*
 * Checks the pure Core rules behind the admin verbs without a running game world. A fixed clock,
 * validated default settings and a fresh PathState feed each test. Deeds are queued, bound to a
 * player and counted into sagas. Saga rewards and build unlocks are parsed from settings text and
 * judged against a profile's saga progress. The ledger and the raft, cart and dome files are
 * serialized and read back, and damaged copies must throw FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The rules under the admin verbs, deeds, saga rewards, build unlocks and the server's files.</summary>
    public class AdminRuleTests
    {
        /// <summary>
        /// A fixed clock, so deed times, ledger stamps and file contents never depend on the real
        /// time.
        /// </summary>
        private const long Now = 1_800_000_000L;

        /// <summary>
        /// Default settings run through Validate once, with its warnings discarded, as the server
        /// would use them.
        /// </summary>
        private static PathSettings Settings()
        {
            var s = new PathSettings();
            s.Validate(new List<string>());
            return s;
        }

        /// <summary>
        /// Applies one admin deed per kind, all at the same tier and time, to a profile that is
        /// already bound.
        /// </summary>
        private static void Deeds(PathState st, PathSettings s, Profile p, int tier, params string[] kinds)
        {
            foreach (string kind in kinds) st.AdminDeed(s, p, kind, tier, Now);
        }

        [Fact]
        public void DeedsCountOnlyVictoriesOfKnownKinds_WaitForTheirPlayer_AndFillTheSagaOnce()
        {
            // ChapterOf gives a chapter index or -1. Among these six calls, only siege at tier 5
            // and seadragon at tier 7 with "found" get chapter 0. A defeat, an unknown kind, or a
            // known kind at the wrong tier gives -1.
            Assert.Equal((0, -1, 0, -1, -1, -1), (Sagas.ChapterOf("siege", 5, "victory"), Sagas.ChapterOf("siege", 4, "victory"),
                Sagas.ChapterOf("seadragon", 7, "found"), Sagas.ChapterOf("hunt", 8, "victory"), Sagas.ChapterOf("raid", 3, "defeat"),
                Sagas.ChapterOf("duel", 3, "victory")));

            var s = Settings();
            // The pending queue is capped at two, so the third victory for the not-yet-bound
            // player reports one dropped deed.
            s.PendingDeedsMax = 2;
            var st = new PathState();
            Assert.True(st.OnDeed(s, "hunt", 4, "victory", 42L, "Эйрик", Now).Queued);
            st.OnDeed(s, "trial", 4, "victory", 42L, "Эйрик", Now);
            Assert.Equal(1, st.OnDeed(s, "treasure", 4, "victory", 42L, "Эйрик", Now).Dropped);
            // A defeat is not a deed, so it is not queued even while the queue has room.
            Assert.False(st.OnDeed(s, "hunt", 4, "defeat", 42L, "Эйрик", Now).Queued);

            // Binding matches queued deeds by player id and applies them to the new profile, so
            // the pending list empties. The resulting mask 0b110 sets two bits, one for each kept
            // deed, and each produces a chapter message.
            DeedOutcome bound = st.BindPlayer(s, "Steam_1/Эйрик", "Эйрик", 42L, Now);
            Profile p = st.Profiles["Steam_1/Эйрик"];
            Assert.Equal(0b110, p.Sagas[4].Mask);
            Assert.Empty(st.Pending);
            Assert.Equal(2, bound.Messages.Count(m => m.Value.StartsWith("Сага Гор: глава")));
            // A second platform key with the same name and id is refused, and the conflict names
            // the key already bound.
            Assert.Equal("Steam_1/Эйрик", st.BindPlayer(s, "Xbox_9/Эйрик", "Эйрик", 42L, Now).Conflict);

            // This deed raises Awarded to 1. Repeating the same kind at the same tier is then
            // refused, and renown stays unchanged.
            Deeds(st, s, p, 4, "hunt");
            Assert.Equal(1, p.Sagas[4].Awarded);
            int renown = p.Renown;
            Assert.False(st.AdminDeed(s, p, "hunt", 4, Now).Applied);
            Assert.Equal(renown, p.Renown);
            // DeedOutcome.Add merges outcomes. Once the last two kinds fill the saga, Awarded
            // becomes 2, and the full-saga announcement, seal, chronicle entry and changed-profile
            // key each appear exactly once.
            DeedOutcome full = new DeedOutcome();
            full.Add(st.AdminDeed(s, p, "order", 4, Now));
            full.Add(st.AdminDeed(s, p, "raid", 4, Now));
            Assert.Equal(2, p.Sagas[4].Awarded);
            Assert.Equal(new[] { PathTexts.SagaFull("Эйрик", 4) }, full.Announcements);
            Assert.Single(full.Seals, x => x.Tier == 4 && x.Owner == p.Key);
            Assert.Single(full.Chronicle, c => c.Tier == 4 && c.Full && c.PlayerId == 42L);
            Assert.Equal(new[] { p.Key }, full.ProfileChanged);
        }

        [Fact]
        public void FindTakesAKeyOrOneName_AndRefusesNamesakes()
        {
            var st = new PathState();
            st.For("Steam_1/Ульф Рыжий", "Ульф Рыжий");
            st.For("Steam_2/Астрид", "Астрид");
            st.For("Steam_3/Астрид", "Астрид");

            Assert.Equal("Steam_1/Ульф Рыжий", st.Find("  ульф рыжий ", out _).Key);
            Assert.Equal("Steam_3/Астрид", st.Find("Steam_3/Астрид", out _).Key);
            Assert.Null(st.Find("Астрид", out string namesakes));
            Assert.Contains("Steam_2/Астрид, Steam_3/Астрид", namesakes);
            Assert.Null(st.Find("Бруни", out string missing));
            Assert.Equal("персонаж «Бруни» не найден", missing);
            Assert.Null(st.Find(" ", out string empty));
            Assert.StartsWith("укажите персонажа", empty);
        }

        [Fact]
        public void SagaRewardsParseWithWarnings_AreDueForFullSagasOnly_AndAreGivenOnce()
        {
            var warnings = new List<string>();
            // Only the valid parts survive: axe+hoe at tier 5 and cloak at tier 6. The other
            // malformed items (the repeated hoe, tier 9, a leading plus, an id with a space, an
            // empty tier, an empty id) yield five warnings between them.
            var map = SagaRewards.Parse("5:axe+hoe, 5:hoe ,9:x,+6:y,6:bad id+cloak,:z, 7:", warnings);

            Assert.Equal("5:axe+hoe, 6:cloak", SagaRewards.Describe(map));
            Assert.Equal(5, warnings.Count);

            var s = Settings();
            var st = new PathState();
            Profile p = st.For("Steam_1/Ингрид", "Ингрид");
            Deeds(st, s, p, 5, "hunt", "trial", "treasure", "order", "raid");
            Deeds(st, s, p, 6, "hunt", "trial", "treasure");
            var ledger = new SagaRewardLedger();
            var tried = new HashSet<string>();
            var asked = new List<string>();
            // The enqueue stub records each reward reason and returns an error text for hoe. A
            // non-null return counts as a failed delivery.
            Func<SagaRewardDue, string> enqueue = d => { asked.Add(d.Reason); return d.RewardId == "hoe" ? "нет награды" : null; };

            // Both tier-5 rewards are due because that saga is full. Tier 6 has only three deeds,
            // so cloak is not due. Only the successful axe is marked in the ledger, which is then
            // dirty.
            var first = SagaRewards.Give(p, map, ledger, enqueue, tried, Now);
            Assert.Equal(new[] { "path:saga:5:axe", "path:saga:5:hoe" }, asked);
            Assert.Equal("нет награды", first.Single(r => r.Due.RewardId == "hoe").Error);
            Assert.True(ledger.Has(p.Key, 5, "axe") && !ledger.Has(p.Key, 5, "hoe") && ledger.Dirty);
            // The same call again asks for nothing. Axe is in the ledger, and hoe is in the tried
            // set, which holds failed attempts until it is cleared.
            Assert.Empty(SagaRewards.Give(p, map, ledger, enqueue, tried, Now));
            tried.Clear();
            // With the tried set cleared and an enqueue that always succeeds, only hoe is still
            // due, which leaves two ledger entries.
            Assert.Single(SagaRewards.Give(p, map, ledger, d => null, tried, Now));
            Assert.Equal(2, ledger.Entries.Count);
            Assert.Contains("поставлена в очередь", SagaRewards.Report(p, map, ledger, 3));
        }

        [Fact]
        public void TheSagaRewardLedgerReadsBack_AndRefusesADamagedFile()
        {
            var ledger = new SagaRewardLedger();
            Assert.True(ledger.Mark("Steam_1/Ингрид", 5, "axe", Now));
            Assert.False(ledger.Mark("Steam_1/Ингрид", 5, "axe", Now + 1));
            string text = ledger.Serialize();

            // The parse accepts CRLF line ends and a repeated copy of the given lines. The
            // duplicate collapses into one entry, and a freshly parsed ledger is not dirty.
            SagaRewardLedger back = SagaRewardLedger.Parse(text.Replace("\n", "\r\n") + text.Substring(text.IndexOf("given")));

            Assert.True(back.Has("Steam_1/Ингрид", 5, "axe"));
            Assert.Single(back.Entries);
            Assert.False(back.Dirty);
            // Each damaged variant must throw: a given line without the text that precedes it, a
            // changed version line, tier 8, an id containing a colon, an unknown record kind, and
            // a non-numeric timestamp.
            foreach (string bad in new[] { "given\tk\t5\taxe\t1\n", "version\t2\n", text.Replace("\t5\t", "\t8\t"),
                         text.Replace("\taxe\t", "\ta:x\t"), text + "taken\tk\n", text.Replace("\t" + Now, "\tвчера") })
                Assert.Throws<FormatException>(() => SagaRewardLedger.Parse(bad));
        }

        [Fact]
        public void BuildUnlocksParseWithWarnings_OpenAtTheirLevel_AndReportOnlyNewlyOpened()
        {
            var warnings = new List<string>();
            // Mode and sea names are case-insensitive, and a tier number maps to its biome name,
            // so 3 is described as Swamp. The second stone and every item after it are dropped,
            // with seven warnings in all.
            var list = BuildUnlocks.Parse("stone:Swamp:PASS, tower:3:full,calm:SEA:pass, stone:Plains:pass,bad,x:Ocean:pass,y:8:pass,z:-1:pass,w:2:half,a b:2:pass,", warnings);

            Assert.Equal("stone:Swamp:pass,tower:Swamp:full,calm:sea:pass", BuildUnlocks.Describe(list));
            Assert.Equal(7, warnings.Count);
            // Known keeps only unlocks whose prefab exists on the server. It adds a warning for
            // each missing one, as for stone here.
            Assert.Equal(new[] { "tower" }, BuildUnlocks.Known(list, n => n == "tower", warnings).Select(u => u.Prefab));
            Assert.Contains(warnings, w => w.Contains("постройки stone на сервере нет"));

            var p = new Profile { Key = "Steam_1/Бруни", Name = "Бруни" };
            var views = new List<ProfileView> { new ProfileView { Unlocks = BuildUnlocks.Views(list, p) } };
            // The three views trace opening. With tier 3 Awarded at 1, the pass unlock stone
            // opens. At Awarded 2, the full unlock tower opens, and SeaAwarded 1 opens calm.
            p.SagaOf(3).Awarded = 1;
            views.Add(new ProfileView { Unlocks = BuildUnlocks.Views(list, p) });
            p.SagaOf(3).Awarded = 2;
            p.SeaAwarded = 1;
            views.Add(new ProfileView { Unlocks = BuildUnlocks.Views(list, p) });

            Assert.Equal(new[] { false, false, false }, views[0].Unlocks.Select(u => u.Open));
            Assert.Equal(new[] { "stone" }, BuildUnlocks.NewlyOpen(views[0], views[1]).Select(u => u.Prefab));
            Assert.Equal(new[] { "tower", "calm" }, BuildUnlocks.NewlyOpen(views[1], views[2]).Select(u => u.Prefab));
            Assert.Empty(BuildUnlocks.NewlyOpen(views[2], views[2]));
            // NewlyOpen reports unlocks open in the later view but closed in the earlier one.
            // Identical views give nothing, and a null earlier view gives nothing either.
            Assert.Empty(BuildUnlocks.NewlyOpen(null, views[2]));
            Assert.Contains("tower (Болота, полная) — открыта", BuildUnlocks.Report(p, list));
        }

        [Fact]
        public void SideFilesReadBack_AndADamagedOneChangesNothing()
        {
            var s = Settings();
            var st = new PathState();
            Profile p = st.For("Steam_1/Хальвдан", "Хальвдан");
            st.BindPlayer(s, p.Key, p.Name, 7L, Now);
            st.AdminRaftMeters(s, p, 250, Now);
            st.AdminCartMeters(s, p, 900, Now);
            st.AdminDome(s, p, "wins", 2);
            string raft = RaftFile.Serialize(st), cart = CartFile.Serialize(st), dome = DomeFile.Serialize(st);

            // The side files are applied on top of a state parsed from the main state file, as the
            // server loads them. Meters, wins and sea rights must come back unchanged.
            PathState back = StateFile.Parse(StateFile.Serialize(st));
            RaftFile.Apply(back, raft, null);
            CartFile.Apply(back, cart, null);
            DomeFile.Apply(back, dome, null);
            Profile q = back.Profiles[p.Key];
            Assert.Equal((250L, 900L, 2), (q.RaftMeters, q.CartMeters, q.KellWins));
            Assert.Equal(p.SeaRights.Select(r => r.Id), q.SeaRights.Select(r => r.Id));

            var fresh = StateFile.Parse(StateFile.Serialize(st));
            // Four damaged texts: a negative raft value, and cart and dome records altered or
            // repeated after good text. The last is a cart line with no preceding text.
            var damaged = new Action[]
            {
                () => RaftFile.Apply(fresh, raft + "raft\t" + p.Key + "\t-1\t1\t0\n", null),
                () => CartFile.Apply(fresh, cart + "cart\t" + p.Key + "\t5\t2\t0\t\n", null),
                () => DomeFile.Apply(fresh, dome + "dome\t" + p.Key + "\t1\t0\t3\t\n", null),
                () => CartFile.Apply(fresh, "cart\t" + p.Key + "\t5\t1\t0\t\n", null),
            };
            foreach (Action apply in damaged) Assert.Throws<FormatException>(apply);
            // A failing Apply leaves the profile untouched, so a damaged file changes nothing,
            // even when its valid lines come first.
            Profile untouched = fresh.Profiles[p.Key];
            Assert.Equal((0L, 0L, 0), (untouched.RaftMeters, untouched.CartMeters, untouched.KellWins));

            var warnings = new List<string>();
            // An unknown profile key is not an error. Apply records one warning naming that key
            // and goes on.
            CartFile.Apply(fresh, cart.Replace(p.Key, "Steam_9/Никто"), warnings);
            Assert.Single(warnings, w => w.Contains("Steam_9/Никто"));
        }
    }
}
