// Stand-in for the game's creatures and players (Character, Humanoid, Player, Attack, BaseAI, MonsterAI,
// PlayerController, VisEquipment, CharacterDrop, StatusEffect, SE_Stats, SEMan): only the members the plugin
// calls. Health and flags live on the ZDO; where a game method calls another one the plugin patches
// (RPC_Damage -> OnDeath, EquipItem -> VisEquipment.SetShoulderEquipped, Awake -> SetupMaxHealth), so does this.
using System;
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
        DoubleImpactDamage = 2,
        SailingPower = 4,
    }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public float m_ttl;
    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy like the game's (member-wise).</summary>
    public StatusEffect Clone() { return (StatusEffect)MemberwiseClone(); }

    public virtual void Setup(Character character) { m_character = character; }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void Stop() { }
    public virtual void ResetTime() { m_time = 0f; }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual string GetTooltipString() { return m_tooltip; }
    public Character GetCharacter() { return m_character; }
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public float m_swimStaminaUseModifier;
    public float m_stealthModifier;
    public float m_noiseModifier;
    public float m_staggerModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public HitData.DamageTypes m_percentigeDamageModifiers;

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }
}

/// <summary>A character's running status effects.</summary>
public class SEMan
{
    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    /// <summary>Adds a copy of the effect (or resets the running one); returns the running effect.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        if (statusEffect == null) return null;
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running != null)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (!m_statusEffects.Remove(se)) return false;
        se.Stop();
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen);
    }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy,
    }

    protected static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_flying;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public float m_swimSpeed = 2f;
    public bool m_aiCannotTargetOthers;
    public float m_health = 10f;
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    protected SEMan m_seman;
    protected int m_level = 1;

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        if (m_nview.IsOwner()) SetupMaxHealth();
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected ZNetView View()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public virtual bool IsPlayer() { return false; }

    public Faction GetFaction() { return m_faction; }
    public string GetGroup() { return m_group; }
    public bool IsBoss() { return m_boss; }
    public BaseAI GetBaseAI() { return m_baseAI != null ? m_baseAI : (m_baseAI = GetComponent<BaseAI>()); }

    public SEMan GetSEMan()
    {
        if (m_seman == null) m_seman = new SEMan(this, View());
        return m_seman;
    }

    public ZDOID GetZDOID()
    {
        ZNetView nview = View();
        return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None;
    }

    public bool IsOwner()
    {
        ZNetView nview = View();
        return nview != null && nview.IsOwner();
    }

    public virtual bool IsTamed()
    {
        ZNetView nview = View();
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    }

    public int GetLevel() { return m_level; }

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
        ZNetView nview = View();
        if (nview != null && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(ZDOVars.s_level, m_level, false);
        SetupMaxHealth();
    }

    /// <summary>Sets the max health from the base health and the level; patched by the plugin.</summary>
    protected virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health * GetLevel());
    }

    public float GetMaxHealth()
    {
        ZNetView nview = View();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    }

    public void SetMaxHealth(float health)
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid()) return;
        nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealth()
    {
        ZNetView nview = View();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    }

    public void SetHealth(float health)
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    public bool IsDead() { return GetHealth() <= 0f; }

    public virtual bool IsTeleporting() { return false; }

    public virtual string GetHoverName()
    {
        ZNetView nview = View();
        string over = nview != null && nview.IsValid() ? nview.GetZDO().GetString(ZDOVars.s_overrideHoverName, "") : "";
        if (!string.IsNullOrEmpty(over)) return over;
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    /// <summary>Deals a hit: the owner applies it through RPC_Damage (the game sends it to the owner).</summary>
    public void Damage(HitData hit)
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    /// <summary>Applies a hit on the owner: marks the attacking player, lowers health, dies at zero.</summary>
    protected void RPC_Damage(long sender, HitData hit)
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || hit == null) return;
        if (GetHealth() <= 0f || IsDead()) return;
        Character attacker = hit.GetAttacker();
        if (attacker is Player player) AddAttacker(player.GetPlayerName());
        GetSEMan().OnDamaged(hit, attacker);
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    private void AddAttacker(string playerName)
    {
        if (string.IsNullOrEmpty(playerName)) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(ZDOVars.s_attackers + playerName, false)) return;
        zdo.Set(ZDOVars.s_attackers + playerName, true);
        zdo.Set(ZDOVars.s_attackers, zdo.GetInt(ZDOVars.s_attackers, 0) + 1, false);
    }

    /// <summary>Death on the owner: listeners hear of it, then the object and its ZDO are destroyed.</summary>
    protected virtual void OnDeath()
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A character that carries an inventory and equipment.</summary>
public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_ammoItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetShoulderItem() { return m_shoulderItem; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);
    }

    /// <summary>Equips an item of the inventory into its slot; returns false for items that cannot be equipped.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment == null) m_visEquipment = GetComponent<VisEquipment>();
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetShoulderItem(m_shoulderItem != null && m_shoulderItem.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "",
            m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
    }
}

public class Player : Humanoid
{
    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The piece chosen in the build menu (the game keeps it in its piece table).</summary>
    public Piece m_selectedPiece;
    /// <summary>The ship the player stands on (the game finds it from the ground contact).</summary>
    public Ship m_standingOnShip;
    /// <summary>What the player is steering, e.g. a ship's ShipControlls.</summary>
    public IDoodadController m_doodadController;
    public bool m_noPlacementCost;
    public CraftingStation m_currentStation;

    private long m_playerID;
    private string m_playerName = "";
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public Player()
    {
        m_faction = Faction.Players;
    }

    protected override void Awake()
    {
        base.Awake();
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public override bool IsPlayer() { return true; }

    /// <summary>Stores the player's id and name on its ZDO (and here, for a player without one).</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        ZNetView nview = View();
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID()
    {
        ZNetView nview = View();
        if (nview != null && nview.IsValid()) return nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID);
        return m_playerID;
    }

    public string GetPlayerName()
    {
        ZNetView nview = View();
        if (nview != null && nview.IsValid()) return nview.GetZDO().GetString(ZDOVars.s_playerName, m_playerName);
        return m_playerName;
    }

    public override string GetHoverName() { return GetPlayerName(); }

    /// <summary>Shows a message on this side's MessageHud.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool TakeInput()
    {
        bool result = (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
            && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();
        return result;
    }

    public bool NoCostCheat() { return m_noPlacementCost; }

    public Piece GetSelectedPiece() { return m_selectedPiece; }

    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public IDoodadController GetDoodadController() { return m_doodadController; }

    public bool IsTeleportable()
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) return true;
        return m_inventory.IsTeleportable();
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return true;
        if (m_noPlacementCost) return true;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    /// <summary>Places the piece where the player stands: checks and takes its resources, creates its ZDO.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        if (ZDOMan.instance != null)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(piece.gameObject).GetStableHashCode());
            zdo.SetRotation(transform.rotation);
            zdo.Set(ZDOVars.s_creator, GetPlayerID());
        }
        return true;
    }

    public override bool IsTeleporting() { return m_teleporting; }

    /// <summary>Starts a teleport; the player moves when UpdateTeleport has run long enough.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    /// <summary>Advances a running teleport: the player moves after 2 s and arrives after 3 s.</summary>
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        bool moved = m_teleportTimer > 2f;
        m_teleportTimer += dt;
        if (!moved && m_teleportTimer > 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
        }
        if (m_teleportTimer > 3f && (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(m_teleportTargetPos)))
            m_teleporting = false;
    }

    public bool IsDistantTeleport() { return m_distantTeleport; }

    protected override void OnDeath()
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        m_onDeath?.Invoke();
    }
}

/// <summary>The local player's input gate.</summary>
public class PlayerController : MonoBehaviour
{
    public bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible() && !Console.IsVisible()
            && !TextInput.IsVisible() && !Minimap.InTextInput() && !InventoryGui.IsVisible();
    }
}

/// <summary>One attack of a humanoid.</summary>
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_damageMultiplier = 1f;

    public void Setup(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
    }

    /// <summary>The level bonus of the attacker's damage: +50% per level above the first.</summary>
    public float GetLevelDamageFactor()
    {
        return 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;
    }

    /// <summary>The hit this attack would deal with its weapon.</summary>
    public HitData CreateHit()
    {
        var hit = new HitData();
        if (m_weapon != null) hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
        hit.SetAttacker(m_character);
        return hit;
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;
    protected Vector3 m_moveTarget;
    protected bool m_moving;
    protected Vector3 m_lookTarget;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Whether a may attack b: same faction, same group, tamed with players and players with players are friends.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return false;
        string ga = a.GetGroup();
        if (ga.Length > 0 && ga == b.GetGroup()) return false;
        bool tamedA = a.IsTamed();
        bool tamedB = b.IsTamed();
        if (tamedA || tamedB)
        {
            if (tamedA && tamedB) return false;
            if (tamedA && b.IsPlayer()) return false;
            if (tamedB && a.IsPlayer()) return false;
            return true;
        }
        return a.GetFaction() != b.GetFaction();
    }

    /// <summary>The AI's step; only the owner thinks. Returns whether the AI ran.</summary>
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_character == null) m_character = GetComponent<Character>();
        return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    }

    /// <summary>Steps toward the point on the ground plane; true once within the distance.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        Vector3 delta = point - pos;
        delta.y = 0f;
        float left = delta.magnitude;
        if (left <= Mathf.Max(dist, 0.01f))
        {
            StopMoving();
            return true;
        }
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_speed) : 1f;
        float step = Mathf.Min(left, speed * dt);
        transform.position = pos + delta / left * step;
        m_moveTarget = point;
        m_moving = true;
        return false;
    }

    protected void LookAt(Vector3 point)
    {
        m_lookTarget = point;
    }

    public void StopMoving()
    {
        m_moving = false;
    }

    public bool IsMoving() { return m_moving; }
}

public class MonsterAI : BaseAI
{
    public bool m_afraidOfFire;
    public bool m_avoidFire;
    public float m_fleeIfLowHealth;
    private GameObject m_follow;

    public GameObject GetFollowTarget() { return m_follow; }
    public void SetFollowTarget(GameObject go) { m_follow = go; }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        return true;
    }
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }
    public bool DropsEnabled() { return m_dropsEnabled; }
    public void OnDeath() { }
}

/// <summary>How a character's equipment looks; the shoulder item is instantiated from its prefab.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    private string m_shoulderItem = "";
    private int m_shoulderItemVariant;
    private int m_currentShoulderItemHash;
    private List<GameObject> m_shoulderItemInstances;

    public void SetShoulderItem(string name, int variant)
    {
        m_shoulderItem = name ?? "";
        m_shoulderItemVariant = variant;
        UpdateEquipmentVisuals();
    }

    public void UpdateEquipmentVisuals()
    {
        int hash = string.IsNullOrEmpty(m_shoulderItem) ? 0 : m_shoulderItem.GetStableHashCode();
        SetShoulderEquipped(hash);
    }

    /// <summary>Swaps the shoulder item's instances; returns whether anything changed.</summary>
    public bool SetShoulderEquipped(int hash)
    {
        if (m_currentShoulderItemHash == hash) return false;
        if (m_shoulderItemInstances != null)
        {
            foreach (GameObject go in m_shoulderItemInstances)
                if (go != null) UnityEngine.Object.Destroy(go);
            m_shoulderItemInstances = null;
        }
        m_currentShoulderItemHash = hash;
        if (hash != 0) m_shoulderItemInstances = AttachArmor(hash);
        return true;
    }

    private List<GameObject> AttachArmor(int itemHash)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        // As the game does: each attach_skin child of the item prefab is copied beside the body model and bound to its bones.
        var list = new List<GameObject>();
        foreach (Transform child in prefab.transform)
        {
            if (child.name != "attach_skin") continue;
            GameObject go = UnityEngine.Object.Instantiate(child.gameObject, m_bodyModel != null ? m_bodyModel.transform.parent : transform);
            go.SetActive(true);
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (m_bodyModel != null) smr.bones = m_bodyModel.bones;
            list.Add(go);
        }
        return list;
    }
}
