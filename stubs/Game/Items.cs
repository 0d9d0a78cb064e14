// Stand-in for the game's items and crafting data (HitData, ItemDrop with ItemData/SharedData, Inventory,
// ObjectDB, Recipe, Piece, CraftingStation, EffectList, Skills): only the members the plugin calls.
// Stats are computed from the shared data by quality like the game (base + perLevel * (quality - 1)).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Models hits, items, inventories, recipes and crafting stations as plain data with computed
/// getters. An item's stats come from its shared data and its quality. An inventory places and
/// merges item data in a grid and writes it to a package. A world drop copies its item data into
/// its ZDO. ObjectDB finds prefabs by the stable hash of their names, and inventory loading and a
/// drop's Awake rely on it to rebuild items.
/// </summary>
public class HitData : ISerializableParameter
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
        Physical = 31,
        Elemental = 224,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone() { return this; }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalPhysicalDamage() { return m_blunt + m_slash + m_pierce; }
        public float GetTotalElementalDamage() { return m_fire + m_frost + m_lightning; }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker = ZDOID.None;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Skills.SkillType m_skill;
    public int m_toolTier;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }

    /// <summary>The attacker's scene object on this side, found through its ZDO id.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit })
            pkg.Write(f);
        pkg.Write(m_attacker);
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_pushForce);
        pkg.Write((int)m_skill);
        pkg.Write(m_toolTier);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle();
        m_damage.m_blunt = pkg.ReadSingle();
        m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle();
        m_damage.m_chop = pkg.ReadSingle();
        m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle();
        m_damage.m_frost = pkg.ReadSingle();
        m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle();
        m_damage.m_spirit = pkg.ReadSingle();
        m_attacker = pkg.ReadZDOID();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_pushForce = pkg.ReadSingle();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_toolTier = pkg.ReadInt();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999,
    }
}

/// <summary>Visual/sound effects: nothing is shown here.</summary>
[Serializable]
public class EffectList
{
    /// <summary>
    /// In this stub this creates no objects and returns an empty array, whereas the game
    /// instantiates each configured effect prefab at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return new GameObject[0];
    }

    /// <summary>
    /// This is always false here; in the game it reports whether any effect is set up.
    /// </summary>
    public bool HasEffects() { return false; }
}

/// <summary>An item lying in the world; its ItemData is the item itself.</summary>
public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public bool m_autoStack = true;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public float GetMaxDurability() { return GetMaxDurability(m_quality); }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public HitData.DamageTypes GetDamage() { return GetDamage(m_quality, m_worldLevel); }

        /// <summary>
        /// The worldLevel argument is ignored in this stub, unlike the game, which also raises gear
        /// damage by world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            if (quality > 1) damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        public float GetArmor() { return GetArmor(m_quality, m_worldLevel); }

        /// <summary>
        /// The worldLevel argument is ignored here, unlike the game, which also adds armor for the
        /// world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower() { return GetBaseBlockPower(m_quality); }

        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        /// <summary>The weight of the whole stack (or of <paramref name="stackOverride"/> items).</summary>
        public float GetWeight(int stackOverride = -1)
        {
            // This is only the per-item weight times the stack; the game also scales weight by
            // quality through m_scaleWeightByQuality, which this stub never reads.
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        public float GetNonStackedWeight()
        {
            return m_shared.m_weight;
        }

        /// <summary>The item's tooltip text, built from the stat getters like the game's.</summary>
        public string GetTooltip(int stackOverride = -1)
        {
            var sb = new StringBuilder(256);
            sb.Append(m_shared.m_description);
            sb.Append("\n");
            if (m_crafterID != 0L) sb.AppendFormat("\n$item_crafter: <color=orange>{0}</color>", m_crafterName);
            if (!m_shared.m_teleportable) sb.Append("\n<color=orange>$item_noteleport</color>");
            if (m_shared.m_value > 0) sb.AppendFormat("\n$item_value: <color=orange>{0} ({1})</color>", m_shared.m_value * m_stack, m_shared.m_value);
            sb.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", GetWeight(stackOverride));
            if (m_shared.m_maxQuality > 1) sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", m_quality);
            if (m_shared.m_useDurability)
                sb.AppendFormat("\n$item_durability: <color=orange>{0:0}/{1:0}</color>", m_durability, GetMaxDurability(m_quality));
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Tool:
                case ItemType.Torch:
                case ItemType.Ammo:
                    sb.AppendFormat("\n$inventory_damage: <color=orange>{0:0}</color>", GetDamage(m_quality, m_worldLevel).GetTotalDamage());
                    break;
                case ItemType.Shield:
                    sb.AppendFormat("\n$item_blockpower: <color=orange>{0:0}</color>", GetBaseBlockPower(m_quality));
                    break;
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                    sb.AppendFormat("\n$item_armor: <color=orange>{0:0}</color>", GetArmor(m_quality, m_worldLevel));
                    break;
            }
            return sb.ToString();
        }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;

    private ZNetView m_nview;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy's drop prefab is the prefab, never the copy itself (the game keeps it out of serialization).
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private ZNetView View()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public bool IsPiece() { return GetComponent<Piece>() != null; }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        ZNetView nview = View();
        return nview == null || !nview.IsValid() || nview.IsOwner();
    }

    /// <summary>Asks to own the drop; here ownership passes at once.</summary>
    public void RequestOwn()
    {
        ZNetView nview = View();
        if (nview != null && nview.IsValid() && !nview.IsOwner()) nview.ClaimOwnership();
    }

    /// <summary>
    /// This is always false in this stub; the game checks whether the drop is stuck in tar.
    /// </summary>
    public bool InTar() { return false; }

    /// <summary>Reads the item's values from the drop's ZDO.</summary>
    public void Load()
    {
        ZNetView nview = View();
        if (nview != null && nview.IsValid()) LoadFromZDO(m_itemData, nview.GetZDO());
    }

    public void Save()
    {
        ZNetView nview = View();
        if (nview != null && nview.IsValid()) SaveToZDO(m_itemData, nview.GetZDO());
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, itemData.m_durability);
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, itemData.m_crafterName);
        zdo.Set("dataCount", itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
        zdo.Set("worldLevel", itemData.m_worldLevel);
        zdo.Set("pickedUp", itemData.m_pickedUp);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, itemData.m_durability);
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, itemData.m_variant);
        itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, itemData.m_crafterName);
        int count = zdo.GetInt("dataCount", 0);
        if (count > 0) itemData.m_customData.Clear();
        for (int i = 0; i < count; i++)
            itemData.m_customData[zdo.GetString("data_" + i, "")] = zdo.GetString("data__" + i, "");
        itemData.m_worldLevel = zdo.GetInt("worldLevel", itemData.m_worldLevel);
        itemData.m_pickedUp = zdo.GetBool("pickedUp", itemData.m_pickedUp);
    }

    /// <summary>Drops a copy of the item into the world: a new object from its prefab, with its own ZDO.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && ZDOMan.instance != null && !nview.IsValid())
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode());
            zdo.SetRotation(rotation);
            if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, nview);
            else nview.m_zdo = zdo;
        }
        drop.m_nview = nview;
        drop.Save();
        return drop;
    }
}

/// <summary>A grid of items; stacks merge by name and quality like the game.</summary>
public class Inventory
{
    /// <summary>Format version of Save; Load reads it back (from 108 on the count is an unsigned short).</summary>
    public const int CurrentVersion = 108;

    public Action m_onChanged;

    private string m_name;
    private Sprite m_bkg;
    private int m_width;
    private int m_height;
    private float m_totalWeight;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public int NrOfItems() { return m_inventory.Count; }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }

    private bool TopFirst(ItemDrop.ItemData item)
    {
        return item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility;
    }

    private ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel
                && item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    private int FreeStackSpace(string name, int quality, int worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel)
                free += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return free;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = FreeStackSpace(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
        free += GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return free >= stack;
    }

    /// <summary>Adds the item: fills existing stacks of the same name first, the rest goes to an empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        bool result = true;
        bool stackable = item.m_shared.m_maxStackSize > 1;
        while (stackable && item.m_stack > 0)
        {
            ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (stack == null || stack == item) break;
            int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        // What no stack took (a whole unstackable item) goes to an empty slot.
        if (!stackable || item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot(TopFirst(item));
            if (slot.x >= 0)
            {
                item.m_gridPos = slot;
                m_inventory.Add(item);
            }
            else
            {
                result = false;
            }
        }
        Changed();
        return result;
    }

    /// <summary>Adds the item at a grid position: merges with a matching stack there, fails when the slot is taken.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality
                || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize)
                return false;
            at.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    private ItemDrop.ItemData NewItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability(quality);
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_worldLevel = Game.m_worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        item.m_equipped = false;
        return item;
    }

    /// <summary>Makes the named item from its ObjectDB prefab and adds it anywhere; null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        ItemDrop.ItemData item = NewItem(name, stack, quality, variant, crafterID, crafterName, pickedUp, false);
        if (item == null) return null;
        return AddItem(item) ? item : null;
    }

    /// <summary>
    /// Makes the named item from its ObjectDB prefab and adds it at the position (anywhere when the
    /// position is negative); null when it does not fit. Crafting adds its result through this overload.
    /// </summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool cheated, bool notify)
    {
        ItemDrop.ItemData item = NewItem(name, stack, quality, variant, crafterID, crafterName, pickedUp, cheated);
        if (item == null) return null;
        bool added = position.x >= 0 && position.y >= 0 ? AddItem(item, position) : AddItem(item);
        if (added && notify) Changed();
        return added ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Mathf.Min(item.m_stack, amount);
        if (amount == item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    /// <summary>
    /// The worldLevelBased argument is ignored here, whereas the game uses it to match items by
    /// world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub; the game uses it to filter the counted
    /// items by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality))
                n += item.m_stack;
        return n;
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored here, unlike the game, which uses it to filter by
    /// world level.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) return true;
        return false;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string n = isPrefabName ? (item.m_dropPrefab != null ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
            if (n == name && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    public float GetTotalWeight() { return m_totalWeight; }

    public void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) m_totalWeight += item.GetWeight();
    }

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    /// <summary>Writes the items (prefab name, stack, durability, slot, quality, crafter, custom data …).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(CurrentVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write((byte)item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    /// <summary>Reads what Save wrote; items whose prefab ObjectDB does not know are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = version >= 108 ? pkg.ReadUShort() : pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var custom = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++)
            {
                string key = pkg.ReadString();
                custom[key] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadByte();
            bool pickedUp = pkg.ReadBool();
            ItemDrop.ItemData item = NewItem(name, stack, quality, variant, crafterID, crafterName, pickedUp, false);
            if (item == null) continue;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_worldLevel = worldLevel;
            item.m_customData = custom;
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The item and recipe catalogue; lists exactly the prefabs and recipes it was given.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name)
    {
        return name == null ? null : GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject go in m_items)
            if (go != null && go.name.GetStableHashCode() == hash) return go;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>
    /// How many items a craft gives: the recipe amount per batch; a one-ingredient recipe adds the extra of
    /// the first ingredient the local player carries, and names it.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        int amount = m_amount;
        need = 0;
        singleReqItem = null;
        Player player = Player.m_localPlayer;
        if (m_requireOnlyOneIngredient && player != null)
        {
            foreach (Piece.Requirement req in m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                ItemDrop.ItemData data = req.m_resItem.m_itemData;
                int have = player.GetInventory().CountItems(data.m_shared.m_name, quality);
                if (have < req.GetAmount(quality)) continue;
                need = req.GetAmount(quality);
                singleReqItem = data;
                amount += req.m_extraAmountOnlyOneIngredient;
                break;
            }
        }
        return amount * craftMultiplier;
    }
}

/// <summary>Something placed in the world.</summary>
public class StaticTarget : MonoBehaviour
{
}

public class Piece : StaticTarget
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1) return m_amount;
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f;
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel;
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;
    public bool m_showBasicRecipies;
    public float m_useDistance = 2f;
    public int m_useAnimation;
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
    public bool m_hasCraftTab = true;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();
    public EffectList m_craftItemDoneFailEffects = new EffectList();

    /// <summary>
    /// This is fixed at 1 in this stub, whereas the game raises the station level for each nearby
    /// extension attached to it.
    /// </summary>
    public int GetLevel() { return 1; }

    /// <summary>Opens the crafting window at this station for the local player.</summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return false;
    }
}
