/*
 * Picks a serpent taunt for a raft visit from a fixed list, using a hash of the ship key and visit
 * time so the choice depends only on those two values.
 */
namespace LanneRix.Core
{
    public static class RaftTaunts
    {
        public static readonly string[] Serpent =
        {
            "Я это есть не буду",
            "Это плавает? Само?",
            "Позови, когда построишь корабль",
            "Щепка. Просто щепка",
            "На один зуб не хватит",
            "Я на таком даже тонуть не стал бы",
            "Плыви дальше, заноза",
            "Мне потом это из зубов выковыривать",
            "Эгир, забери своё корыто"
        };

        public static string Pick(string shipKey, long visitAt)
        {
            return Serpent[Index(shipKey, visitAt, Serpent.Length)];
        }

        // FNV-1a over the ship key and the visit time, then a final mix,
        // so every client picks the same line for the same visit.
        public static int Index(string shipKey, long visitAt, int count)
        {
            // Guards the modulo below, so an empty list never divides by zero.
            if (count <= 0) return 0;
            unchecked
            {
                uint hash = 2166136261u;
                string key = shipKey ?? "";
                for (int i = 0; i < key.Length; i++)
                {
                    char c = key[i];
                    hash = ((hash ^ c) * 16777619u);
                    // Chars are 16-bit, so the low byte and then the high byte of each one are
                    // folded in.
                    hash = ((hash ^ (uint)(c >> 8)) * 16777619u);
                }
                // The visit time is folded in one byte at a time, lowest byte first, so every bit
                // of the timestamp affects the result.
                ulong at = (ulong)visitAt;
                for (int i = 0; i < 8; i++)
                    hash = ((hash ^ (uint)((at >> (8 * i)) & 0xff)) * 16777619u);
                hash ^= hash >> 16;
                hash *= 0x85ebca6bu;
                hash ^= hash >> 13;
                // The unsigned remainder always lies in 0..count-1; with nine taunts that is 0..8.
                return (int)(hash % (uint)count);
            }
        }
    }
}
