/*
 * Pins down, through xUnit facts, the pure rule functions behind the sea, raft, cart, hunt,
 * customs-log and dome code by feeding them edge values and checking exact results. Each fact
 * builds its own inputs and shares no fields with the others. Round-trip checks serialize a value,
 * parse it back and compare it field by field. The Assert.Null and Assert.False cases mark inputs
 * that parsers and rules must reject, so a moved boundary shows up here as a failing case.
 */
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The rules the sea, quarry, hunt, raft, cart and dome jobs rest on.</summary>
    public class WorldRuleTests
    {
        [Fact]
        public void SeaAndRaft_HullVoyageTruceAndSerpentVisit()
        {
            var hull = new HullBox { HalfX = 1.5f, HalfZ = 4.5f };
            // At yaw 0 the limit along z lies between 5.9 and 6.1, a little past HalfZ 4.5.
            Assert.True(SeaGeometry.OnBoard(hull, 0f, 1f, 5.9f, 0f));
            Assert.False(SeaGeometry.OnBoard(hull, 0f, 1f, 6.1f, 0f));
            // At yaw 90 the same offset counts along x but not along z, so OnBoard turns the point
            // into the hull's frame before testing it.
            Assert.True(SeaGeometry.OnBoard(hull, 5.9f, 1f, 0f, 90f));
            Assert.False(SeaGeometry.OnBoard(hull, 0f, 1f, 5.9f, 90f));
            // Height is bounded as well: y of -2.1 and 8.1 both fall outside.
            Assert.False(SeaGeometry.OnBoard(hull, 0f, -2.1f, 0f, 0f) || SeaGeometry.OnBoard(hull, 0f, 8.1f, 0f, 0f));

            // (0,0) to (60,80) is a 3-4-5 triangle scaled by 20, so the step returns its length of
            // 100.
            Assert.Equal(100f, SeaGeometry.VoyageStep(0f, 0f, 60f, 80f, 5f));
            Assert.Equal(15f, SeaGeometry.VoyageStep(0f, 0f, 15f, 0f, 0.2f));
            // 15 units in 0.2 s (75 per second) passes, but 101 in 5 s (about 20 per second)
            // returns 0. The cap is therefore on the distance of one step, not on speed.
            Assert.Equal(0f, SeaGeometry.VoyageStep(0f, 0f, 101f, 0f, 5f));
            // Moves under 1 unit and NaN targets both count as no move.
            Assert.Equal(0f, SeaGeometry.VoyageStep(0f, 0f, 0.9f, 0f, 5f));
            Assert.Equal(0f, SeaGeometry.VoyageStep(0f, 0f, float.NaN, 0f, 5f));

            // Serpents spare the crew and the raft, the crew spares serpents; nobody else is shielded.
            Assert.True(RaftRules.BlocksDamage(true, false, false, true, false));
            Assert.True(RaftRules.BlocksDamage(true, false, false, false, true));
            Assert.True(RaftRules.BlocksDamage(false, true, true, false, false));
            Assert.False(RaftRules.BlocksDamage(true, false, false, false, false));
            Assert.False(RaftRules.BlocksDamage(false, false, true, true, false));
            // With the flag false, or with equal counts, no necks spawn.
            Assert.Equal((7, 0, 0), (RaftRules.NecksToSpawn(5, 20, true), RaftRules.NecksToSpawn(0, 4, false), RaftRules.NecksToSpawn(4, 4, true)));
            Assert.True(RaftRules.NeckStays(true, 120d, 2d, 80f));
            // Both limits are inclusive: 120 elapsed and 80 distance keep the neck, while 121 or
            // 81 drop it, and a false first flag always drops it.
            Assert.False(RaftRules.NeckStays(true, 121d, 2d, 10f) || RaftRules.NeckStays(true, 0d, 2d, 81f) || RaftRules.NeckStays(false, 0d, 2d, 0f));
            Assert.False(RaftRules.FishDue(600d, 0d) || RaftRules.FishJumps(1d, 0d, 2.9f));
            Assert.True(RaftRules.FishDue(600d, 10d) && RaftRules.FishJumps(0.5d, 0.49d, 3f));

            // Without a recorded visit (0L, false), distance alone separates Approach at 50 from
            // Arrive at 20.
            Assert.Equal(SerpentPhase.Approach, RaftSerpent.Phase(1000d, 0L, false, 50f));
            Assert.Equal(SerpentPhase.Arrive, RaftSerpent.Phase(1000d, 0L, false, 20f));
            // From a visit start of 1000, the phase is Stay at +5 s, Leave at +21 s, None up to
            // +299 s, and Arrive again at +300 s.
            Assert.Equal(SerpentPhase.Stay, RaftSerpent.Phase(1005d, 1000L, true, 5f));
            Assert.Equal(SerpentPhase.Leave, RaftSerpent.Phase(1021d, 1000L, true, 5f));
            Assert.Equal(SerpentPhase.None, RaftSerpent.Phase(1299d, 1000L, true, 5f));
            Assert.Equal(SerpentPhase.Arrive, RaftSerpent.Phase(1300d, 1000L, true, 5f));
            // A stored start with a false flag is treated as no visit.
            Assert.Equal(SerpentPhase.Arrive, RaftSerpent.Phase(1005d, 1000L, false, 5f));
            Assert.True(RaftSerpent.TauntVisible(1006d, 1000L));
            // The taunt shows from the visit start through +6 s only.
            Assert.False(RaftSerpent.TauntVisible(1007d, 1000L) || RaftSerpent.TauntVisible(999d, 1000L));
            // Pick must be deterministic for the same id and time so every client shows the same
            // line.
            Assert.Equal(RaftTaunts.Pick("5:7", 1000L), RaftTaunts.Pick("5:7", 1000L));
        }

        [Fact]
        public void Cart_PullTollPortalRequestExitAndGrumbles()
        {
            // A 3-4 offset gives 5.
            Assert.Equal(5f, CartRules.PullStep(0f, 0f, 3f, 4f, 0.2f));
            Assert.Equal(0f, CartRules.PullStep(0f, 0f, 0.3f, 0f, 1f));
            // 5 units in 0.2 s is accepted, but 30 units in 2 s returns 0, so here too the cap is
            // per step rather than per second.
            Assert.Equal(0f, CartRules.PullStep(0f, 0f, 30f, 0f, 2f));
            // Creak scales linearly to 0.25 at 500, clamps at 1, and maps NaN to 0.
            Assert.Equal((0.25f, 1f, 0f), (CartRules.Creak(500f), CartRules.Creak(3000f), CartRules.Creak(float.NaN)));
            Assert.True(CartRules.RightsItself(3f, 3f, false, false));
            Assert.False(CartRules.RightsItself(3f, 3f, true, false) || CartRules.RightsItself(3f, 3f, false, true) || CartRules.RightsItself(9f, 0f, false, false));
            Assert.True(CartRules.Brakes(true, false, 0.5f));
            // The brake threshold of 0.5 is inclusive: 0.49 does not brake.
            Assert.False(CartRules.Brakes(true, true, 1f) || CartRules.Brakes(true, false, 0.49f) || CartRules.Brakes(false, false, 1f));

            // Tolls round partial items up (2.5 gives 3, 0.7 gives 1). A rate above 1 takes the
            // whole stack, and a NaN rate or an empty stack takes nothing.
            Assert.Equal(new[] { 3, 3, 1, 5, 0, 0 }, new[] { CartToll.Take(10, 0.3), CartToll.Take(10, 0.25), CartToll.Take(7, 0.1), CartToll.Take(5, 1.5), CartToll.Take(5, double.NaN), CartToll.Take(0, 0.5) });
            // The toll is drained from the first stack onward and the remaining counts are
            // returned: 6 empties the 5-stack and takes 1 from the 3-stack.
            Assert.Equal(new[] { 0, 2, 4 }, CartToll.FromStacks(new[] { 5, 3, 4 }, 6));
            // When the toll exceeds the total held (20 against 8), the stacks come back unchanged.
            Assert.Equal(new[] { 5, 3 }, CartToll.FromStacks(new[] { 5, 3 }, 20));
            Assert.True(CartToll.Due(0.5, false, false));
            Assert.False(CartToll.Due(0.5, true, false) || CartToll.Due(0.5, false, true) || CartToll.Due(0d, false, false));

            // The values sit near the edges: negative ids, a Z of 100000.5, and a revision above
            // int.MaxValue, to check that no field is narrowed on the way.
            var request = new CartPortalRequest { Cart = "12:34", Portal = "-5:6", X = 1.25f, Y = -3f, Z = 100000.5f, Yaw = 271.3f, Revision = 4000000000u };
            var back = CartPortalRequest.Parse(request.Serialize());
            Assert.Equal((request.Cart, request.Portal, request.X, request.Y, request.Z, request.Yaw, request.Revision), (back.Cart, back.Portal, back.X, back.Y, back.Z, back.Yaw, back.Revision));
            // Six fields are one short; seven are needed.
            Assert.Null(CartPortalRequest.Parse("12:34\t5:6\t1\t2\t3\t4"));
            Assert.Null(CartPortalRequest.Parse("12:34\t5:6\tNaN\t2\t3\t4\t1"));
            // A Z of 1000000 is rejected while 100000.5 passes, so coordinates are range-checked.
            Assert.Null(CartPortalRequest.Parse("12:34\t5:6\t1\t2\t1000000\t4\t1"));
            Assert.Null(CartPortalRequest.Parse("12:34\t5:x\t1\t2\t3\t4\t1"));
            // The revision must parse as unsigned, so -1 fails.
            Assert.Null(CartPortalRequest.Parse("12:34\t5:6\t1\t2\t3\t4\t-1"));

            CartExit.Offset(0, 90f, out float dx, out float dz, out float yaw);
            // dz is rounded because the trigonometry leaves a tiny residue. Exit slot 0 at yaw 90
            // lies 3.4 out along x, facing the reverse yaw of 270.
            Assert.Equal((3.4f, 0f, 270f), (dx, (float)System.Math.Round(dz, 4), yaw));
            // Slot 7 at yaw 0 sits 6 ahead on z.
            CartExit.Offset(7, 0f, out dx, out dz, out _);
            Assert.Equal((0f, 6f), (dx, dz));

            Assert.Equal("ore", CartGrumbles.OnLoad(0, 5, 0, 5, 0, 10));
            Assert.Equal("stone", CartGrumbles.OnLoad(5, 5, 0, 1, 5, 6));
            // An empty string means no grumble is due.
            Assert.Equal(("empty", ""), (CartGrumbles.OnLoad(5, 0, 0, 0, 5, 0), CartGrumbles.OnLoad(0, 0, 0, 0, 0, 0)));
            // The cooldown is inclusive at exactly 30 s (120 fails, 130 passes). Unknown keys and
            // a zero cooldown are refused.
            Assert.False(CartGrumbles.Allowed("ore", 120d, 100L, 30d) || CartGrumbles.Allowed("song", 500d, 0L, 30d) || CartGrumbles.Allowed("ore", 500d, 0L, 0d));
            // "flip" is allowed only 1 s after the last grumble, so it is exempt from the
            // cooldown.
            Assert.True(CartGrumbles.Allowed("ore", 130d, 100L, 30d) && CartGrumbles.Allowed("flip", 101d, 100L, 30d));
            // A grumble stays visible for 5 s, and a stamp of 0 means none was ever shown.
            Assert.True(CartGrumbles.Visible(105d, 100L) && !CartGrumbles.Visible(106d, 100L) && !CartGrumbles.Visible(5d, 0L));
            // Entries split on ';', key from lines on ':' and lines on '|', with trimming. Unknown
            // keys such as "song" are left out.
            var table = CartGrumbles.Parse("ore: Тяжело | Ох; song: ля", new List<string>());
            Assert.Equal(new[] { "Тяжело", "Ох" }, table["ore"]);
            Assert.False(table.ContainsKey("song"));
            Assert.Equal("Тачка", Cart.RightName(" Тачка\t"));
            // Names are trimmed and cut to 40 characters.
            Assert.Equal(40, Cart.RightName(new string('я', 50)).Length);
        }

        [Fact]
        public void Hunt_StateFileRetinueRotationTiersAndExpiry()
        {
            // The name holds a tab, and several values exceed int range.
            var st = new HuntState { NextAt = 3600.5, NextKind = "troll", Active = true, Kind = "serpent", Name = "Ёрмунганд\tМладший", StartedAt = 12.75, ExpiresAt = 7212.75, X = -3361.5, Z = 2922.25, QuarryUser = 1000L, QuarryId = 4000000000u, LastStart = 12.75 };
            st.Hunters[76561198000000803L] = "Ивар";
            st.RetinuePrefabs.Add("Gjall");
            // Switching to CRLF checks that Parse tolerates carriage returns. The tab inside the
            // name comes back as a space.
            var back = HuntState.Parse(st.Serialize().Replace("\n", "\r\n"));
            Assert.Equal((st.NextAt, st.NextKind, st.Active, st.Kind, "Ёрмунганд Младший", st.StartedAt, st.ExpiresAt, st.X, st.Z, st.QuarryUser, st.QuarryId, st.LastStart),
                (back.NextAt, back.NextKind, back.Active, back.Kind, back.Name, back.StartedAt, back.ExpiresAt, back.X, back.Z, back.QuarryUser, back.QuarryId, back.LastStart));
            Assert.Equal("Ивар", back.Hunters[76561198000000803L]);
            Assert.Equal(new[] { "Gjall" }, back.RetinuePrefabs);
            // In the older line form, a hunter id of 0 is dropped, and blank or repeated retinue
            // names are skipped, leaving 2.
            var legacy = HuntState.Parse("serpent\t5\t7\nhunter\t0\tНикто\nretinue\tGjall, ,Gjall,Neck\nactive\t1");
            Assert.Equal(("serpent", 5L, 7u, 0, 2), (legacy.Kind, legacy.QuarryUser, legacy.QuarryId, legacy.Hunters.Count, legacy.RetinuePrefabs.Count));
            var next = back.Next(9000d, "seeker");
            // Next clears the active hunt and its hunters, keeps LastStart, and queues the given
            // kind.
            Assert.Equal((false, "", 12.75, "seeker", 0), (next.Active, next.Kind, next.LastStart, next.NextKind, next.Hunters.Count));
            // A start that does not exceed the previous one is pushed to one second after it.
            Assert.Equal((11d, 12d), (HuntState.UniqueStart(10d, 10d), HuntState.UniqueStart(12d, 10d)));

            var warnings = new List<string>();
            var retinue = HuntRetinue.Parse("Gjall:2:3, TrollFrost:15:12:1.5; Wolf; Neck:0:1; Serpent:9:1; Seeker:8:1:99", warnings);
            // Count and level clamp to 10 and health to 50, and health defaults to 1. Entries with
            // no fields, a zero count, or the serpent prefab are dropped.
            Assert.Equal(new[] { ("Gjall", 2, 3, 1.0), ("TrollFrost", 10, 10, 1.5), ("Seeker", 8, 1, 50.0) }, retinue.Select(r => (r.Prefab, r.Count, r.Level, r.Health)));
            // Only two of those drops raise a warning.
            Assert.Equal(2, warnings.Count);

            warnings.Clear();
            var rotation = Quarry.ParseRotation("Troll, serpent, troll, dragon", warnings);
            // Kinds match case-insensitively, repeats collapse, and unknown kinds are left out,
            // with one warning each for "troll" and "dragon".
            Assert.Equal(new[] { "troll", "serpent" }, rotation.Select(k => k.Key));
            Assert.Equal(2, warnings.Count);
            // An empty list falls back to every kind, and the warnings list may be null.
            Assert.Equal(Quarry.Kinds, Quarry.ParseRotation(" , ", null));
            // Rotation wraps from the last entry to the first, and an empty current kind starts at
            // the first.
            Assert.Equal(("serpent", "troll", "troll"), (Quarry.NextInRotation(rotation, "troll").Key, Quarry.NextInRotation(rotation, "serpent").Key, Quarry.NextInRotation(rotation, "").Key));
            int[] wheel = { 10, 20, 50, 100 };
            // The tier counts the thresholds reached: 60 passes 10, 20 and 50, giving 3.
            Assert.Equal((0, 3, 4), (Quarry.TierOf(9, wheel), Quarry.TierOf(60, wheel), Quarry.TierOf(100, wheel)));
            // -1 means no higher threshold exists.
            Assert.Equal((10, 100, -1, -1), (Quarry.NextThreshold(0, wheel), Quarry.NextThreshold(60, wheel), Quarry.NextThreshold(100, wheel), Quarry.NextThreshold(20, new[] { 10, 20 })));
            Assert.True(Quarry.TryParseTitle("troll:2", out var kind, out int tier) && kind.Key == "troll" && tier == 2);
            // The tier must be plain digits within range, and the kind must be a known quarry.
            Assert.False(Quarry.TryParseTitle("troll:5", out _, out _) || Quarry.TryParseTitle("troll:+2", out _, out _) || Quarry.TryParseTitle("wolf:1", out _, out _));

            // A hunt that never started counts as expired at once.
            Assert.True(HuntPlanner.Expired(100d, 100d, false, 1800d));
            Assert.False(HuntPlanner.Expired(1899d, 100d, true, 1800d));
            // A started hunt lasts exactly 1800 s: it is still live at 1899 and expired at 1900.
            Assert.True(HuntPlanner.Expired(1900d, 100d, true, 1800d));
            // The time is truncated, and the suffix appears only for counts above 1.
            Assert.Equal(("hunt:1234", "hunt:1234/3"), (HuntPlanner.Reason("hunt", 1234.7, 1), HuntPlanner.Reason("hunt", 1234.7, 3)));
            // A fixed seed keeps the 50 sampled points reproducible.
            var rng = new System.Random(3);
            for (int i = 0; i < 50; i++)
            {
                HuntPlanner.RingPoint(rng, 100d, -50d, 300d, 900d, out double x, out double z);
                double r = System.Math.Sqrt((x - 100d) * (x - 100d) + (z + 50d) * (z + 50d));
                Assert.InRange(r, 300d, 900d);
            }
        }

        [Fact]
        public void CustomsLogAndDomeRules()
        {
            var record = new CustomsRecord { Time = CustomsFile.Stamp(new System.DateTime(2030, 1, 2, 3, 4, 5, System.DateTimeKind.Utc)), Profile = "Steam_1/Хальвдан", Name = "Хальвдан", Prefab = "Copper", Taken = 10, Before = 20, X = -12, Z = 40, Tag = "дом" };
            var second = new CustomsRecord { Time = "2030-01-05T00:00:00Z", Profile = "Steam_2/Ульв", Name = "Ульв", Prefab = "Iron", Taken = 3, Before = 3, Quality = 2 };
            // One malformed "toll" line and one junk line sit among good records, and both are
            // counted as bad.
            string text = CustomsFile.Header + CustomsFile.Line(record) + "toll\tbad\n" + CustomsFile.Line(second) + "junk\n";
            var log = CustomsFile.Read(text);
            Assert.Equal(2, log.Bad);
            var r = log.Records[0];
            // Quality defaults to 0 when unset.
            Assert.Equal((record.Time, record.Profile, record.Name, record.Prefab, 10, 20, 0, -12, 40, "дом"), (r.Time, r.Profile, r.Name, r.Prefab, r.Taken, r.Before, r.Quality, r.X, r.Z, r.Tag));
            Assert.Equal(2, log.Records[1].Quality);
            // A version line after records stops the read, so only the first record survives.
            Assert.Single(CustomsFile.Read(CustomsFile.Line(record) + "version\t2\n" + CustomsFile.Line(second)).Records);
            // A version header that is not supported is reported rather than parsed.
            Assert.Equal("2", CustomsFile.Read("version\t2\n" + CustomsFile.Line(record)).Unsupported);
            // A record taking more than it had before (5 of 4) is discarded.
            Assert.Empty(CustomsFile.Read(CustomsFile.Line(new CustomsRecord { Time = record.Time, Profile = "p", Prefab = "Tin", Taken = 5, Before = 4 })).Records);
            string all = CustomsSummary.Text(log, "");
            Assert.Contains("записей 2, изъято 13 шт., с 2030-01-02 по 2030-01-05", all);
            Assert.Contains("Хальвдан — 10", all);
            Assert.Contains("Повреждённых строк пропущено: 2", all);
            // Name filters match regardless of case.
            Assert.StartsWith("Таможня, Ульв: записей 1, изъято 3 шт., 2030-01-05.", CustomsSummary.Text(log, "ульв"));
            Assert.StartsWith("Таможня: записей о «Бьорн» нет (всего записей 2).", CustomsSummary.Text(log, "Бьорн"));

            var s = new PathSettings();
            // Validate fills in the defaults that the dome checks below read.
            s.Validate(new List<string>());
            Assert.Null(Dome.Ignored(s, false, "trial", "kell", "victory"));
            Assert.Null(Dome.Ignored(s, false, "hunt", "kell", "victory"));
            Assert.Null(Dome.Ignored(s, false, "trial", "kell", "defeat"));
            // Null means the event is accepted. The plus variant is refused when the flag is true.
            Assert.NotNull(Dome.Ignored(s, true, "trial", "kell_plus", "victory"));
            s.DomeTrial = "kell2";
            // Once the configured trial differs, the refusal message names the expected trial.
            Assert.Contains("kell2", Dome.Ignored(s, false, "trial", "kell", "victory"));
            Assert.Equal(("kell_dome", "", null, null), (Dome.WantedMark(s, true, "kell_dome", ""), Dome.WantedMark(s, false, "kell_dome", "kell_dome"),
                Dome.WantedMark(s, true, "kell_dome", "kell_dome"), Dome.WantedMark(s, true, "kell_dome", "portal_gift")));
            // Level 0 has no dome, level 1 uses the base radius, and any higher level uses the
            // plus radius.
            Assert.Equal((0, s.DomeRadius, s.DomePlusRadius, s.DomePlusRadius), (Dome.Radius(s, 0), Dome.Radius(s, 1), Dome.Radius(s, 2), Dome.Radius(s, 3)));
            Assert.True(DomeRules.Inside(60f, 60f));
            // The edge counts as inside, and a zero radius contains nothing.
            Assert.False(DomeRules.Inside(60.1f, 60f) || DomeRules.Inside(0f, 0f));
        }
    }
}
