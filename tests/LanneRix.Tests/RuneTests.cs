using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx;
using Elralix.Admin;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>Runes painted on capes and sails on the client, and the pathcape and pathsail console commands.</summary>
    public class RuneTests
    {
        /// <summary>A new player, served by the plugin's client half, once the server's scan (5 s) has bound the profile.</summary>
        private static Player Join(string name, long id) => World.Join(name, id, new Vector3(id % 100, 30f, 50f)).LocalPlayer;

        /// <summary>The player earns a hunt title (kills through the admin verb) and chooses it; the server sends the titles.</summary>
        private static void Title(string name, string kind, int kills, string code)
        {
            AdminChannel.Submit("path kills " + kind + " " + name + " +" + kills, "admin", "1");
            World.Run(1f);
            ClientSide.Request("title", code);
            World.Run(6f);
        }

        /// <summary>Equips the cape from the inventory; returns the renderer of its worn instance.</summary>
        private static SkinnedMeshRenderer Wear(Player p, string cape)
        {
            Assert.True(p.EquipItem(p.GetInventory().AddItem(cape, 1, 1, 0, 0L, "", false)));
            return p.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == cape + "_cape");
        }

        private static SkinnedMeshRenderer Asset(string prefab) =>
            ZNetScene.instance.GetPrefab(prefab).GetComponentInChildren<SkinnedMeshRenderer>(true);

        private static Texture2D Albedo(Material m) => (Texture2D)m.GetTexture("_MainTex");

        private static Color32 Hex(string h) =>
            new Color32(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16), 255);

        /// <summary>Pixels within 25 of the colour in every channel (a stroke blended at the rune's opacity).</summary>
        private static int Near(Texture2D t, Color32 c) =>
            t.GetPixels32().Count(p => Math.Abs(p.r - c.r) <= 25 && Math.Abs(p.g - c.g) <= 25 && Math.Abs(p.b - c.b) <= 25);

        private static string Command(string line)
        {
            global::Console.instance.TryRunCommand(line);
            return global::Console.instance.m_chatBuffer.Last();
        }

        [Fact]
        public void CapeGetsTheTitleRuneOrTheTestGlyph_RelaidMirroredGlowingAndAfterClothSwaps()
        {
            Player p = Join("Торгрим", 76561198000000091L);
            PluginConfig.CapeRuneGlyph.Value = "fehu";

            // No title yet: the test glyph in CapeRuneColor (white), on a copy of the cape's material and texture.
            SkinnedMeshRenderer wolf = Wear(p, "CapeWolf");
            Material original = Asset("CapeWolf").sharedMaterials[0];
            Assert.NotSame(original, wolf.sharedMaterials[0]);
            Assert.Equal(0, Near(Albedo(original), Hex("FFFFFF")));
            Assert.True(Near(Albedo(wolf.sharedMaterials[0]), Hex("FFFFFF")) > 1000);

            // The title arrives: Гроза Севера (troll, tier 3) is hagalaz in the third tier colour, with two tier marks below.
            Title("Торгрим", "troll", 50, "troll:3");
            Texture2D titled = Albedo(wolf.sharedMaterials[0]);
            Assert.Equal(0, Near(titled, Hex("FFFFFF")));
            Assert.True(Near(titled, Hex("A45645")) > 1000);
            // A mark: 1.3 half-heights (0.15 m) below the rune's centre (y 1.2), 0.026 m left of the middle.
            Color32 mark = titled.GetPixels32()[(int)((1.2f - 0.195f - 0.5f) / 1.05f * 1024) * 1024 + (int)((0.3f - 0.026f) / 0.6f * 1024)];
            Assert.True(mark.r - mark.b > 50, mark.ToString());

            // The server's config sync repaints with the glow setting: the emission map in the rune colour.
            PluginConfig.CapeRuneGlow.Value = 1f;
            SynchronizationManager.RaiseConfigurationSynchronized(false);
            Material glowing = wolf.sharedMaterials[0];
            Assert.NotNull(glowing.GetTexture("_EmissionMap"));
            Assert.True(glowing.IsKeywordEnabled("_EMISSION"));
            Assert.Equal(Hex("A45645").r / 255f, glowing.GetColor("_EmissionColor").r, 2);
            PluginConfig.CapeRuneGlow.Value = 0f;

            // The feather cape gets its relayout: a mesh copy whose UVs reach the new right half of a doubled texture;
            // when the cloth swaps in its own mesh copy, the rune's UVs are written into it.
            SkinnedMeshRenderer feather = Wear(p, "CapeFeather");
            Assert.Equal("CapeFeather_mesh_rune", feather.sharedMesh.name);
            Assert.Equal(2048, Albedo(feather.sharedMaterials[0]).width);
            Mesh clothCopy = UnityEngine.Object.Instantiate(Asset("CapeFeather").sharedMesh);
            feather.GetComponentInParent<MagicaCloth2.MagicaCloth>().ChangeRendererMesh(feather, clothCopy, true);
            Assert.Same(clothCopy, feather.sharedMesh);
            Assert.Contains(clothCopy.uv, uv => uv.x > 0.5f);

            // The lox cape's halves share their texels: the left half goes to its own submesh with a second material.
            SkinnedMeshRenderer lox = Wear(p, "CapeLox");
            Assert.Equal(2, lox.sharedMesh.subMeshCount);
            Assert.Equal(new[] { "CapeLox_mat (rune)", "CapeLox_mat (rune left)" }, lox.sharedMaterials.Select(m => m.name));
            Assert.True(Near(Albedo(lox.sharedMaterials[1]), Hex("A45645")) > 100);

            PluginConfig.CapeRuneGlyph.Value = "";
            World.Use(World.Client);
        }

        [Fact]
        public void PathcapeShowsStatusAndTitles_DumpsTheCape_TakesTheRuneOff_AndReloadsTheConfig()
        {
            Player p = Join("Хродгейр", 76561198000000092L);
            Title("Хродгейр", "serpent", 10, "serpent:1");
            SkinnedMeshRenderer wolf = Wear(p, "CapeWolf");
            Material original = Asset("CapeWolf").sharedMaterials[0];

            Assert.Contains("ваш титул: Змеелов → thurisaz 6D8BA3, ", Command("pathcape"));
            Assert.Contains("76561198000000092: «Змеелов» → thurisaz 6D8BA3", Command("pathcape titles"));

            string dump = Command("pathcape dump");
            Assert.Contains("кости: Hips,Spine,Head,LeftShoulder,RightShoulder; _MainTex CapeWolf_d_rune 1024×1024", dump);
            string[] rows = File.ReadAllLines(Path.Combine(Paths.BepInExRootPath, "elralix.Path.cape-CapeWolf_mesh.txt"));
            Assert.Equal(168, rows.Length);
            Assert.All(rows, r => Assert.Equal(5, r.Split(' ').Length));

            Assert.StartsWith("Руна на плаще: снята", Command("pathcape off"));
            Assert.Same(original, wolf.sharedMaterials[0]);

            // reload re-reads the file: the first tier colour written there paints the cape anew.
            string file = Plugin.ConfigFile.ConfigFilePath;
            File.WriteAllText(file, File.ReadAllText(file).Replace("CapeRuneColors = 6D8BA3,", "CapeRuneColors = 22AA22,"));
            Assert.StartsWith("Руна на плаще: настройки перечитаны", Command("pathcape reload"));
            Assert.True(Near(Albedo(wolf.sharedMaterials[0]), Hex("22AA22")) > 1000);

            PluginConfig.CapeRuneColors.Value = PluginConfig.CapeRuneColorsDefault;
            World.Use(World.Client);
        }

        /// <summary>A ship of the prefab with the given ZDO values; returns its sail renderer after the client's frames.</summary>
        private static Renderer Ship(string prefab, Vector3 at, int key, string value)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            zdo.Set(key, value);
            GameObject ship = ZNetScene.instance.CreateObject(zdo);
            World.Run(1.5f);
            return ship.GetComponentsInChildren<Renderer>().Single(r => r.name == "sail_full");
        }

        [Fact]
        public void SailGetsItsDesignInThePaletteColour_OncePerDesignChange()
        {
            World.Use(World.Client);
            Renderer sail = Ship("Karve", new Vector3(300f, 0f, 300f), SeaWatch.SailKeyHash, "fehu/1");
            Material original = Asset("Karve").sharedMaterials[0];
            Texture2D painted = Albedo(sail.sharedMaterials[0]);
            Assert.NotSame(original, sail.sharedMaterials[0]);
            Assert.Equal(0, Near(Albedo(original), Hex("2F4F6F")));
            Assert.True(Near(painted, Hex("2F4F6F")) > 1000);

            World.Run(2f);
            Assert.Same(painted, Albedo(sail.sharedMaterials[0]));

            sail.GetComponentInParent<ZNetView>().GetZDO().Set(SeaWatch.SailKeyHash, "laguz+tiwaz/2");
            World.Run(1.5f);
            Assert.NotSame(painted, Albedo(sail.sharedMaterials[0]));
            Assert.True(Near(Albedo(sail.sharedMaterials[0]), Hex("3A6B4A")) > 1000);

            // A sail whose UV tiles one sheet to the right is painted as the plain one, the light field included.
            Mesh asset = Asset("Karve").sharedMesh;
            Vector2[] plain = asset.uv;
            asset.uv = plain.Select(p => new Vector2(p.x + 1f, p.y)).ToArray();
            try
            {
                Color32[] tiled = Albedo(Ship("Karve", new Vector3(310f, 0f, 300f), SeaWatch.SailKeyHash, "laguz+tiwaz/2").sharedMaterials[0]).GetPixels32();
                Color32[] flat = Albedo(sail.sharedMaterials[0]).GetPixels32();
                Assert.True(tiled.Where((c, i) => Math.Abs(c.r - flat[i].r) + Math.Abs(c.g - flat[i].g) + Math.Abs(c.b - flat[i].b) > 6).Count() < flat.Length / 100);
            }
            finally
            {
                asset.uv = plain;
            }

            // A ship with only its key: the design derived from the key.
            string shipKey = "76561198000000093:7";
            Renderer raft = Ship("Raft", new Vector3(320f, 0f, 300f), SeaWatch.ShipKeyHash, shipKey);
            Color32 tint = PluginConfig.SailColors()[LanneRix.Core.Sails.FromKey(shipKey, 5).Color];
            Assert.True(Near(Albedo(raft.sharedMaterials[0]), tint) > 1000);
        }

        [Fact]
        public void PathsailShowsStatus_DumpsShips_WritesPngs_FillsSolid_TakesTheRuneOffAndReloads()
        {
            World.Use(World.Client);
            Renderer sail = Ship("VikingShip", new Vector3(340f, 0f, 300f), SeaWatch.SailKeyHash, "gebo/3");
            Assert.Matches("^Руна на парусе: включено True, кораблей в сцене \\d+, с руной [1-9]", Command("pathsail"));

            Command("pathsail dump");
            Assert.Contains("VikingShip (340;300): узор «gebo/3», m_sailObject Sail",
                File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "elralix.Path.sail.txt")));

            Assert.StartsWith("Руна на парусе: записано", Command("pathsail png"));
            foreach (var (file, side) in new[] { ("painted", 1024), ("source", 64) })
            {
                byte[] png = File.ReadAllBytes(Path.Combine(Paths.BepInExRootPath, "elralix.Path.sail-VikingShip-" + file + ".png"));
                Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
                Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
                Assert.Equal(side, png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19]);
                var raw = new MemoryStream();
                new ZLibStream(new MemoryStream(png, 41, png[33] << 24 | png[34] << 16 | png[35] << 8 | png[36]), CompressionMode.Decompress).CopyTo(raw);
                Assert.Equal(side * (1 + 4 * side), raw.Length);
            }

            Assert.Contains("включена", Command("pathsail solid"));
            World.Run(1.5f);
            Color32[] all = Albedo(sail.sharedMaterials[0]).GetPixels32();
            Assert.All(all, px => Assert.Equal(Hex("A88A44"), new Color32(px.r, px.g, px.b, 255)));
            Assert.Contains("выключена", Command("pathsail solid"));

            Assert.StartsWith("Руна на парусе: снята", Command("pathsail off"));
            World.Run(1.5f);
            Assert.Same(Asset("VikingShip").sharedMaterials[0], sail.sharedMaterials[0]);
            Assert.StartsWith("Руна на парусе: настройки перечитаны", Command("pathsail reload"));
            World.Run(1.5f);
            Assert.True(Near(Albedo(sail.sharedMaterials[0]), Hex("A88A44")) > 1000);
        }
    }
}
