/*
 * Checks the plugin's start on the client. The first test finds every class in the plugin assembly
 * that carries HarmonyPatch attributes, resolves the game method each one targets, and requires a
 * patch registered under the plugin's id. The second test reads the profile the server sent and
 * round-trips a craft choice through the server.
 */
using System.Linq;
using HarmonyLib;
using LanneRix.Core;
using Xunit;

namespace LanneRix.Tests
{
    /// <summary>The plugin's start: every patch lands on the game, and the client gets its profile from the server.</summary>
    public class StartTests
    {
        [Fact]
        public void EveryPatchClassIsAppliedToItsTarget()
        {
            World.Session.Enter(World.Client);
            var patchClasses = typeof(Plugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();

            // The floor on the count stops the loop from passing when reflection finds few or no
            // patch classes.
            Assert.True(patchClasses.Count > 40);
            foreach (var type in patchClasses)
            {
                // A class can spread its target type, method name and argument types over several
                // HarmonyPatch attributes, so they are merged into one description before the
                // lookup.
                var info = HarmonyMethod.Merge(type.GetCustomAttributes(typeof(HarmonyPatch), false)
                    .Cast<HarmonyPatch>().Select(a => a.info).ToList());
                var target = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                Assert.NotNull(target);
                // Owners holds the Harmony ids that patched the method, so a patch placed only by
                // another mod does not count.
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(target).Owners);
            }
        }

        [Fact]
        public void ClientGetsItsProfileFromTheServer()
        {
            World.Use(World.Client);
            Assert.NotNull(ClientSide.Profile);
            Assert.Equal(World.PlayerName, ClientSide.Profile.Name);

            ClientSide.Request("choose", Crafts.Code(Craft.Smith));
            // One second of simulated time lets the server handle the request and send back the
            // updated profile.
            World.Run(1f);

            Assert.Equal(Craft.Smith, ClientSide.Profile.Craft);
        }
    }
}
