using System;

namespace LanneRix.Core {
  /// <summary>The stack path's pure arithmetic.</summary>
  public static class Stacks {
    public const int MaxBatches = 10;

    /// <summary>Per-unit chance: 0 when the chance is not positive or the base amount is not
    /// positive; otherwise the base chance (capped at 100%) reduced by the share of same-item
    /// stock above the base amount (that share capped at 1), never below 0.</summary>
    public static double PathChance(float chancePercent, int baseAmount, int withOthers) {
      // The negated compare also makes a NaN chance 0.
      if (!(chancePercent > 0f) || baseAmount <= 0) return 0d;
      double percent = Math.Min(100d, chancePercent);
      // Stock above the base amount cuts the chance linearly: base 10, stock 15, 40% gives 0.4 −
      // 0.5, clamped to 0. Stock at or below base leaves it unchanged.
      double damp = withOthers > baseAmount ? Math.Min(1d, (double)(withOthers - baseAmount) / baseAmount) : 0d;
      double result = percent / 100d - damp;
      return result > 0d ? result : 0d;
    }

    /// <summary>Number of hits, never more than the batches rolled.</summary>
    public static int Roll(double chance, int batches, Random rng) {
      if (!(chance > 0d)) return 0;
      int hits = 0;
      // Each batch rolls once, so hits ranges from 0 to batches; zero or negative batches give 0.
      for (int i = 0; i < batches; i++) if (rng.NextDouble() < chance) hits++;
      return hits;
    }

    /// <summary>XP awarded right now: the tier per batch, clipped to what's left of the
    /// period's allowance.</summary>
    public static int Xp(int tier, int batches, int usedThisPeriod, int perPeriod) {
      // An allowance already spent past the limit gives 0, not a negative award.
      return Math.Max(0, Math.Min(tier * batches, perPeriod - usedThisPeriod));
    }
  }
}
