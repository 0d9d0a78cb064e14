/*
 * Runs the plugin's server-side world jobs end to end in the shared session. Players are connected
 * and moved, and ships, creatures, carts and generators are spawned from new ZDOs. Admin lines and
 * published deeds set up progress. Frames are then run with World.Run so the server's periodic
 * scans act, and the outcome is read from a fresh profile request, MessageHud lines, ZDO fields or
 * admin replies. Some steps reset private static job state through reflection to act as a
 * restarted process. Config values a test changes are set back, and each test returns the process
 * to World.Client.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The sea, quarry, hunt, raft, cart and dome jobs, run in the example's world from the plugin's start.</summary>
    public class WorldJobTests
    {
        /// <summary>Spawns a prefab's object from a new ZDO owned by the side in use.</summary>
        private static (ZDO zdo, GameObject go) Spawn(string prefab, Vector3 pos)
        {
            // GetStableHashCode of the name is the prefab hash the game keys ZDOs by.
            var zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
            return (zdo, ZNetScene.instance.CreateObject(zdo));
        }

        /// <summary>Moves a player: its body, its ZDO and the server's reference point for it.</summary>
        private static void Place(GameSession.Side client, Vector3 pos)
        {
            // The body, the character ZDO and the peer's m_refPos are each set, so client-side and
            // server-side reads agree on the new place.
            client.LocalPlayer.transform.position = pos;
            ZDOMan.instance.GetZDO(client.PeerOnServer.m_characterID).SetPosition(pos);
            client.PeerOnServer.m_refPos = pos;
        }

        private static void Move(ZDO zdo, GameObject go, Vector3 pos)
        {
            // Keeps a spawned object's ZDO and its GameObject at the same position.
            zdo.SetPosition(pos);
            go.transform.position = pos;
        }

        /// <summary>
        /// These admin lines come from an admin with an id, unlike World.Admin's default empty id.
        /// </summary>
        private static string Admin(string line) => World.Admin(line, "admin", "Steam_1");

        private static bool Shown(GameSession.Side side, string part) => side.MessageHud.m_shown.Any(m => m.m_text.Contains(part));

        private static void Strike(Character target, Character by, float damage)
        {
            // A slash hit with the attacker set, so the damage is credited to that character.
            var hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(by);
            target.Damage(hit);
        }

        /// <summary>
        /// Writes a private static field by name; it throws if the field is not found.
        /// </summary>
        private static void SetStatic(System.Type type, string field, object value) =>
            type.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, value);

        [Fact]
        public void SeaSaga_VoyageChaptersAndConsecration()
        {
            World.Session.Enter(World.Client);
            var south = new Vector3(0f, 30f, -9000f);
            var (ship, shipGo) = Spawn("Karve", south);
            var sven = World.Session.Connect("Свен", "Steam_76561198000000801", 76561198000000801L, south + Vector3.up);
            World.Use(sven);
            sven.LocalPlayer.m_standingOnShip = shipGo.GetComponent<Ship>();
            // Twelve seconds span more than one 5-second scan while the player stands on the ship
            // at its start.
            World.Run(12f);
            var at = south + new Vector3(0f, 0f, 60f);
            Move(ship, shipGo, at);
            Place(sven, at + Vector3.up);
            World.Run(6f);
            ClientSide.Request("profile");
            World.Run(0.3f);
            // Moving ship and player 60 m north must add at least 60 sea metres.
            Assert.True(ClientSide.Profile.SeaMeters >= 60);

            var north = new Vector3(0f, 30f, 9000f);
            Move(ship, shipGo, north);
            Place(sven, north + Vector3.up);
            Spawn("Leviathan", north + new Vector3(20f, 0f, 20f));
            World.Run(6f);
            ClientSide.Request("profile");
            World.Run(0.3f);
            // After the far-north scan with a Leviathan nearby, bits 4, 8 and 16 are set, giving
            // 28.
            Assert.Equal(4 | 8 | 16, ClientSide.Profile.SeaMask);
            Assert.True(Shown(sven, "Морская сага: глава «Северное море»") && Shown(sven, "Свен: Морская сага пройдена — теперь Мореход"));

            // Consecrating with the reward id stamps the ship's ZDO with ship, reward and sail
            // keys.
            ClientSide.Consecrate("himinglaeva_karve");
            World.Run(3f);
            string key = ship.GetString(SeaWatch.ShipKeyHash);
            Assert.NotEqual("", key);
            Assert.Equal("himinglaeva_karve", ship.GetString(SeaWatch.RewardKeyHash));
            Assert.NotEqual("", ship.GetString(SeaWatch.SailKeyHash));
            Assert.Contains(ClientSide.Profile.SeaRights, r => r.Id == "himinglaeva_karve" && r.Taken);
            Assert.Contains("корабль " + key, Admin("path sea Свен"));

            World.Session.Enter(World.Session.Server);
            // Destroying the ship's ZDO on the server frees the right, which the admin reply then
            // reports.
            ZDOMan.instance.HandleDestroyedZDO(ship.m_uid);
            World.Run(1f);
            Assert.Contains("свободно", Admin("path sea Свен"));
            World.Use(World.Client);
        }

        [Fact]
        public void QuarryKill_EveryStrikerGetsTheKillTierAndSeaChapter()
        {
            World.Session.Enter(World.Client);
            var at = new Vector3(400f, 30f, 400f);
            var ulf = World.Join("Ульв", 76561198000000802L, at);
            // Adds 9 kills so the serpent below is the tenth.
            Admin("path kills serpent Ульв +9");
            // Records the first client's count to prove that striker is credited as well.
            int bjorn = ServerSide.State.ByPlayerId(76561198000000001L).QuarryKills[0];

            var serpent = Spawn("Serpent", at + new Vector3(5f, 0f, 0f)).go.GetComponent<Character>();
            Strike(serpent, World.Client.LocalPlayer, 100f);
            // Both players hit the serpent; the second, 1000-damage hit kills it.
            Strike(serpent, ulf.LocalPlayer, 1000f);
            World.Run(1f);
            ClientSide.Request("profile");
            World.Run(0.3f);

            var p = ClientSide.Profile;
            // Ten kills, tier 1 awarded, and bit 1 of SeaMask set.
            Assert.Equal((10, 1), (p.QuarryKills[0], p.QuarryAwarded[0]));
            Assert.Equal(1, p.SeaMask & 1);
            Assert.Contains(p.TitleOptions, t => t.Key == "serpent:1");
            Assert.True(Shown(ulf, "Ульв: 10 змеев — теперь Змеелов"));
            // The other striker's count rises by exactly one.
            Assert.Equal(bjorn + 1, ServerSide.State.ByPlayerId(76561198000000001L).QuarryKills[0]);
            World.Use(World.Client);
        }

        [Fact]
        public void WorldHunt_LeaderRetinueVictoryExpiryAndRestart()
        {
            World.Session.Enter(World.Client);
            var deeds = new System.Collections.Generic.List<string>();
            // Collects every published deed as «kind result names».
            Elralix.Deeds.DeedBus.Subscribe("tests.hunt", (kind, id, tier, result, ids, names) => deeds.Add(kind + " " + result + " " + string.Join(",", names)));
            EventRewards.ServerCatalog.Current.Declare("hunt_horn", "Рог охотника");
            string rewards = PluginConfig.HuntKinds[0].Rewards.Value, rotation = PluginConfig.HuntRotation.Value;
            float damage = PluginConfig.HuntKinds[0].Damage.Value;
            PluginConfig.HuntKinds[0].Rewards.Value = "hunt_horn";
            // Sets the hunt's reward id and damage scale 2.5; the old values are restored at the
            // end.
            PluginConfig.HuntKinds[0].Damage.Value = 2.5f;
            var at = new Vector3(-3000f, 30f, 3000f);
            var ivar = World.Join("Ивар", 76561198000000803L, at);

            Assert.Contains("Ёрмунганд", Admin("path hunt start serpent Ивар"));
            World.Run(5f);
            Assert.True(Shown(ivar, "Охота: в море замечен «Ёрмунганд» со свитой"));
            Assert.Contains(ivar.Chat.m_chatBuffer, l => l.Contains("замечен «Ёрмунганд»"));
            // The leader is the one valid ZDO carrying the hunt tag.
            var leader = ZDOMan.instance.GetAllZDOs().Single(z => z.GetString(Hunt.TagKeyHash) != "" && z.IsValid());
            var ping = Assert.Single(ivar.Chat.GetPingWorldTexts(), t => t.m_name == "Охота · Ёрмунганд");
            Assert.Equal(leader.GetPosition(), ping.m_position);
            // Exactly two retinue ZDOs are spawned with the leader.
            Assert.Equal(2, ZDOMan.instance.GetAllZDOs().Count(z => z.GetString(Hunt.RetinueKeyHash) != ""));
            ClientSide.Request("profile");
            World.Run(0.3f);
            Assert.Equal("Ёрмунганд", ClientSide.Profile.HuntName);

            // A new process: the hunt comes back from its file and finds its leader.
            foreach (var (field, value) in new (string, object)[] { ("_state", null), ("_nextTick", 0f), ("_nextPing", 0f), ("_nextSearch", 0f), ("_lastFightAt", 0d), ("_missingSince", 0d) })
                SetStatic(typeof(Hunt), field, value);
            // After Hunt's state and timers are cleared, two seconds of frames let it reload from
            // its file, and the status reply shows it found its leader.
            World.Run(2f);
            Assert.Contains("идёт охота на «Ёрмунганд»", Admin("path hunt status"));

            // Ivar's client owns the leader near him and strikes it down.
            leader.SetOwner(ivar.Net.GetUID());
            // The leader's ZDO is owned by this client, so the object created here is the one that
            // takes the hits.
            var boss = ZNetScene.instance.CreateObject(leader).GetComponent<Character>();
            // Expected maximum health is 600 · 3 · 2 = 3600.
            Assert.Equal(600f * 3 * 2, boss.GetMaxHealth());
            var bite = new Attack();
            bite.Setup((Humanoid)boss, null);
            // (1 + 2 · 0.5) · 2.5 = 5, where the last factor is the damage scale set above.
            Assert.Equal((1f + 2 * 0.5f) * 2.5f, bite.GetLevelDamageFactor());
            // 5000 slash is above 3600, so this one hit wins the hunt.
            Strike(boss, ivar.LocalPlayer, 5000f);
            World.Run(2f);
            Assert.True(Shown(ivar, "Охота: «Ёрмунганд» — победа! Охотники: Ивар."));
            Assert.Contains(EventRewards.ExternalRewards.Queued, q => q.PlayerId == 76561198000000803L && q.RewardId == "hunt_horn");
            Assert.Contains("serpent victory Ивар", deeds);
            Assert.Contains("\"kind\":\"hunt\"", System.IO.File.ReadAllText(Elralix.Chronicle.ChronicleFile.PathFor(BepInEx.Paths.ConfigPath, "Мидгард")));
            // Victory also removes every retinue ZDO.
            Assert.Equal(0, ZDOMan.instance.GetAllZDOs().Count(z => z.GetString(Hunt.RetinueKeyHash) != ""));

            // The next one runs out of time; a third is stopped.
            Assert.Contains("«", Admin("path hunt start serpent Ивар"));
            // Moves the server's net time three hours ahead so the running hunt runs out of time.
            World.Session.Server.Net.m_netTime += 3 * 3600;
            World.Run(2f);
            Assert.True(Shown(ivar, "скрылся — охота окончена"));
            // A hunt can also be started by @ and the player's id.
            Admin("path hunt start serpent @Steam_76561198000000803");
            Assert.Contains("«Ёрмунганд» убран;", Admin("path hunt stop"));
            Assert.Contains("охоты сейчас нет", Admin("path hunt status"));

            // Its time come, the next starts by itself near a player (the stand-in world is all sea: serpents only).
            PluginConfig.HuntRotation.Value = "serpent";
            // Clears old messages so the next assert sees only the automatic start.
            ivar.MessageHud.m_shown.Clear();
            // Net time passes the interval by 5 s, so the automatic start is due.
            World.Session.Server.Net.m_netTime += PluginConfig.HuntIntervalHours.Value * 3600 + 5;
            World.Run(3f);
            Assert.Contains(ivar.MessageHud.m_shown, m => m.m_type == MessageHud.MessageType.Center && m.m_text.StartsWith("Охота: в море замечен «Ёрмунганд»"));
            var next = ZDOMan.instance.GetAllZDOs().Single(z => z.GetString(Hunt.TagKeyHash) != "" && z.IsValid()).GetPosition();
            // At least one connected client stands within HuntMaxDistance of the new leader.
            Assert.Contains(World.Session.Clients, c => Utils.DistanceXZ(c.LocalPlayer.transform.position, next) <= PluginConfig.HuntMaxDistance.Value);
            Admin("path hunt stop");
            PluginConfig.HuntRotation.Value = rotation;
            PluginConfig.HuntKinds[0].Damage.Value = damage;
            PluginConfig.HuntKinds[0].Rewards.Value = rewards;
            World.Use(World.Client);
        }

        [Fact]
        public void Raft_ConsecratedCrewTitleEscortFishAndSerpentTruce()
        {
            World.Session.Enter(World.Client);
            float fishMinutes = PluginConfig.RaftFishMinutes.Value, fishChance = PluginConfig.RaftFishChance.Value;
            PluginConfig.RaftFishMinutes.Value = 0.05f;
            // A fish every 0.05 minutes (3 s) with certain success, so one appears within the
            // test's frames.
            PluginConfig.RaftFishChance.Value = 1f;
            var at = new Vector3(1500f, 30f, -1500f);
            var tord = World.Session.Connect("Торд", "Steam_76561198000000804", 76561198000000804L, at + Vector3.up);
            World.Use(tord);
            var (raft, raftGo) = Spawn("Raft", at);
            tord.LocalPlayer.m_standingOnShip = raftGo.GetComponent<Ship>();
            World.Run(6f);
            // Standing on the raft offers its right, not yet taken.
            Assert.Contains(ClientSide.Profile.SeaRights, r => r.Id == "aegir_tub" && !r.Taken);

            ClientSide.Consecrate("aegir_tub");
            World.Run(3f);
            string key = raft.GetString(SeaWatch.ShipKeyHash);
            Assert.NotEqual("", key);
            // 950 metres here plus the 60 m move below give 1010.
            Admin("path raft Торд +950");
            World.Run(6f);
            var next = at + new Vector3(60f, 0f, 0f);
            Move(raft, raftGo, next);
            Place(tord, next + Vector3.up);
            World.Run(6f);
            Assert.True(Shown(tord, "Торд: 1010 м на освящённом плоту — теперь Покоритель лужи"));
            var necks = ZDOMan.instance.GetAllZDOs().Where(z => z.GetString(RaftWatch.NeckKeyHash) == key).Select(z => z.m_uid).ToList();
            // The escort is the four ZDOs tagged with this raft's key.
            Assert.Equal(4, necks.Count);
            // A fish ZDO lies within 3 m of the raft's new spot.
            Assert.Contains(ZDOMan.instance.GetAllZDOs(), z => z.GetPrefab() == "Fish1".GetStableHashCode() && Utils.DistanceXZ(z.GetPosition(), next) < 3f);

            // A new server process: its first tick sweeps the escort left in the world (a fresh one follows).
            SetStatic(typeof(SeaWatch), "_bootChecked", false);
            ((System.Collections.IDictionary)typeof(RaftWatch).GetField("Companies", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            // With the boot flag reset and the companies cleared, the next tick sweeps the old
            // escort; only the old uids are checked because a fresh escort may follow.
            World.Run(1f);
            Assert.DoesNotContain(ZDOMan.instance.GetAllZDOs(), z => necks.Contains(z.m_uid));

            // On the client: a serpent spares the crew and the raft, visits and taunts.
            var (serpentZdo, serpentGo) = Spawn("Serpent", next + new Vector3(30f, 0f, 0f));
            var serpent = serpentGo.GetComponent<Character>();
            World.Run(1.5f);
            Assert.False(BaseAI.IsEnemy(serpent, tord.LocalPlayer));
            // The serpent spares the crew member but still counts the other client as an enemy.
            Assert.True(BaseAI.IsEnemy(serpent, World.Client.LocalPlayer));
            float health = tord.LocalPlayer.GetHealth();
            Strike(tord.LocalPlayer, serpent, 50f);
            raftGo.GetComponent<WearNTear>().Damage(new HitData { m_damage = { m_blunt = 500f }, m_attacker = serpent.GetZDOID() });
            // Neither the serpent's hit on the player nor its 500 blunt hit on the raft lands.
            Assert.Equal(health, tord.LocalPlayer.GetHealth());
            Assert.NotNull(ZNetScene.instance.FindInstance(raft));
            // Thirty AI updates of 0.1 s give the serpent time to visit; the visit stamps its ZDO
            // and it speaks one of the serpent taunts.
            for (int i = 0; i < 30; i++)
            {
                serpentGo.GetComponent<MonsterAI>().UpdateAI(0.1f);
                World.Run(0.1f);
            }
            Assert.NotEqual(0L, serpentZdo.GetLong(RaftClient.VisitAtHash));
            Assert.Contains(tord.Chat.m_npcTexts, t => t.m_go == serpentGo && Core.RaftTaunts.Serpent.Contains(t.m_text));

            // Off the raft: the escort goes when idle.
            tord.LocalPlayer.m_standingOnShip = null;
            // Off the raft and 500 m away, 330 s of game time and then a scan remove the escort.
            Place(tord, at + new Vector3(0f, 0f, 500f));
            Time.Advance(330f);
            World.Run(6f);
            Assert.Equal(0, ZDOMan.instance.GetAllZDOs().Count(z => z.GetString(RaftWatch.NeckKeyHash) == key));
            PluginConfig.RaftFishMinutes.Value = fishMinutes;
            PluginConfig.RaftFishChance.Value = fishChance;
            World.Use(World.Client);
        }

        [Fact]
        public void Cart_ConsecratedFieldCartPullTitleAndPortalToll()
        {
            World.Session.Enter(World.Client);
            var at = new Vector3(2500f, 40f, 2500f);
            var halv = World.Join("Хаскульд", 76561198000000805L, at);
            var player = halv.LocalPlayer;
            // No placement cost lets the cart be placed without materials.
            player.m_noPlacementCost = true;
            Assert.True(player.TryPlacePiece(ZNetScene.instance.GetPrefab("Cart").GetComponent<Piece>()));
            // The placed cart is found by its prefab and this player's id as creator.
            var cart = ZDOMan.instance.GetAllZDOs().Single(z => z.GetPrefab() == CartWatch.CartHash && z.GetLong(ZDOVars.s_creator) == 76561198000000805L);
            var vagon = ZNetScene.instance.CreateObject(cart).GetComponent<Vagon>();
            var body = vagon.GetComponent<Rigidbody>();
            CartClient.Consecrate();
            World.Run(3f);
            Assert.NotEqual("", cart.GetString(CartWatch.KeyHash));
            Assert.True(ClientSide.Profile.CartTaken);
            Assert.True(Shown(halv, "Хаскульд: телега освящена — «Тачка Тьяльви»"));

            // The field cart: workbench, hover lines, brake, no creature damage.
            Assert.Contains("Походная мастерская", vagon.GetHoverText());
            // The alternate interact opens a workbench as the crafting station; the GUI is hidden
            // again afterwards.
            Assert.True(vagon.Interact(player, false, true));
            Assert.Equal("$piece_workbench", player.GetCurrentCraftingStation().m_name);
            halv.InventoryGui.m_visible = false;
            // With nobody pulling, the X and Z positions are frozen as a brake.
            Assert.Equal(RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ, body.constraints);
            var troll = Spawn("TrollFrost", at + new Vector3(0f, 0f, 50f)).go.GetComponent<Character>();
            var hit = new HitData { m_damage = { m_blunt = 100f } };
            hit.SetAttacker(troll);
            vagon.GetComponent<WearNTear>().Damage(hit);
            // A troll's 100 blunt hit leaves the cart's health at 500.
            Assert.Equal(500f, vagon.GetComponent<WearNTear>().GetHealth());

            // Drops nearby go into the body; ore makes it grumble and creak, and adds no mass.
            var wood = ZDOMan.instance.CreateNewZDO(at + new Vector3(1.5f, 0f, 0f), "Wood".GetStableHashCode());
            wood.Set(ZDOVars.s_stack, 5);
            ZNetScene.instance.CreateObject(wood);
            World.Run(1.5f);
            var box = vagon.m_container.GetInventory();
            Assert.Equal(5, box.CountItems("$item_wood"));
            // A 5-wood drop 1.5 m away ends up in the cart's container, and its own ZDO is gone.
            Assert.False(wood.IsValid());
            var copper = ObjectDB.instance.GetItemPrefab("Copper").GetComponent<ItemDrop>().m_itemData.Clone();
            copper.m_stack = 20;
            // 20 copper is cloned from the item prefab and put straight into the cart.
            box.AddItem(copper);
            World.Run(1f);
            Assert.Contains(halv.Chat.m_npcTexts, t => t.m_go == vagon.gameObject && t.m_topic == "Тачка Тьяльви" && Core.CartGrumbles.Parse("", null)["ore"].Contains(t.m_text));
            Assert.True(vagon.m_maxVol > 1f);
            vagon.FixedUpdate();
            // After a FixedUpdate the mass stays 20, so the ore adds none.
            Assert.Equal(20f, body.mass);

            // Tipped over, it rights itself.
            vagon.transform.rotation = Quaternion.Euler(0f, 0f, 180f);
            // Flipped 180° on Z, four seconds let the cart right itself until up.y > 0.9.
            World.Run(4f);
            Assert.True(vagon.transform.up.y > 0.9f);

            // Pulled, its metres count toward the title.
            Admin("path cart Хаскульд +2980");
            // Admin 2980 metres plus the 30 m pull below give 3010.
            Assert.True(vagon.Interact(player, false, false));
            World.Run(6f);
            at += new Vector3(30f, 0f, 0f);
            Move(cart, vagon.gameObject, at);
            Place(halv, at);
            World.Run(6f);
            Assert.True(Shown(halv, "Хаскульд: 3010 м в упряжке освящённой телеги — теперь"));

            // Through a trial portal the cart stays; through a wooden one it pays the toll on its ore.
            var (entry, entryGo) = Spawn("portal_wood", at + new Vector3(3f, 0f, 0f));
            var (exit, _) = Spawn("portal_wood", at + new Vector3(1000f, 0f, 0f));
            entry.SetConnection(ZDOExtraData.ConnectionType.Portal, exit.m_uid);
            // Two wood portals 1000 m apart are connected both ways.
            exit.SetConnection(ZDOExtraData.ConnectionType.Portal, entry.m_uid);
            // Marking the exit as a mine portal makes it a trial portal, and the cart stays
            // behind.
            exit.Set("elralix.MinePortal.type", "mine");
            entryGo.GetComponent<TeleportWorld>().Teleport(player);
            World.Run(2f);
            Assert.True(Shown(halv, "«Тачка Тьяльви» в испытание не идёт"));
            Assert.Equal(at, cart.GetPosition());
            player.UpdateTeleport(2.5f);
            // Two UpdateTeleport steps finish the player's teleport before the player is put back
            // by the cart.
            player.UpdateTeleport(1f);
            Place(halv, at);
            // Clearing the type makes the same pair an ordinary portal.
            exit.Set("elralix.MinePortal.type", "");
            entryGo.GetComponent<TeleportWorld>().Teleport(player);
            World.Run(2f);
            Assert.True(Utils.DistanceXZ(cart.GetPosition(), exit.GetPosition()) < 6f);
            var moved = new Inventory("cart", null, 6, 3);
            moved.Load(new ZPackage(cart.GetByteArray(ZDOVars.s_items)));
            // The cart arrives within 6 m of the exit; its saved inventory shows copper at 10 of
            // 20 after the toll and wood unchanged at 5.
            Assert.Equal((10, 5), (moved.CountItems("$item_copper"), moved.CountItems("$item_wood")));
            Assert.Contains("Хаскульд", Admin("path customs"));
            World.Use(World.Client);
        }

        [Fact]
        public void KellDome_TrialRightConsecrationShelterAndLoss()
        {
            World.Session.Enter(World.Client);
            const long id = 76561198000000806L;
            var at = new Vector3(-2500f, 40f, -2500f);
            var gunnar = World.Join("Гисли", id, at);
            World.Session.Enter(World.Session.Server);
            Elralix.Deeds.DeedBus.Publish("trial", "kell", 3, "victory", new[] { id }, new[] { "Гисли" }, null);
            Elralix.Deeds.DeedBus.Publish("trial", "kell_plus", 4, "victory", new[] { id }, new[] { "Гисли" }, null);
            World.Run(1f);
            // The two victories give dome level 2 and one win of each kind.
            Assert.Equal((2, 1, 1), (ClientSide.Profile.DomeLevel, ClientSide.Profile.KellWins, ClientSide.Profile.KellPlusWins));

            var player = gunnar.LocalPlayer;
            player.m_noPlacementCost = true;
            player.TryPlacePiece(ZNetScene.instance.GetPrefab(DomeWatch.Prefab).GetComponent<Piece>());
            var gen = ZDOMan.instance.GetAllZDOs().Single(z => z.GetPrefab() == DomeWatch.PrefabHash && z.GetLong(ZDOVars.s_creator) == id);
            // The placed generator is found by prefab and creator, created in the scene and given
            // 10 fuel.
            ZNetScene.instance.CreateObject(gen).GetComponent<ShieldGenerator>().SetFuel(10f);
            DomeClient.Consecrate();
            World.Run(3f);
            // Consecration stamps the reward key and the profile's dome key on the generator's
            // ZDO.
            Assert.Equal(("kell_dome_plus", ClientSide.Profile.DomeKey), (gen.GetString(DomeWatch.RewardKeyHash), gen.GetString(DomeWatch.KeyHash)));
            Assert.True(ClientSide.Profile.DomeTaken);
            Assert.True(Shown(gunnar, "Гисли: щитовой генератор освящён — «Купол Келла»"));

            // Under their own dome the shelter rune takes a share of every hit.
            ClientSide.Request("rune-on", "winter");
            World.Run(1f);
            Assert.True(DomeClient.Inside);
            var troll = Spawn("TrollFrost", at + new Vector3(0f, 0f, 30f)).go.GetComponent<Character>();
            Strike(player, troll, 4f);
            // 10 − 4 · 0.85 = 6.6, so 15 % of the 4 damage is taken by the shelter.
            Assert.Equal(10f - 4f * 0.85f, player.GetHealth(), 3);
            Place(gunnar, at + new Vector3(0f, 0f, 200f));
            World.Run(1f);
            // Two hundred metres away, the player is no longer inside the dome.
            Assert.False(DomeClient.Inside);

            World.Session.Enter(World.Session.Server);
            ZDOMan.instance.HandleDestroyedZDO(gen.m_uid);
            World.Run(1f);
            Assert.False(ClientSide.Profile.DomeTaken);
            // Losing the generator clears DomeTaken but keeps the level-2 right.
            Assert.Contains("право: уровень 2", Admin("path dome Гисли"));
            Assert.Contains("побед над Келлом 5", Admin("path dome Гисли wins 5"));
            World.Use(World.Client);
        }
    }
}
