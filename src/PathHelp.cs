/*
 * Builds the help pages from a fresh settings object whose build unlocks come from the config
 * string, together with the piece name, the hotkey text and whether the pages are shown in the
 * shop.
 */
using System.Collections.Generic;
using System.Linq;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix;

internal static class PathHelp
{
    /// <summary>The full help catalog rendered for the currently-configured settings. The
    /// BuildUnlocks string from the config is parsed before the pages are built.</summary>
    internal static List<HelpPage> Pages(bool shop)
    {
        PathSettings settings = Settings();
        // Overwrites the BuildUnlocks that Settings() produced so the pages list the configured
        // unlocks, and a null config value is parsed as empty.
        settings.BuildUnlocks = BuildUnlocks.Parse(PluginConfig.BuildUnlocks.Value ?? "", null);
        return HelpPages.Build(settings, new HelpContext
        {
            PieceName = ClientSide.PieceName,
            Hotkey = PluginConfig.Hotkey.Value.ToString(),
            Shop = shop,
        });
    }

    /// <summary>
    /// Each call passes a new empty list rather than reusing one.
    /// </summary>
    internal static PathSettings Settings() => PluginConfig.Settings(new List<string>());
}
