/*
 * On each new network connection that has an RPC channel, registers the peer with the server-side
 * handler (only while it is active) or with the client side. Any exception is logged.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using LanneRix.Core;
using UnityEngine;

namespace LanneRix {
[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
internal static class NewConnectionPatch {
    private static void Postfix(ZNet __instance, ZNetPeer peer) {
        try {
            if (peer?.m_rpc == null) return;
            if (__instance.IsServer()) { if (ServerSide.Active) ServerSide.Register(peer); }
            else ClientSide.Register(peer);
        } catch (Exception e) { Plugin.Log.LogError("Путь: OnNewConnection: " + e); }
    }
}
}
