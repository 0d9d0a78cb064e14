namespace LanneRix.Core
{
    /// <summary>The crafts a profile can follow.</summary>
    public enum Craft
    {
        /// <summary>
        /// None means no craft; Parse rejects it for an order. Fletcher and Herbalist progress is
        /// stored on separate lines.
        /// </summary>
        None = 0,
        Smith = 1,
        Armorer = 2,
        Fletcher = 3,
        Herbalist = 4
    }

    /// <summary>What a stamped item is.</summary>
    public enum ItemKind
    {
        None = 0,
        Weapon = 1,
        Tool = 2,
        Shield = 3,
        Armor = 4,
        Bow = 5,
        Ammo = 6,
        /// <summary>A herbalist’s cauldron.</summary>
        Cauldron = 7
    }

    /// <summary>Quality grade of an item.</summary>
    public enum Grade
    {
        /// <summary>
        /// The numbers are stored: an order's minimum grade is written as an int and read back in
        /// the range 0..2.
        /// </summary>
        Common = 0,
        Good = 1,
        Fine = 2,
        Masterpiece = 3
    }

    /// <summary>Property of an item.</summary>
    public enum Affix
    {
        None = 0,
        Sharp = 1,
        Temper = 2,
        Light = 3,
        Sturdy = 4
    }

    /// <summary>Rune stats.</summary>
    public enum RuneStat
    {
        JumpStamina = 0,
        Stealth = 1,
        Poison = 2,
        Frost = 3,
        DodgeStamina = 4,
        SwimStamina = 5,
        Fire = 6,
        AttackStamina = 7,
        BlockStamina = 8,
        Noise = 9,
        Stagger = 10
    }

    /// <summary>State of a commissioned order.</summary>
    public enum OrderState
    {
        /// <summary>Written, not paid.</summary>
        Unpaid,
        /// <summary>Paid; a master may still take it.</summary>
        Open,
        /// <summary>
        /// An order taken and finished.
        /// </summary>
        Done,
        /// <summary>Withdrawn while still open.</summary>
        Cancelled,
        /// <summary>Open too long without being taken.</summary>
        Expired,
        /// <summary>Written and left unpaid too long.</summary>
        UnpaidExpired
    }

    /// <summary>What the realm did with a payment for an order.</summary>
    public enum OrderPayment
    {
        Ignored,
        Paid,
        Refunded,
        NotAwaiting
    }
}
