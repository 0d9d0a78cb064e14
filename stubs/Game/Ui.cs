// Stand-in for the game's UI (Localization, ZInput, Terminal with ConsoleCommand/ConsoleEventArgs, Console,
// Chat, Talker, MessageHud, Hud, Menu, InventoryGui, InventoryGrid, UITooltip, StoreGui, TextInput, Minimap):
// only the members the plugin calls. Nothing is drawn: MessageHud records what was shown (m_shown), a
// Terminal records its lines (m_chatBuffer), Chat records NPC texts (m_npcTexts) and pings (GetPingWorldTexts).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Splatform;
using TMPro;
using UnityEngine;

/// <summary>Replaces $tokens that have a translation; other text stays as it is.</summary>
public class Localization
{
    /// <summary>The game makes it on first use, so it is never missing.</summary>
    public static Localization instance = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    private static readonly Regex s_word = new Regex(@"\$[A-Za-z0-9_]+");

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_word.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }

    public void AddWord(string key, string value) { m_translations[key] = value; }
}

/// <summary>The game's input layer, read from UnityEngine.Input; no gamepad.</summary>
public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
    public static bool GetKey(KeyCode key, bool logWarning = true) { return Input.GetKey(key); }
    /// <summary>
    /// Named buttons never read as pressed in this stub, and GetButton on the next line acts the
    /// same way; the game looks each name up in its key and gamepad bindings.
    /// </summary>
    public static bool GetButtonDown(string name) { return false; }
    public static bool GetButton(string name) { return false; }
    /// <summary>
    /// This stub always returns false, so any path meant only for gamepad play never runs; the game
    /// reports whether a gamepad is the active input.
    /// </summary>
    public static bool IsGamepadActive() { return false; }
    public static bool IsNonClassicFunctionality() { return false; }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping,
    }
}

/// <summary>The console/chat base: commands, key binds and the list of shown lines.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line ?? "";
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }
        public string this[int i] { get { return Args[i]; } }
        public string ArgsAll { get { return Args.Length > 1 ? FullLine.Substring(FullLine.IndexOf(' ') + 1) : ""; } }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        public bool RemoteCommand;
        private readonly ConsoleEvent m_action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>Creates the command and registers it under its name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            RemoteCommand = remoteCommand;
            OnlyAdmin = onlyAdmin;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public List<string> GetTabOptions() { return m_tabOptionsFetcher != null ? m_tabOptionsFetcher() : null; }

        public void RunAction(ConsoleEventArgs args) { m_action?.Invoke(args); }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Key binds: key -> console lines run when it is pressed.</summary>
    private static Dictionary<KeyCode, List<string>> m_binds = new Dictionary<KeyCode, List<string>>();

    public List<string> m_chatBuffer = new List<string>();
    public int m_maxBufferLength = 300;
    public bool m_focused;
    private string m_pendingSenderName;

    public static Dictionary<KeyCode, List<string>> GetBinds() { return m_binds; }

    public static void AddBind(KeyCode key, string command)
    {
        if (!m_binds.TryGetValue(key, out List<string> list)) m_binds[key] = list = new List<string>();
        list.Add(command);
    }

    public virtual bool HasFocus() { return m_focused; }

    /// <summary>One frame: runs the commands bound to the keys pressed now.</summary>
    public virtual void Update()
    {
        if (HasFocus()) return;
        foreach (KeyValuePair<KeyCode, List<string>> bind in new List<KeyValuePair<KeyCode, List<string>>>(m_binds))
        {
            if (!ZInput.GetKeyDown(bind.Key)) continue;
            foreach (string line in bind.Value.ToArray()) TryRunCommand(line, true, true);
        }
    }

    /// <summary>Runs a console line through the registered command of its first word.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        // skipAllowedCheck is ignored and no cheat, server or admin flag is checked, so every
        // registered command runs; the game refuses cheat commands unless cheats are enabled.
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else if (!silentFail) AddString("Unknown command " + args[0]);
    }

    /// <summary>Adds one line to the buffer (the newest at the end).</summary>
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > m_maxBufferLength) m_chatBuffer.RemoveAt(0);
    }

    /// <summary>Adds a line said by a user: the name comes from the player list, or from the sender's own info.</summary>
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo info) ? info.m_name
            : m_pendingSenderName ?? user.ToString();
        string line;
        switch (type)
        {
            case Talker.Type.Whisper:
                line = "<color=purple>" + name + ": " + text + "</color>";
                break;
            case Talker.Type.Shout:
                line = "<color=yellow>" + name + ": " + text + "</color>";
                break;
            default:
                line = "<color=orange>" + name + "</color>: " + text;
                break;
        }
        if (timestamp) line = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + line;
        AddString(line);
    }

    protected void AddStringFrom(UserInfo sender, string text, Talker.Type type)
    {
        if (sender == null)
        {
            AddString(text);
            return;
        }
        m_pendingSenderName = sender.Name;
        try { AddString(sender.UserId, text, type, false); }
        finally { m_pendingSenderName = null; }
    }
}

/// <summary>The developer console.</summary>
public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Print(string text) { AddString(text); }
}

/// <summary>
/// The chat. Host: set ZRoutedRpc.instance for the side, then call Awake() (sets Chat.instance and registers
/// "ChatMessage"). Lines land in m_chatBuffer, NPC texts in m_npcTexts.
/// </summary>
public class Chat : Terminal
{
    public class NpcText
    {
        public string m_topic;
        public string m_text;
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public bool m_timeout = true;
        public bool m_large;
    }

    public static Chat instance;

    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    public void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
    }

    public override void Update()
    {
        base.Update();
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        OnNewChatMessage(null, sender, position, (Talker.Type)type, userInfo, text);
    }

    /// <summary>A ping in the world: the map shows it as a pin under the sender's name.</summary>
    public class WorldTextInstance
    {
        public long m_talkerID;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_name = "";
        public string m_text = "";
    }

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public List<WorldTextInstance> GetPingWorldTexts() { return m_worldTexts.FindAll(t => t.m_type == Talker.Type.Ping); }

    public void OnNewChatMessage(GameObject go, long senderID, Vector3 pos, Talker.Type type, UserInfo sender, string text)
    {
        if (type == Talker.Type.Ping)
        {
            // One ping per sender and name: a new one moves it.
            string name = sender != null ? sender.Name : "";
            m_worldTexts.RemoveAll(t => t.m_talkerID == senderID && t.m_name == name);
            m_worldTexts.Add(new WorldTextInstance { m_talkerID = senderID, m_position = pos, m_type = type, m_name = name, m_text = text });
            return;
        }
        AddStringFrom(sender, text, type);
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts.RemoveAll(t => t.m_go == talker);
        m_npcTexts.Add(new NpcText
        {
            m_go = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_topic = topic,
            m_text = text,
            m_large = large,
        });
    }
}

/// <summary>
/// On-screen messages. Host: set ZRoutedRpc.instance for the side, then call Awake() (sets MessageHud.instance
/// and registers "ShowMessage"). Every shown message is recorded in m_shown.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public class MsgData
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
    }

    public static MessageHud instance;

    public readonly List<MsgData> m_shown = new List<MsgData>();

    public void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    private void RPC_ShowMessage(long sender, int type, string text)
    {
        ShowMessage((MessageType)type, text);
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        m_shown.Add(new MsgData { m_type = type, m_text = text, m_amount = amount, m_icon = icon });
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;

    public void Awake() { instance = this; }

    /// <summary>Fills the build HUD's name and description for the selected piece.</summary>
    public void SetupPieceInfo(Piece piece)
    {
        if (piece == null)
        {
            if (m_buildSelection != null) m_buildSelection.text = "";
            if (m_pieceDescription != null) m_pieceDescription.text = "";
            return;
        }
        Localization loc = Localization.instance;
        if (m_buildSelection != null) m_buildSelection.text = loc != null ? loc.Localize(piece.m_name) : piece.m_name;
        if (m_pieceDescription != null) m_pieceDescription.text = loc != null ? loc.Localize(piece.m_description) : piece.m_description;
    }
}

/// <summary>The game menu: Escape opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    public void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible;
    }
}

/// <summary>The inventory and crafting window.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public TMP_Text m_recipeName;
    public TMP_Text m_recipeDecription;
    public bool m_visible;
    public Container m_currentContainer;

    public ItemDrop.ItemData m_craftUpgradeItem;
    public Recipe m_craftRecipe;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;

    public void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    /// <summary>
    /// Crafts the selected recipe (or upgrades m_craftUpgradeItem in its slot): checks the resources, adds the
    /// result through Inventory.AddItem(name, stack, quality, variant, crafterID, crafterName, position, …),
    /// then takes the resources.
    /// </summary>
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || player == null) return;
        Inventory inventory = player.GetInventory();
        int qualityLevel = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (qualityLevel > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        int amount = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, qualityLevel, amount) && !player.NoCostCheat()) return;
        if (m_craftUpgradeItem != null && !inventory.ContainsItem(m_craftUpgradeItem)) return;
        if (m_craftUpgradeItem == null && !inventory.HaveEmptySlot()
            && !inventory.CanAddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount * amount)) return;
        int variant = m_craftVariant;
        Vector2i position = new Vector2i(-1, -1);
        if (m_craftUpgradeItem != null)
        {
            variant = m_craftUpgradeItem.m_variant;
            position = m_craftUpgradeItem.m_gridPos;
            player.UnequipItem(m_craftUpgradeItem);
            inventory.RemoveItem(m_craftUpgradeItem);
        }
        string name = m_craftRecipe.m_item.gameObject.name;
        int maxStack = Mathf.Max(1, m_craftRecipe.m_item.m_itemData.m_shared.m_maxStackSize);
        int left = m_craftUpgradeItem != null ? 1 : m_craftRecipe.m_amount * amount;
        bool added = false;
        while (left > 0)
        {
            int stack = Mathf.Min(left, maxStack);
            ItemDrop.ItemData item = inventory.AddItem(name, stack, qualityLevel, variant, player.GetPlayerID(), player.GetPlayerName(),
                position, false, player.NoCostCheat(), true);
            if (item == null) break;
            added = true;
            left -= stack;
            position = new Vector2i(-1, -1);
        }
        if (added && !player.NoCostCheat()) player.ConsumeResources(m_craftRecipe.m_resources, qualityLevel, -1, amount);
        m_craftUpgradeItem = null;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }
}

/// <summary>A tooltip: records its topic and text.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default(Vector2))
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
        m_anchor = anchor;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_visible;

    public void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    public void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_open;
    public bool m_inTextInput;

    public void Awake() { instance = this; }
    public static bool IsOpen() { return instance != null && instance.m_open; }
    public static bool InTextInput() { return instance != null && instance.m_inTextInput; }
}
