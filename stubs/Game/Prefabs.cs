// Stand-in for the game's prefab content: the item, piece, ship and creature prefabs that the plugin
// names and that its jobs use, and the recipes of the crafted items, put into a new ObjectDB and
// ZNetScene as the game holds them (item prefabs in both). Names are the game's prefab names; the
// stats, amounts and healths follow the game where known and are close to it elsewhere. The prefabs
// hang under one inactive holder, so building them wakes nothing and registers nothing live (no ZDOs,
// no Character/Ship/Vagon lists, no physics hits), while a copy made by Instantiate or
// ZNetScene.CreateObject is an active object that wakes, as an instance of a prefab asset is.
using System;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;
using Shared = ItemDrop.ItemData.SharedData;
using Skill = Skills.SkillType;

public static class GamePrefabs
{
    private static Transform s_holder;
    private static ObjectDB s_db;
    private static ZNetScene s_scene;

    /// <summary>Makes a new ObjectDB and ZNetScene (and a ZDOMan when there is none) filled with the prefabs.</summary>
    public static void Create()
    {
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        GameObject holder = new GameObject("_GamePrefabs");
        holder.SetActive(false);
        s_holder = holder.transform;
        s_db = ObjectDB.instance = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        s_scene = ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();

        Materials();
        CraftingStation workbench = AddStation("piece_workbench", 1000f, ("Wood", 10));
        CraftingStation forge = AddStation("forge", 1000f, ("Stone", 4), ("Coal", 4), ("Wood", 10), ("Copper", 6));
        CraftingStation cauldron = AddStation("piece_cauldron", 500f, ("Tin", 10));
        Gear(workbench, forge);
        Capes();
        StackCrafts(workbench, cauldron);
        Pieces();
        Vehicles();
        Creatures();
        // Jotunn puts its custom items (the plugin's seal) into every new ObjectDB and ZNetScene.
        Jotunn.Managers.ItemManager.Instance.RegisterAll();
    }

    // ---- items -------------------------------------------------------------------------------------

    private static void Materials()
    {
        foreach (var (name, stack, weight) in new[] {
            ("Wood", 50, 2f), ("FineWood", 50, 2f), ("ElderBark", 50, 2f), ("Blackwood", 50, 2f), ("Resin", 50, 0.3f),
            ("Stone", 50, 2f), ("Flint", 50, 1f), ("Grausten", 50, 2f), ("BlackMarble", 50, 2f), ("Obsidian", 50, 2f),
            ("Coal", 50, 2f), ("SurtlingCore", 20, 2f), ("GreydwarfEye", 50, 0.2f), ("BoneFragments", 50, 0.5f),
            ("DeerHide", 50, 1f), ("LeatherScraps", 50, 0.5f), ("Feathers", 50, 0.1f), ("ScaleHide", 20, 2f),
            ("AskHide", 50, 1f), ("Eitr", 50, 1f), ("BlackCore", 20, 2f), ("BronzeNails", 100, 0.5f),
            ("IronNails", 100, 0.5f), ("Dandelion", 50, 0.1f) })
            AddItem(name, IT.Material, stack, weight);
        // Metal bars do not pass portals.
        foreach (string metal in new[] { "Copper", "Tin", "Bronze", "Iron", "FlametalNew" })
            AddItem(metal, IT.Material, 30, 12f).m_teleportable = false;
        foreach (string food in new[] { "Honey", "Blueberries", "Raspberry" })
            AddItem(food, IT.Consumable, 50, 0.1f);
        AddItem("Ruby", IT.Misc, 50, 0.1f).m_value = 20;
        AddItem("Coins", IT.Misc, 999, 0.01f);
        AddItem("Thunderstone", IT.Misc, 50, 2f);
        AddItem("Wishbone", IT.Utility, 1, 0.1f);
        AddItem("Fish1", IT.Fish, 1, 0.5f);
        foreach (string trophy in new[] {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing",
            "TrophySeekerQueen", "TrophyFader", "TrophySkeleton", "TrophyBjorn", "TrophyDraugrElite", "TrophyWolf",
            "TrophyCultist", "TrophyHatchling", "TrophyBjornUndead" })
            AddItem(trophy, IT.Trophy, 20, 2f);
    }

    /// <summary>Weapons, tools, shields, armour and capes: single items with quality levels (tier from the recipe's materials).</summary>
    private static void Gear(CraftingStation workbench, CraftingStation forge)
    {
        // tier 1
        AddRecipe(AddGear("KnifeFlint", IT.OneHandedWeapon, Skill.Knives, 4, 0.3f, 100f, s => Hit(s, 0f, 10f, 3f, 4f)),
            workbench, 1, 1, ("Wood", 2, 1), ("Flint", 4, 2));
        AddRecipe(AddGear("ShieldWood", IT.Shield, Skill.Blocking, 3, 4f, 200f, s => { s.m_blockPower = 10f; s.m_blockPowerPerLevel = 5f; }),
            workbench, 1, 1, ("Wood", 10, 5), ("Resin", 4, 2), ("LeatherScraps", 4, 2));
        AddRecipe(AddGear("Bow", IT.Bow, Skill.Bows, 4, 1f, 100f, s => { s.m_damages.m_pierce = 22f; s.m_damagesPerLevel.m_pierce = 6f; }),
            workbench, 1, 1, ("Wood", 10, 5), ("LeatherScraps", 8, 4));
        AddRecipe(AddArmour("CapeDeerHide", IT.Shoulder, 4, 1f, 400f, 1f),
            workbench, 1, 1, ("DeerHide", 4, 2), ("BoneFragments", 5, 2));
        // tier 2: bronze
        AddRecipe(AddGear("AxeBronze", IT.OneHandedWeapon, Skill.Axes, 4, 2f, 175f, s => { Hit(s, 40f, 0f, 6f, 10f); s.m_damages.m_chop = 40f; s.m_toolTier = 2; }),
            forge, 1, 1, ("Wood", 4, 2), ("Bronze", 8, 4), ("LeatherScraps", 2, 1));
        AddRecipe(AddGear("SwordBronze", IT.OneHandedWeapon, Skill.Swords, 4, 0.8f, 100f, s => Hit(s, 35f, 0f, 6f, 20f)),
            forge, 1, 1, ("Wood", 2, 1), ("Bronze", 8, 4), ("LeatherScraps", 2, 1));
        AddRecipe(AddArmour("HelmetBronze", IT.Helmet, 4, 3f, 1000f, 8f),
            forge, 1, 1, ("Bronze", 5, 3), ("DeerHide", 2, 1));
        AddRecipe(AddArmour("ArmorBronzeChest", IT.Chest, 4, 15f, 1000f, 8f),
            forge, 1, 1, ("Bronze", 5, 3), ("DeerHide", 2, 1));
        // tier 3: iron
        AddRecipe(AddGear("SwordIron", IT.OneHandedWeapon, Skill.Swords, 4, 1.5f, 200f, s => Hit(s, 55f, 0f, 6f, 20f)),
            forge, 2, 1, ("Wood", 2, 1), ("Iron", 20, 10), ("LeatherScraps", 3, 1));
        AddRecipe(AddArmour("ArmorIronChest", IT.Chest, 4, 15f, 1000f, 20f),
            forge, 2, 1, ("Iron", 20, 10), ("DeerHide", 2, 1));
        // tier 6: Mistlands
        AddRecipe(AddArmour("CapeFeather", IT.Shoulder, 4, 4f, 1000f, 1f),
            workbench, 4, 1, ("Feathers", 10, 2), ("ScaleHide", 5, 2), ("Eitr", 20, 10));
    }

    /// <summary>
    /// Two capes without recipes, and what every cape wears: an attach_skin child with its skinned mesh, its cloth
    /// and a textured material (the wolf cape a plain layout, the lox cape mirrored halves, the feather cape feathers).
    /// </summary>
    private static void Capes()
    {
        AddArmour("CapeWolf", IT.Shoulder, 4, 4f, 1000f, 1f);
        AddArmour("CapeLox", IT.Shoulder, 4, 4f, 1000f, 1f);
        foreach (var (cape, uv, a, b) in new[] { ("CapeDeerHide", 'p', new Color32(120, 90, 60, 255), new Color32(90, 70, 50, 255)),
            ("CapeWolf", 'p', new Color32(200, 200, 205, 255), new Color32(150, 150, 160, 255)),
            ("CapeLox", 'm', new Color32(110, 60, 40, 255), new Color32(80, 45, 30, 255)),
            ("CapeFeather", 'f', new Color32(40, 40, 50, 255), new Color32(70, 70, 90, 255)) })
        {
            GameObject skin = NewChild(s_db.GetItemPrefab(cape), "attach_skin", "Default");
            SkinnedMeshRenderer smr = NewChild(skin, cape + "_cape", "Default").AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = CapeMesh(cape + "_mesh", uv);
            smr.sharedMaterials = new[] { Cloth(cape, a, b) };
            skin.AddComponent<MagicaCloth2.MagicaCloth>().SerializeData.sourceRenderers.Add(smr);
        }
    }

    /// <summary>The body's skeleton in the player's rest pose (facing +z): the bones the capes bind to, in this order.</summary>
    private static readonly (string name, Vector3 at)[] Skeleton = { ("Hips", new Vector3(0f, 1f, 0f)),
        ("Spine", new Vector3(0f, 1.2f, 0f)), ("Head", new Vector3(0f, 1.7f, 0f)),
        ("LeftShoulder", new Vector3(-0.2f, 1.45f, 0f)), ("RightShoulder", new Vector3(0.2f, 1.45f, 0f)) };

    /// <summary>A player's body model: a skinned body under "Visual" with the skeleton's bones beside it.</summary>
    public static SkinnedMeshRenderer Body(GameObject player)
    {
        GameObject visual = NewChild(player, "Visual", "character");
        SkinnedMeshRenderer body = NewChild(visual, "body", "character").AddComponent<SkinnedMeshRenderer>();
        body.bones = Array.ConvertAll(Skeleton, b =>
        {
            Transform bone = NewChild(visual, b.name, "character").transform;
            bone.localPosition = b.at;
            return bone;
        });
        return body;
    }

    /// <summary>
    /// A cape's mesh in the rest pose: a back panel of 6×7 quads behind the body (z = -0.15), from the shoulders
    /// (y 1.55) down to y 0.5, facing back and weighted to the Spine. Each quad has its own four vertices; uv 'p'
    /// lays the panel out plainly, 'm' puts both halves on the same texels, 'f' puts every quad (a feather) on
    /// one shared patch.
    /// </summary>
    private static Mesh CapeMesh(string name, char uv)
    {
        var v = new System.Collections.Generic.List<Vector3>();
        var t = new System.Collections.Generic.List<Vector2>();
        var tri = new System.Collections.Generic.List<int>();
        for (int r = 0; r < 7; r++)
            for (int c = 0; c < 6; c++)
            {
                int at = v.Count;
                for (int k = 0; k < 4; k++)
                {
                    float x = -0.3f + (c + (k & 1)) * 0.1f, y = 1.55f - (r + (k >> 1)) * 0.15f;
                    v.Add(new Vector3(x, y, -0.15f));
                    t.Add(uv == 'f' ? new Vector2(0.45f + (k & 1) * 0.1f, 0.45f + (k >> 1) * 0.1f)
                        : new Vector2(uv == 'm' ? Mathf.Abs(x) / 0.3f : (x + 0.3f) / 0.6f, (y - 0.5f) / 1.05f));
                }
                tri.AddRange(new[] { at, at + 1, at + 2, at + 1, at + 3, at + 2 });
            }
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = v.ToArray();
        mesh.normals = v.ConvertAll(_ => new Vector3(0f, 0f, -1f)).ToArray();
        mesh.uv = t.ToArray();
        mesh.triangles = tri.ToArray();
        mesh.boneWeights = v.ConvertAll(_ => new BoneWeight { boneIndex0 = 1, weight0 = 1f }).ToArray();
        mesh.bindposes = Array.ConvertAll(Skeleton, b => Matrix4x4.TRS(-b.at, Quaternion.identity, Vector3.one));
        return mesh;
    }

    private static Shader s_cloth;

    /// <summary>A material with a 64×64 checked texture of two colours, on a shader with colour and emission maps.</summary>
    private static Material Cloth(string name, Color32 a, Color32 b)
    {
        if (s_cloth == null) s_cloth = new Shader("Custom/Creature", "_MainTex", "_Color", "_EmissionMap", "_EmissionColor");
        Texture2D tex = new Texture2D(64, 64) { name = name + "_d" };
        Color32[] px = new Color32[64 * 64];
        for (int i = 0; i < px.Length; i++) px[i] = (i % 64 / 8 + i / 64 / 8) % 2 == 0 ? a : b;
        tex.SetPixels32(px);
        Material m = new Material(s_cloth) { name = name + "_mat" };
        m.SetTexture("_MainTex", tex);
        m.SetColor("_Color", Color.white);
        return m;
    }

    /// <summary>Stack crafts: arrows at the workbench (Fletcher), a mead at the cauldron (Herbalist).</summary>
    private static void StackCrafts(CraftingStation workbench, CraftingStation cauldron)
    {
        foreach (var (name, pierce) in new[] { ("ArrowWood", 22f), ("ArrowBronze", 32f), ("ArrowIron", 42f) })
        {
            Shared arrow = AddItem(name, IT.Ammo, 100, 0.1f);
            arrow.m_skillType = Skill.Bows;
            arrow.m_damages.m_pierce = pierce;
        }
        AddRecipe(Drop("ArrowWood"), workbench, 1, 20, ("Wood", 8, 0));
        AddRecipe(Drop("ArrowBronze"), workbench, 1, 20, ("Wood", 8, 0), ("Bronze", 1, 0), ("Feathers", 2, 0));
        AddRecipe(Drop("ArrowIron"), workbench, 1, 20, ("Wood", 8, 0), ("Iron", 1, 0), ("Feathers", 2, 0));
        AddItem("MeadHealthMinor", IT.Consumable, 10, 1f);
        AddRecipe(Drop("MeadHealthMinor"), cauldron, 1, 6, ("Honey", 10, 0), ("Blueberries", 5, 0), ("Raspberry", 10, 0), ("Dandelion", 1, 0));
    }

    /// <summary>A stackable or plain item: ObjectDB and ZNetScene; returns its shared data for further setting.</summary>
    private static Shared AddItem(string name, IT type, int stack, float weight)
    {
        GameObject go = NewPrefab(name, "item");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        Shared s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { new Sprite { name = name } };
        s.m_armor = s.m_armorPerLevel = s.m_blockPower = 0f;
        s_db.m_items.Add(go);
        s_scene.m_prefabs.Add(go);
        return s;
    }

    private static ItemDrop AddGear(string name, IT type, Skill skill, int maxQuality, float weight, float durability, Action<Shared> stats)
    {
        Shared s = AddItem(name, type, 1, weight);
        s.m_skillType = skill;
        s.m_maxQuality = maxQuality;
        s.m_useDurability = true;
        s.m_maxDurability = durability;
        s.m_durabilityPerLevel = 50f;
        stats(s);
        return Drop(name);
    }

    private static ItemDrop AddArmour(string name, IT type, int maxQuality, float weight, float durability, float armor)
    {
        return AddGear(name, type, Skill.None, maxQuality, weight, durability, s => { s.m_armor = armor; s.m_armorPerLevel = 2f; });
    }

    /// <summary>Slash or pierce damage with its per-level gain, and the weapon's block power.</summary>
    private static void Hit(Shared s, float slash, float pierce, float perLevel, float block)
    {
        s.m_damages.m_slash = slash;
        s.m_damages.m_pierce = pierce;
        if (slash > 0f) s.m_damagesPerLevel.m_slash = perLevel;
        if (pierce > 0f) s.m_damagesPerLevel.m_pierce = perLevel;
        s.m_blockPower = block;
    }

    private static Recipe AddRecipe(ItemDrop item, CraftingStation station, int minStationLevel, int amount,
        params (string item, int amount, int perLevel)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_amount = amount;
        recipe.m_enabled = true;
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = minStationLevel;
        recipe.m_resources = Array.ConvertAll(resources, r =>
            new Piece.Requirement { m_resItem = Drop(r.item), m_amount = r.amount, m_amountPerLevel = r.perLevel });
        s_db.m_recipes.Add(recipe);
        return recipe;
    }

    private static ItemDrop Drop(string item)
    {
        GameObject go = s_db.GetItemPrefab(item);
        return go != null ? go.GetComponent<ItemDrop>() : throw new ArgumentException("no item prefab " + item);
    }

    // ---- pieces and vehicles -------------------------------------------------------------------------

    private static CraftingStation AddStation(string name, float health, params (string item, int amount)[] cost)
    {
        GameObject go = AddPiece(name, "piece", health, cost);
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = go.GetComponent<Piece>().m_name;
        return station;
    }

    private static void Pieces()
    {
        GameObject generator = AddPiece("piece_shieldgenerator", "piece", 1000f, ("FineWood", 10), ("Bronze", 10), ("SurtlingCore", 2));
        generator.AddComponent<ShieldGenerator>().m_shieldDome = NewChild(generator, "ShieldDome", "Default");
        // The wooden portal keeps metals back; the stone one lets everything through (the cart toll tells them apart).
        AddPiece("portal_wood", "piece", 1000f, ("FineWood", 20), ("GreydwarfEye", 10), ("SurtlingCore", 2))
            .AddComponent<TeleportWorld>();
        AddPiece("portal_stone", "piece", 2000f, ("Grausten", 20), ("BlackCore", 2))
            .AddComponent<TeleportWorld>().m_allowAllItems = true;
        // The saga rune-stones of BuildUnlocks.Default.
        foreach (string stone in new[] { "comfort", "hearth", "repair", "calm", "ward", "clarity" })
            AddPiece("sansara_runestone_" + stone, "piece", 1000f, ("Stone", 10));
    }

    private static void Vehicles()
    {
        AddShip("Raft", 300f, new Vector3(3f, 1f, 4.5f), ("Wood", 20), ("LeatherScraps", 6), ("Resin", 6));
        AddShip("Karve", 500f, new Vector3(3f, 1.5f, 9f), ("FineWood", 30), ("DeerHide", 10), ("Resin", 20), ("BronzeNails", 80));
        AddShip("VikingShip", 1000f, new Vector3(5f, 2f, 18f), ("FineWood", 40), ("ElderBark", 40), ("DeerHide", 10), ("IronNails", 100));
        AddShip("VikingShip_Ashlands", 1500f, new Vector3(6f, 2f, 20f), ("Blackwood", 40), ("FlametalNew", 10), ("AskHide", 10), ("IronNails", 100));

        GameObject cart = AddPiece("Cart", "vehicle", 500f, ("Wood", 20), ("BronzeNails", 10));
        cart.AddComponent<Rigidbody>().mass = 20f;
        cart.AddComponent<BoxCollider>().size = new Vector3(1.8f, 1.2f, 2.6f);
        Container box = NewChild(cart, "Container", "vehicle").AddComponent<Container>();
        box.m_name = "$piece_cart";
        box.m_width = 6;
        box.m_height = 3;
        cart.AddComponent<Vagon>().m_container = box;
    }

    /// <summary>A ship: a piece with a body, its float collider (the hull box) and its steering seat.</summary>
    private static void AddShip(string name, float health, Vector3 hull, params (string item, int amount)[] cost)
    {
        GameObject go = AddPiece(name, "vehicle", health, cost);
        go.AddComponent<Rigidbody>().mass = 1000f;
        Ship ship = go.AddComponent<Ship>();
        BoxCollider floats = NewChild(go, "FloatCollider", "vehicle").AddComponent<BoxCollider>();
        floats.size = hull;
        ship.m_floatCollider = floats;
        NewChild(go, "ship_controls", "Default").AddComponent<ShipControlls>().m_ship = ship;
        // The sail: m_sailObject holds the skinned sail cloth (its mesh in the ship's frame) and its MagicaCloth.
        ship.m_sailObject = NewChild(go, "Sail", "vehicle");
        SkinnedMeshRenderer cloth = NewChild(ship.m_sailObject, "sail_full", "vehicle").AddComponent<SkinnedMeshRenderer>();
        cloth.sharedMesh = SailMesh(name + "_sail", hull.x, hull.y * 2f);
        cloth.sharedMaterials = new[] { Cloth(name + "_sail", new Color32(225, 215, 190, 255), new Color32(150, 40, 35, 255)) };
        ship.m_sailCloth = ship.m_sailObject.AddComponent<MagicaCloth2.MagicaCloth>();
        ship.m_sailCloth.SerializeData.sourceRenderers.Add(cloth);
    }

    /// <summary>A sail of 6×6 quads above the deck (y 2.5 up), bellied 0.3 m forward in the middle, with a plain UV layout.</summary>
    private static Mesh SailMesh(string name, float width, float height)
    {
        const int n = 6;
        Vector3[] v = new Vector3[(n + 1) * (n + 1)];
        Vector2[] uv = new Vector2[v.Length];
        var tri = new System.Collections.Generic.List<int>();
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++)
            {
                int a = j * (n + 1) + i;
                float u = i / (float)n, s = j / (float)n;
                v[a] = new Vector3((u - 0.5f) * width, 2.5f + s * height, 0.3f * (1f - 4f * (u - 0.5f) * (u - 0.5f)));
                uv[a] = new Vector2(u, s);
                if (i < n && j < n) tri.AddRange(new[] { a, a + n + 1, a + 1, a + 1, a + n + 1, a + n + 2 });
            }
        return new Mesh { name = name, vertices = v, uv = uv, triangles = tri.ToArray() };
    }

    /// <summary>A built thing: ZNetView, Piece with its build cost, WearNTear; in ZNetScene.</summary>
    private static GameObject AddPiece(string name, string layer, float health, params (string item, int amount)[] cost)
    {
        GameObject go = NewPrefab(name, layer);
        go.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = "$" + (name.StartsWith("piece_", StringComparison.Ordinal) ? name : "piece_" + name.ToLowerInvariant());
        piece.m_resources = Array.ConvertAll(cost, c => new Piece.Requirement { m_resItem = Drop(c.item), m_amount = c.amount });
        go.AddComponent<WearNTear>().m_health = health;
        s_scene.m_prefabs.Add(go);
        return go;
    }

    // ---- creatures ---------------------------------------------------------------------------------

    private static void Creatures()
    {
        AddCreature("Serpent", 600f, Character.Faction.SeaMonsters);
        AddCreature("BonemawSerpent", 2500f, Character.Faction.SeaMonsters);
        AddCreature("FallenValkyrie", 3000f, Character.Faction.Demon, flying: true);
        AddCreature("TrollFrost", 1600f, Character.Faction.ForestMonsters);
        AddCreature("SeekerBrute", 2000f, Character.Faction.MistlandsMonsters);
        AddCreature("Gjall", 3000f, Character.Faction.MistlandsMonsters, flying: true);
        AddCreature("Neck", 5f, Character.Faction.ForestMonsters);

        GameObject leviathan = NewPrefab("Leviathan", "Default");
        leviathan.AddComponent<ZNetView>().m_persistent = true;
        s_scene.m_prefabs.Add(leviathan);

        GameObject player = NewPrefab("Player", "character");
        player.AddComponent<ZNetView>();
        player.AddComponent<VisEquipment>();
        player.AddComponent<Player>().m_health = 25f;
        s_scene.m_prefabs.Add(player);

        GameObject tomb = NewPrefab("Player_tombstone", "Default");
        tomb.AddComponent<ZNetView>().m_persistent = true;
        tomb.AddComponent<TombStone>();
        s_scene.m_prefabs.Add(tomb);
    }

    private static void AddCreature(string name, float health, Character.Faction faction, bool flying = false)
    {
        GameObject go = NewPrefab(name, "character");
        go.AddComponent<ZNetView>().m_persistent = true;
        Humanoid body = go.AddComponent<Humanoid>();
        body.m_name = "$enemy_" + name.ToLowerInvariant();
        body.m_health = health;
        body.m_faction = faction;
        body.m_flying = flying;
        go.AddComponent<MonsterAI>();
        go.AddComponent<CharacterDrop>();
        s_scene.m_prefabs.Add(go);
    }

    // ---- objects -----------------------------------------------------------------------------------

    /// <summary>A prefab root under the inactive holder: its components do not wake.</summary>
    private static GameObject NewPrefab(string name, string layer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_holder, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    private static GameObject NewChild(GameObject parent, string name, string layer)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }
}
