/*
 * Holds what one deed produced and folds other outcomes into it, so several deeds can report as
 * one.
 */
using System.Collections.Generic;

namespace LanneRix.Core {
  /// <summary>Everything one deed has to show for itself: what moved, what said so, and the
  /// records it produced.</summary>
  public sealed class DeedOutcome {
    public bool Applied;
    public bool Queued;
    public int Dropped;
    public string Conflict = "";
    public readonly List<KeyValuePair<string, string>> Messages = new List<KeyValuePair<string, string>>();
    public readonly List<string> Announcements = new List<string>();
    public readonly List<SagaChronicle> Chronicle = new List<SagaChronicle>();
    public readonly List<SealRecord> Seals = new List<SealRecord>();

    /// <summary>
    /// Flags are OR-ed, drop counts summed and lists appended in call order, so merging A then B
    /// gives A's items first.
    /// </summary>
    public void Add(DeedOutcome other) {
      Applied |= other.Applied;
      Queued |= other.Queued;
      Dropped += other.Dropped;
      // The first non-empty conflict is kept, and later ones are ignored.
      if (Conflict == "") Conflict = other.Conflict;
      Messages.AddRange(other.Messages);
      Announcements.AddRange(other.Announcements);
      Chronicle.AddRange(other.Chronicle);
      Seals.AddRange(other.Seals);
    }
  }
}
