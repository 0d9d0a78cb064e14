// Stand-in for the game's world (ZoneSystem, GlobalKeys, WorldGenerator, Heightmap, Game, Utils) and its
// placed things (Ship, ShipControlls, Vagon, Container, TeleportWorld, ShieldGenerator, WearNTear, TombStone,
// ItemStand): only the members the plugin calls. Terrain height and biome come from settable functions.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    PlayerDamage,
    EnemyDamage,
    WorldLevel,
    EventRate,
    ResourceRate,
    StaminaRate,
    MoveStaminaRate,
    StaminaRegenRate,
    SkillGainRate,
    SkillReductionRate,
    EnemySpeedSize,
    EnemyLevelUpRate,
    PlayerEvents,
    Fire,
    DeathKeepEquip,
    DeathDeleteItems,
    DeathDeleteUnequipped,
    DeathSkillsReset,
    NoBuildCost,
    NoCraftCost,
    AllPiecesUnlocked,
    NoWorkbench,
    AllRecipesUnlocked,
    WorldLevelLockedTools,
    PassiveMobs,
    NoMap,
    NoPortals,
    NoBossPortals,
    DungeonBuild,
    TeleportAll,
    Preset,
    NonServerOption,
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public static Vector2i GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + 32f) / 64f);
        int y = Mathf.FloorToInt((point.z + 32f) / 64f);
        return new Vector2i(x, y);
    }

    public static Vector3 GetZonePos(Vector2i id) { return new Vector3(id.x * 64f, 0f, id.y * 64f); }

    public bool GetGlobalKey(GlobalKeys key) { return m_globalKeys.Contains(key.ToString().ToLowerInvariant()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains((name ?? "").ToLowerInvariant()); }
    public void SetGlobalKey(GlobalKeys key) { m_globalKeys.Add(key.ToString().ToLowerInvariant()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add((name ?? "").ToLowerInvariant()); }
    public void RemoveGlobalKey(GlobalKeys key) { m_globalKeys.Remove(key.ToString().ToLowerInvariant()); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove((name ?? "").ToLowerInvariant()); }
    public List<string> GetGlobalKeys() { return new List<string>(m_globalKeys); }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895,
    }
}

/// <summary>
/// Terrain: height and biome at a point. Host: set <c>m_heightFunction</c> / <c>m_biomeFunction</c>; by default
/// the ground lies 20 m below the water (all ocean), the far south is Ashlands and the far north Deep North.
/// </summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public const float ashlandsMinDistance = 12000f;
    public const float ashlandsYOffset = -4000f;

    public Func<float, float, float> m_heightFunction;
    public Func<float, float, Heightmap.Biome> m_biomeFunction;

    public float GetHeight(float wx, float wy)
    {
        if (m_heightFunction != null) return m_heightFunction(wx, wy);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return water - 20f;
    }

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (m_biomeFunction != null) return m_biomeFunction(wx, wy);
        if (IsAshlands(wx, wy)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy)) return Heightmap.Biome.DeepNorth;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        return GetHeight(wx, wy) < water - 4f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }

    public static bool IsAshlands(float x, float y)
    {
        return Mathf.Sqrt(x * x + (y + ashlandsYOffset) * (y + ashlandsYOffset)) > ashlandsMinDistance;
    }

    public static bool IsDeepnorth(float x, float y)
    {
        return Mathf.Sqrt(x * x + (y - ashlandsYOffset) * (y - ashlandsYOffset)) > ashlandsMinDistance;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return gameObject == null ? "" : GetPrefabName(gameObject.name);
    }

    /// <summary>The name up to its first '(' or space, so a copy's "(Clone)" suffix goes.</summary>
    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

/// <summary>
/// This class is empty in this stub, while the game's tombstone holds a dead player's items and
/// hands them back when looted.
/// </summary>
public class TombStone : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
}

/// <summary>Objects updated by the game's own update loop.</summary>
public interface IMonoUpdater
{
    void CustomFixedUpdate(float deltaTime);
    void CustomUpdate(float deltaTime, float time);
    void CustomLateUpdate(float deltaTime);
}

/// <summary>Something a player steers or rides.</summary>
public interface IDoodadController
{
    bool IsValid();
    Component GetControlledComponent();
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public GameObject m_sailObject;
    public MagicaCloth2.MagicaCloth m_sailCloth;
    public BoxCollider m_floatCollider;

    private ZNetView m_nview;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!Instances.Contains(this)) Instances.Add(this);
    }

    protected void OnDestroy() { Instances.Remove(this); }

    /// <summary>The ship the local player stands on or steers.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        if (player.GetStandingOnShip() != null) return player.GetStandingOnShip();
        return player.GetDoodadController() is ShipControlls controls ? controls.m_ship : null;
    }

    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }

    /// <summary>
    /// These update hooks do nothing in this stub, so a ship neither floats, steers nor sails; the
    /// game's ship applies its buoyancy, steering and sail forces in them.
    /// </summary>
    public void CustomFixedUpdate(float deltaTime) { }
    public void CustomUpdate(float deltaTime, float time) { }
    public void CustomLateUpdate(float deltaTime) { }
}

public class ShipControlls : MonoBehaviour, IDoodadController
{
    public Ship m_ship;

    public bool IsValid() { return this != null; }
    public Component GetControlledComponent() { return m_ship; }
}

/// <summary>A storage box; a cart's cargo box has m_wagon set. Its items are kept on the ZDO under "items".</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        GetInventory();
        Load();
    }

    private ZNetView View()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        return m_nview;
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(m_name, null, m_width, m_height);
            m_inventory.m_onChanged = OnContainerChanged;
        }
        return m_inventory;
    }

    public bool IsInUse() { return m_inUse; }
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // The box opens at once here for the local player; the game first checks access, such as a
        // private chest or a ward, and asks the owner over RPC before showing it.
        if (character == Player.m_localPlayer && InventoryGui.instance != null)
        {
            Load();
            InventoryGui.instance.Show(this);
        }
        return true;
    }

    public string GetHoverText()
    {
        string text = m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    /// <summary>Writes the items to the ZDO (owner only).</summary>
    public void Save()
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        var pkg = new ZPackage();
        GetInventory().Save(pkg);
        nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the items from the ZDO when it changed since the last read.</summary>
    public void Load()
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid()) return;
        ZDO zdo = nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items, null);
        m_lastRevision = zdo.DataRevision;
        if (data == null || data.Length == 0) return;
        m_loading = true;
        try { GetInventory().Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }
}

/// <summary>A cart: bodies whose mass follows the cargo, hitched to a player.</summary>
public class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_maxVol = 1f;
    public float m_maxPitch = 1.5f;
    public float m_minPitch = 0.5f;
    public Container m_container;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Rigidbody[] m_bodies;
    private GameObject m_attachedObject;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_bodies = GetComponentsInChildren<Rigidbody>();
        if (m_container == null) m_container = GetComponentInChildren<Container>();
        if (m_container != null) m_container.m_wagon = this;
        if (!m_instances.Contains(this)) m_instances.Add(this);
    }

    protected void OnDestroy() { m_instances.Remove(this); }

    public static List<Vagon> GetAllVagons() { return m_instances; }

    /// <summary>One physics step: the owner updates the mass.</summary>
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        UpdateMass();
        if (m_attachedObject == null && IsAttached()) Detach();
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_nview == null || !m_nview.IsValid()) return false;
        if (IsAttached(character))
        {
            Detach();
            return true;
        }
        m_nview.ClaimOwnership();
        AttachTo(character.gameObject);
        return true;
    }

    public string GetHoverText()
    {
        string text = "$piece_cart\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>Hitches the cart to the object (the owner's side); the ZDO records the hitch.</summary>
    private void AttachTo(GameObject go)
    {
        // No physics link is made in this stub: the cart only remembers the object, while the game
        // joins the cart to its puller with a physics joint.
        m_attachedObject = go;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
    }

    public void Detach()
    {
        m_attachedObject = null;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
    }

    public bool IsAttached()
    {
        return m_attachedObject != null;
    }

    public bool IsAttached(Character character)
    {
        return character != null && m_attachedObject != null && m_attachedObject == character.gameObject;
    }

    /// <summary>The owner sets the bodies' mass from the base mass and the cargo weight.</summary>
    private void UpdateMass()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_container == null) return;
        float mass = m_baseMass + m_container.GetInventory().GetTotalWeight() * m_itemWeightMassFactor;
        SetMass(mass);
    }

    private void SetMass(float mass)
    {
        if (m_bodies == null || m_bodies.Length == 0) return;
        float each = mass / m_bodies.Length;
        foreach (Rigidbody body in m_bodies)
            if (body != null) body.mass = each;
    }
}

/// <summary>A portal; its ZDO connects to the target portal's ZDO.</summary>
public class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;

    private ZNetView m_nview;

    protected void Awake() { m_nview = GetComponent<ZNetView>(); }

    private ZNetView View()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public bool TargetFound()
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || ZDOMan.instance == null) return false;
        ZDOID target = nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return ZDOMan.instance.GetZDO(target) != null;
    }

    /// <summary>Sends the player to the connected portal's exit (a distant teleport).</summary>
    public void Teleport(Player player)
    {
        if (player == null) return;
        if (!TargetFound())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_portal_disconnected");
            return;
        }
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(View().GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Vector3 position = target.GetPosition();
        Quaternion rotation = target.GetRotation();
        Vector3 pos = position + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(pos, rotation, true);
    }
}

/// <summary>A shield generator; its dome covers m_radius while it has fuel.</summary>
public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public GameObject m_shieldDome;
    public float m_maxFuel = 10f;
    public float m_defaultFuel;
    private float m_radius = 20f;

    private ZNetView m_nview;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_instances.Contains(this)) m_instances.Add(this);
    }

    protected void OnDestroy() { m_instances.Remove(this); }

    public static List<ShieldGenerator> GetInstances() { return m_instances; }

    public float GetFuel()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, m_defaultFuel) : 0f;
    }

    public void SetFuel(float fuel)
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }

    public float GetFuelRatio() { return m_maxFuel > 0f ? Mathf.Clamp01(GetFuel() / m_maxFuel) : 0f; }

    public float GetRadius() { return m_radius; }
    public void SetRadius(float radius) { m_radius = radius; }
}

/// <summary>A built piece's health; it breaks at zero.</summary>
public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private ZNetView m_nview;

    protected void Awake() { m_nview = GetComponent<ZNetView>(); }

    private ZNetView View()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public float GetHealth()
    {
        ZNetView nview = View();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    /// <summary>Deals a hit: the owner applies it through RPC_Damage.</summary>
    public void Damage(HitData hit)
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid()) return;
        // In this stub the hit is applied locally instead of being sent. On a peer that does not
        // own the piece, RPC_Damage returns and the hit is lost, while the game routes it by RPC
        // to the owner. The piece's damage modifiers are also not applied, so the full total
        // damage counts.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        ZNetView nview = View();
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || hit == null) return;
        float health = GetHealth() - hit.GetTotalDamage();
        nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}
