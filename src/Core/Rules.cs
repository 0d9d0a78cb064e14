/*
 * Holds the game rules as pure functions over plain values: hunt tiers and rotation for the four
 * quarry kinds, raft companion placement and timing, damage blocking between serpents and raft
 * crew, the serpent visit phases, and the raft section of the save text. Quarry maps creature
 * prefabs and title codes to kinds and kill counts to tiers. RaftRules and RaftSerpent take times,
 * distances and flags from the caller and return decisions without keeping state. RaftFile writes
 * raft distance, award flags and raft ship rights as tab-split lines, and reads them back only
 * after the whole text has been checked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanneRix.Core
{
    public static class Raft
    {
        public const string Prefab = "Raft";
        public const string DefaultShip = "aegir_tub:Raft:Корыто Эгира";
        public const string Title = "Покоритель лужи";
        public const string TitleCode = "raft:1";
        public const string RuneKey = "raft";
        public const string NeckPrefab = "Neck";
        public const string FishPrefab = "Fish1";
        public const string SerpentPrefab = "Serpent";

        public static bool TryParseTitle(string code)
        {
            return code == TitleCode;
        }
    }

    public static class RaftRules
    {
        public const int MaxNecks = 12;
        public const float NeckMaxDistance = 80f;
        public const float NeckRing = 7f;
        public const float NeckSwimSpeed = 6f;
        public const float FishMinDepth = 3f;

        /// <summary>
        /// With idleMinutes 2 a neck stays while idle time is at most 120 seconds and it is within
        /// 80 metres of an existing raft; failing any one of these sends it away.
        /// </summary>
        public static bool NeckStays(bool raftExists, double idleSeconds, double idleMinutes, float distance)
        {
            return raftExists && idleSeconds <= idleMinutes * 60d && distance <= NeckMaxDistance;
        }

        /// <summary>
        /// Wanted is clamped to 0..12: with 5 alive and 20 wanted, 7 spawn; an uncrewed raft or
        /// enough alive necks spawns none.
        /// </summary>
        public static int NecksToSpawn(int alive, int wanted, bool crewed)
        {
            if (!crewed) return 0;
            int target = wanted < 0 ? 0 : wanted > MaxNecks ? MaxNecks : wanted;
            if (target <= alive) return 0;
            return target - alive;
        }

        public static void NeckOffset(int index, int total, float radius, out float dx, out float dz)
        {
            // Spreads necks evenly around a circle, offset by half a step: index 0 of 4 sits at 45
            // degrees, so both dx and dz are about 0.707 times the radius. A total of 0 is treated
            // as 1.
            double angle = (index + 0.5) * 2d * Math.PI / Math.Max(1, total);
            dx = (float)(radius * Math.Cos(angle));
            dz = (float)(radius * Math.Sin(angle));
        }

        /// <summary>
        /// A zero or negative interval turns fish jumps off; otherwise they become due once time
        /// aboard reaches that many minutes.
        /// </summary>
        public static bool FishDue(double aboardSeconds, double minutes)
        {
            return minutes > 0d && aboardSeconds >= minutes * 60d;
        }

        /// <summary>
        /// Roll is compared strictly below chance, so a roll in 0..1 jumps with that probability,
        /// but only over water at least 3 metres deep.
        /// </summary>
        public static bool FishJumps(double chance, double roll, float depth)
        {
            return depth >= FishMinDepth && roll < chance;
        }

        /// <summary>
        /// Serpents cannot hurt anyone aboard or the raft itself, and anyone aboard cannot hurt a
        /// serpent; damage between other pairs passes.
        /// </summary>
        public static bool BlocksDamage(bool attackerIsSerpent, bool victimIsSerpent, bool attackerAboard, bool victimAboard, bool victimIsRaft)
        {
            return (attackerIsSerpent && (victimAboard || victimIsRaft))
                || (victimIsSerpent && attackerAboard);
        }
    }

    public static class RaftSerpent
    {
        public const float ApproachMeters = 50f;
        public const float ArriveMeters = 20f;
        public const double StaySeconds = 7d;
        public const double LeaveSeconds = 15d;
        public const double CooldownSeconds = 300d;
        public const float TauntSeconds = 7f;
        public const float TauntCull = 60f;

        /// <summary>
        /// For the same raft with a visit at 1000: at 1005 the serpent stays, from 1007 to 1022 it
        /// leaves, and up to 1300 nothing happens whatever the distance. After the cooldown, before
        /// the visit time, for another raft, or with no visit at all, only distance decides: 20
        /// metres or less arrives, 50 or less approaches.
        /// </summary>
        public static SerpentPhase Phase(double now, long visitAt, bool sameRaft, float distance)
        {
            if (sameRaft && visitAt > 0L)
            {
                double since = now - visitAt;
                if (since >= 0d && since < StaySeconds) return SerpentPhase.Stay;
                if (since >= 0d && since < StaySeconds + LeaveSeconds) return SerpentPhase.Leave;
                if (since >= 0d && since < CooldownSeconds) return SerpentPhase.None;
            }
            if (distance <= ArriveMeters) return SerpentPhase.Arrive;
            if (distance <= ApproachMeters) return SerpentPhase.Approach;
            return SerpentPhase.None;
        }

        /// <summary>
        /// The taunt is shown over the same seven-second window as the Stay phase.
        /// </summary>
        public static bool TauntVisible(double now, long visitAt)
        {
            return visitAt > 0L && now >= visitAt && now - visitAt < StaySeconds;
        }
    }

    public static class RaftFile
    {
        public const int Version = 1;

        /// <summary>
        /// The version line always comes first, which Apply requires.
        /// </summary>
        public static string Serialize(PathState st)
        {
            StringBuilder sb = new StringBuilder();
            Fields.Line(sb, new string[] { "version", Fields.I(Version) });
            foreach (Profile p in st.Profiles.Values)
            {
                // Profiles with no raft distance and neither flag set write no raft line.
                if (p.RaftMeters != 0L || p.RaftGranted || p.RaftAwarded)
                {
                    Fields.Line(sb, new string[]
                    {
                        "raft", p.Key, Fields.L(p.RaftMeters),
                        p.RaftGranted ? "1" : "0", p.RaftAwarded ? "1" : "0"
                    });
                }
                // Only rights whose prefab passes the raft prefab check are written, so other sea
                // rights stay out of this text. Field order here must match the indices Apply
                // reads.
                foreach (SeaRight r in p.SeaRights.Where(r => Sea.IsRaftPrefab(r.Prefab)))
                {
                    Fields.Line(sb, new string[]
                    {
                        "raftright", p.Key, r.Id, r.Prefab, r.Name, r.Ship, Fields.L(r.Since), r.Sail
                    });
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses everything first and changes profiles only at the end, so any FormatException
        /// leaves every profile untouched; unknown profiles only add warnings. Lines may end in
        /// CRLF or LF, and blank lines are ignored.
        /// </summary>
        public static void Apply(PathState st, string text, List<string> warnings)
        {
            var rafts = new List<KeyValuePair<Profile, long[]>>();
            var rights = new List<KeyValuePair<Profile, SeaRight>>();
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            bool versionSeen = false;
            for (int i = 0; i < lines.Length; i++)
            {
                int line = i + 1;
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t');
                // The first non-blank line must be the version line; later version lines are
                // checked again and must still match.
                if (!versionSeen && f[0] != "version")
                    throw new FormatException(string.Format("строка {0}: нет строки version", line));
                versionSeen = true;

                switch (f[0])
                {
                    case "version":
                        Need(f, 2, line);
                        // Only version 1 is accepted; any other value stops the load.
                        if (Fields.IntAt(f[1], line) != Version)
                            throw new FormatException(string.Format("строка {0}: версия {1} не поддерживается", line, f[1]));
                        break;

                    case "raft":
                    {
                        Need(f, 5, line);
                        long meters = Fields.LongAt(f[2], line);
                        if (meters < 0L)
                            throw new FormatException(string.Format("строка {0}: путь {1} меньше 0", line, meters));
                        long granted = Flag(f[3], line) ? 1L : 0L;
                        long awarded = Flag(f[4], line) ? 1L : 0L;
                        Profile profile;
                        // A record for a profile that does not exist is skipped with a warning
                        // instead of failing the whole load.
                        if (!st.Profiles.TryGetValue(f[1], out profile))
                        {
                            if (warnings != null)
                                warnings.Add(string.Format("строка {0}: профиля «{1}» нет — запись плота пропущена", line, f[1]));
                            break;
                        }
                        rafts.Add(new KeyValuePair<Profile, long[]>(profile, new long[] { meters, granted, awarded }));
                        break;
                    }

                    case "raftright":
                    {
                        Need(f, 8, line);
                        // A right needs a non-empty id and a raft prefab; the ship key may be
                        // blank, but a non-blank key must parse.
                        if (f[2] == "" || !Sea.IsRaftPrefab(f[3])
                            || (f[5] != "" && !Sea.TryParseShipKey(f[5], out _, out _)))
                            throw new FormatException(string.Format("строка {0}: право на плот «{1}» {2} {3}", line, f[2], f[3], f[5]));
                        if (f[7] != "" && Sails.Parse(f[7]) == null)
                            throw new FormatException(string.Format("строка {0}: узор паруса «{1}»", line, f[7]));
                        long since = Fields.LongAt(f[6], line);
                        Profile profile;
                        if (!st.Profiles.TryGetValue(f[1], out profile))
                        {
                            if (warnings != null)
                                warnings.Add(string.Format("строка {0}: профиля «{1}» нет — право на плот пропущено", line, f[1]));
                            break;
                        }
                        rights.Add(new KeyValuePair<Profile, SeaRight>(profile, new SeaRight
                        {
                            Id = f[2],
                            Prefab = f[3],
                            Name = f[4],
                            Ship = f[5],
                            Since = since,
                            Sail = f[7]
                        }));
                        break;
                    }

                    default:
                        throw new FormatException(string.Format("строка {0}: неизвестная запись «{1}»", line, f[0]));
                }
            }

            // Raft lines overwrite in file order, so when a profile has two, the later line wins;
            // rights are appended to the existing list without removing any already there.
            foreach (KeyValuePair<Profile, long[]> raft in rafts)
            {
                raft.Key.RaftMeters = raft.Value[0];
                raft.Key.RaftGranted = raft.Value[1] == 1L;
                raft.Key.RaftAwarded = raft.Value[2] == 1L;
            }
            foreach (KeyValuePair<Profile, SeaRight> right in rights)
                right.Key.SeaRights.Add(right.Value);
        }

        /// <summary>
        /// Only the exact strings "1" and "0" are accepted; "true" or " 1" fail.
        /// </summary>
        private static bool Flag(string s, int line)
        {
            if (s == "1") return true;
            if (s == "0") return false;
            throw new FormatException(string.Format("строка {0}: «{1}» — нужно 0 или 1", line, s));
        }

        /// <summary>
        /// The field count must match exactly, so a line with extra trailing tabs is rejected as
        /// well.
        /// </summary>
        private static void Need(string[] f, int count, int line)
        {
            if (f.Length != count)
                throw new FormatException(string.Format("строка {0}: «{1}» — нужно полей {2}, есть {3}", line, f[0], count, f.Length));
        }
    }
}
