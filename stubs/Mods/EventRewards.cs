// Working replacement of the Event Rewards mod's parts the plugin reaches by reflection: the reward
// catalog and the external reward queue.
using System.Collections.Generic;
using System.Linq;

namespace EventRewards
{
    public sealed class RewardEntry
    {
        public RewardEntry(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    /// <summary>The rewards the server knows; the host or a test declares them.</summary>
    public sealed class ServerCatalog
    {
        private readonly Dictionary<string, RewardEntry> _entries = new Dictionary<string, RewardEntry>();

        public static ServerCatalog Current { get; } = new ServerCatalog();

        public void Declare(string id, string name)
        {
            lock (_entries) _entries[id] = new RewardEntry(id, name);
        }

        public bool TryGet(string id, out RewardEntry entry)
        {
            entry = null;
            if (id == null) return false;
            lock (_entries) return _entries.TryGetValue(id, out entry);
        }
    }

    public sealed class QueuedReward
    {
        public QueuedReward(long playerId, string rewardId, string reason)
        {
            PlayerId = playerId;
            RewardId = rewardId;
            Reason = reason;
        }

        public long PlayerId { get; }
        public string RewardId { get; }
        public string Reason { get; }
    }

    public static class ExternalRewards
    {
        private static readonly List<QueuedReward> Queue = new List<QueuedReward>();

        /// <summary>A copy of the rewards queued so far, in order.</summary>
        public static IReadOnlyList<QueuedReward> Queued { get { lock (Queue) return Queue.ToArray(); } }

        /// <summary>
        /// Queues a declared reward for the player and returns null, or returns why not. The same
        /// player, reward and reason queue once; a repeat is accepted without a second entry.
        /// </summary>
        public static string Enqueue(long playerId, string rewardId, string reason)
        {
            if (playerId == 0) return "нет игрока";
            if (string.IsNullOrWhiteSpace(rewardId)) return "нет награды";
            if (!ServerCatalog.Current.TryGet(rewardId, out _)) return "неизвестная награда «" + rewardId + "»";
            lock (Queue)
            {
                if (!Queue.Any(q => q.PlayerId == playerId && q.RewardId == rewardId && q.Reason == reason))
                    Queue.Add(new QueuedReward(playerId, rewardId, reason));
            }
            return null;
        }
    }
}
