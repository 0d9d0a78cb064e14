// Working replacement of Elralix.Deeds, written from its callers: a bus that hands each deed to every subscriber.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elralix.Deeds
{
    public static class DeedBus
    {
        private static readonly List<KeyValuePair<string, Action<string, string, int, string, long[], string[]>>> Subscribers =
            new List<KeyValuePair<string, Action<string, string, int, string, long[], string[]>>>();

        /// <summary>One handler per owner: subscribing again replaces the owner's handler.</summary>
        public static bool Subscribe(string owner, Action<string, string, int, string, long[], string[]> handler)
        {
            if (string.IsNullOrEmpty(owner) || handler == null) return false;
            lock (Subscribers)
            {
                Subscribers.RemoveAll(s => s.Key == owner);
                Subscribers.Add(new KeyValuePair<string, Action<string, string, int, string, long[], string[]>>(owner, handler));
            }
            return true;
        }

        /// <summary>
        /// Calls every subscriber with the deed and returns how many were called; a subscriber that
        /// throws is reported to warn and not counted.
        /// </summary>
        public static int Publish(string kind, string id, int tier, string result, long[] ids, string[] names, Action<string> warn)
        {
            KeyValuePair<string, Action<string, string, int, string, long[], string[]>>[] snapshot;
            lock (Subscribers) snapshot = Subscribers.ToArray();
            int called = 0;
            foreach (var subscriber in snapshot)
            {
                try
                {
                    subscriber.Value(kind, id, tier, result, ids, names);
                    called++;
                }
                catch (Exception e)
                {
                    warn?.Invoke("DeedBus: " + subscriber.Key + " (" + kind + " " + id + "): " + e.Message);
                }
            }
            return called;
        }
    }
}
