/*
 * Declares plain enums with no logic, shared by the mod's serpent event, rune, item and
 * trading-board order code.
 */
namespace LanneRix.Core
{
    public enum SerpentPhase
    {
        /// <summary>
        /// As the first member, None has value 0, so it is the default for any SerpentPhase that is
        /// never assigned.
        /// </summary>
        None,
        Approach,
        Arrive,
        Stay,
        Leave,
    }

    public enum RuneStat
    {
        JumpStamina,
        Stealth,
        Poison,
        Frost,
        DodgeStamina,
        SwimStamina,
        Fire,
        AttackStamina,
        BlockStamina,
        Noise,
        Stagger,
        FrostDamage,
        DomeShelter,
    }

    public enum ItemKind
    {
        None,
        Weapon,
        Tool,
        Shield,
        Armor,
        Bow,
        Ammo,
        Cauldron,
    }

    public enum OrderState
    {
        /// <summary>
        /// Members are numbered 0 to 5 in declaration order, so an unassigned OrderState reads as
        /// Unpaid.
        /// </summary>
        Unpaid,
        Open,
        Done,
        Cancelled,
        Expired,
        UnpaidExpired,
    }

    public enum OrderPayment
    {
        Ignored,
        Paid,
        Refunded,
        NotAwaiting,
    }
}
