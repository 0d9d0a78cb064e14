/*
 * Grades a craft with one uniform roll from 0 up to 100: below the rank's Fine chance gives Fine,
 * then below Fine plus Good gives Good, else Common.
 */
using System;

namespace LanneRix.Core
{
    /// <summary>One quality roll: Fine, Good or Common, by rank chances.</summary>
    public static class QualityRoll
    {
        public static Grade Roll(int rank, PathSettings cfg, Random rng)
        {
            var roll = rng.NextDouble() * 100d;
            var fine = cfg.FineChance[rank];
            var good = cfg.GoodChance[rank];
            if (roll < fine)
                return Grade.Fine;
            // With Fine 5 and Good 20, rolls from 5 up to 25 are Good.
            if (roll < fine + good)
                return Grade.Good;
            return Grade.Common;
        }
    }
}
