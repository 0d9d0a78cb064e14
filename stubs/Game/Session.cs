// Stand-in for the game's process loop and its network: one dedicated server and clients in one process.
// Each side has its own ZNet, routed RPC and (on a client) local player and HUD; the world (ZDOMan,
// ZNetScene, ObjectDB) is shared, in place of ZDO sync. A frame enters each side in turn: it sets that
// side's globals, delivers its waiting messages (what ZNet.Update does with its sockets) and calls the
// Update of the plugins it was given, as Unity calls a BepInEx plugin's Update every frame: on the server
// and on the client the plugins serve (the one that connected last), as a game process runs one client.
using System.Collections.Generic;
using UnityEngine;

public sealed class GameSession
{
    public sealed class Side
    {
        public string Name = "";
        public bool IsServer;
        public ZNet Net;
        public ZRoutedRpc Routed;
        public Player LocalPlayer;
        public MessageHud MessageHud;
        public Chat Chat;
        public Hud Hud;
        public InventoryGui InventoryGui;
        public Menu Menu;
        public Console Console;
        public Minimap Minimap;
        /// <summary>On a client: its end of the link to the server. On the server: null.</summary>
        public ZNetPeer ServerPeer;
        /// <summary>On a client: the server's end of its link.</summary>
        public ZNetPeer PeerOnServer;
    }

    public readonly Side Server;
    public readonly List<Side> Clients = new List<Side>();
    private readonly MonoBehaviour[] m_plugins;
    private long m_nextUid = 1000L;
    /// <summary>The client the plugins serve: the one that connected last (a game process runs one client).</summary>
    private Side m_served;

    /// <summary>Starts a dedicated server for the world; the plugins' Update runs on the server's frame and the served client's.</summary>
    public GameSession(string worldName, params MonoBehaviour[] plugins)
    {
        m_plugins = plugins ?? new MonoBehaviour[0];
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        // The world's zones and terrain (shared by the sides, as ZDOMan).
        if (ZoneSystem.instance == null) ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator();
        Server = NewSide("server", true, worldName);
        Enter(Server);
    }

    private Side NewSide(string name, bool server, string worldName)
    {
        long uid = m_nextUid++;
        var side = new Side { Name = name, IsServer = server };
        side.Routed = new ZRoutedRpc(server) { m_id = uid };
        side.Net = new GameObject("_ZNet " + name).AddComponent<ZNet>();
        side.Net.m_isServer = server;
        side.Net.m_isDedicated = server;
        side.Net.m_sessionID = uid;
        side.Net.m_world = new World(worldName);
        side.Net.m_routedRpc = side.Routed;
        return side;
    }

    /// <summary>
    /// Connects a client as the named player: the client's side, its player object with its ZDO, and a
    /// pair of linked ZRpc ends; ZNet.OnNewConnection runs on each side with that side's end.
    /// </summary>
    public Side Connect(string playerName, string hostName, long playerId, Vector3 position = default(Vector3))
    {
        Side client = NewSide(playerName, false, Server.Net.GetWorldName());
        Clients.Add(client);
        m_served = client;
        Enter(client);
        var ui = new GameObject("_GameGui " + playerName);
        client.MessageHud = ui.AddComponent<MessageHud>();
        client.Chat = ui.AddComponent<Chat>();
        client.Hud = ui.AddComponent<Hud>();
        client.InventoryGui = ui.AddComponent<InventoryGui>();
        client.Menu = ui.AddComponent<Menu>();
        client.Console = ui.AddComponent<Console>();
        client.Minimap = ui.AddComponent<Minimap>();

        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
        var body = new GameObject(playerName);
        body.SetActive(false);
        body.transform.position = position;
        ZNetView view = body.AddComponent<ZNetView>();
        ZNetScene.instance?.AddInstance(zdo, view);
        if (ZNetScene.instance == null) view.m_zdo = zdo;
        body.AddComponent<VisEquipment>().m_bodyModel = GamePrefabs.Body(body);
        client.LocalPlayer = body.AddComponent<Player>();
        body.SetActive(true);
        client.LocalPlayer.SetPlayerID(playerId, playerName);
        Player.m_localPlayer = client.LocalPlayer;

        client.ServerPeer = new ZNetPeer(new ZLinkSocket(""), true) { m_uid = Server.Net.GetUID() };
        client.PeerOnServer = new ZNetPeer(new ZLinkSocket(hostName), false)
        {
            m_uid = client.Net.GetUID(), m_playerName = playerName, m_characterID = zdo.m_uid, m_refPos = position
        };
        ZRpc.Link(client.PeerOnServer.m_rpc, client.ServerPeer.m_rpc);
        Enter(Server);
        Server.Net.OnNewConnection(client.PeerOnServer);
        Enter(client);
        client.Net.OnNewConnection(client.ServerPeer);
        return client;
    }

    /// <summary>
    /// The client's connection is made anew (as when a player reconnects): ZNet.OnNewConnection runs on the
    /// client with its end again. The plugin's client half is static, as in a game process that holds one
    /// client, so in this one process it serves the client that connected last.
    /// </summary>
    public void Reconnect(Side client)
    {
        m_served = client;
        Enter(client);
        client.Net.OnNewConnection(client.ServerPeer);
    }

    /// <summary>Sets the side's globals, as if this process were that side.</summary>
    public void Enter(Side side)
    {
        ZNet.instance = side.Net;
        ZRoutedRpc.instance = side.Routed;
        Application.isBatchMode = side.IsServer;
        Player.m_localPlayer = side.LocalPlayer;
        MessageHud.instance = side.MessageHud;
        Chat.instance = side.Chat;
        Hud.instance = side.Hud;
        InventoryGui.instance = side.InventoryGui;
        Menu.instance = side.Menu;
        Console.instance = side.Console;
        Minimap.instance = side.Minimap;
    }

    /// <summary>One frame of the given length: the server's, then each client's.</summary>
    public void Frame(float seconds)
    {
        Time.Advance(seconds);
        Step(Server);
        foreach (Side client in Clients.ToArray()) Step(client);
        Input.keysDown.Clear();
    }

    /// <summary>Frames of the given length until the given game time has passed.</summary>
    public void Run(float seconds, float frame = 0.1f)
    {
        for (float t = 0f; t < seconds; t += frame) Frame(frame);
    }

    private void Step(Side side)
    {
        Enter(side);
        bool served = side.IsServer || side == m_served;
        if (served) side.Net.Update();
        else
        {
            // Another player's process: its game gets the routed messages (HUD, chat), while the messages
            // on its link to the server wait for the plugin's client half, which serves one client at a time.
            side.Net.m_netTime += Time.deltaTime;
            side.Routed.Deliver();
        }
        // The server hears of the destroyed objects; a client gets the server's player list.
        if (side.IsServer) ZDOMan.instance.HandleSentDestroys();
        else side.Net.m_players = Server.Net.GetPlayerList();
        if (!served) return;
        foreach (MonoBehaviour plugin in m_plugins)
            if (plugin != null && plugin.isActiveAndEnabled) UnityEngine.Object.SendMessageTo(plugin, "Update", typeof(MonoBehaviour));
    }
}
