/*
 * Shows a draggable in-game window of tabs whose scroll area is rebuilt from scratch from the
 * client's latest ProfileView each time it changes, or when a click sets the dirty flag. Update
 * runs every frame: it opens or closes the window on the hotkey, Escape or other game UI, and
 * calls Rebuild whenever the shown profile object differs from ClientSide.Profile or the dirty
 * flag is set. Rebuild clears the content, calls one Draw method for the selected tab and sub-tab,
 * and restores keyboard focus to the input that had it, matched by id. Buttons never change the
 * view directly: they set static state such as _confirm, _switchOpen or a sub-tab index and mark
 * the window dirty, or send a ClientSide.Request and wait for the next profile. Header, Line and
 * AddButton are also used by external tabs registered through AddTab.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using LanneRix.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace LanneRix
{
    /// <summary>Window: tabs, text rows and buttons, built once and refilled from ProfileView.</summary>
    internal static class PathWindow
    {
        /// <summary>
        /// Panel size; the scroll view is centred inside it and sits 25 units below the middle to
        /// leave room for the title and tab row.
        /// </summary>
        private const float Width = 760f, Height = 620f;
        private const float ViewWidth = 700f, ViewHeight = 400f;
        /// <summary>
        /// Usable width of one content row inside the 700-wide view, after the layout padding. Text
        /// rows, button rows and item buttons all size against it.
        /// </summary>
        private const float LineWidth = 652f;
        /// <summary>Indexes from here on go to the external tabs (Orders, Help), not to PathTabs.</summary>
        private const int ExternalStart = 5;
        /// <summary>
        /// Total width shared by the top tab buttons. With the six built-in tabs each gets 720 / 6
        /// = 120 units, of which 112 is button and 8 is gap.
        /// </summary>
        private const float TabRowWidth = 720f;
        /// <summary>
        /// Index in this list is the tab id used by _tab. Indexes 0 to 4 are drawn by this class,
        /// index 5 onward by ExternalTabs, and the last entry is always Help.
        /// </summary>
        private static readonly List<string> TabNames = new List<string> { "Герой", "Ремесло", "Саги", "Руны", "Заказы", "Помощь" };
        /// <summary>
        /// Draw callbacks for added tabs. ExternalTabs[k] belongs to tab index ExternalStart + k,
        /// so it must stay in step with the insertions into TabNames.
        /// </summary>
        private static readonly List<Action> ExternalTabs = new List<Action>();
        /// <summary>Adds a tab to the path window: '(name)' goes right before Help (the last tab) and
        /// 'draw()' fills its content. For the parts that live outside the LanneRix core.</summary>
        internal static void AddTab(string name, Action draw)
        {
            // HelpTab is Count - 1, so the new name lands right before Help and Help moves one
            // place right. Example: the first call puts the name at index 5 and Help at 6. Build
            // reads TabNames only once, so a tab added after the window was first opened gets no
            // button.
            TabNames.Insert(HelpTab, name);
            ExternalTabs.Add(draw);
        }

        /// <summary>Asks for a rebuild of the current tab — e.g. after a mirrored answer changed
        /// what an external tab shows.</summary>
        internal static void MarkDirty() => _dirty = true;

        /// <summary>
        /// Root of the window. It is created once by Build and then only shown or hidden, never
        /// destroyed here.
        /// </summary>
        private static GameObject _panel;
        private static ScrollRect _scroll;
        private static RectTransform _content;
        private static readonly List<Button> TabButtons = new List<Button>();
        /// <summary>
        /// _blocked records that GUIManager.BlockInput(true) is in force, so Close releases exactly
        /// one block and TryOpen never adds a second.
        /// </summary>
        private static bool _open, _blocked;
        /// <summary>
        /// Selected top tab, an index into TabNames. It survives closing, so the window reopens on
        /// the last tab.
        /// </summary>
        private static int _tab;
        private static bool _switchOpen;
        /// <summary>
        /// Profile object the current content was drawn from. Update compares it by reference with
        /// ClientSide.Profile, so any newly received profile triggers a rebuild.
        /// </summary>
        private static ProfileView _shown;
        private static bool _dirty;
        /// <summary>
        /// Frame on which the window last closed. It starts at -1 so BlocksGame is not true on any
        /// frame before the first close.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// How long, in unscaled seconds since opening, the window waits for a profile before the
        /// "loading" text is replaced by the no-answer message.
        /// </summary>
        private const float ProfileWaitSeconds = 5f;
        private static float _openedAt;
        private static bool _waitTold;
        /// <summary>
        /// Pending confirmation: a craft code while a craft choice awaits "Да", the text "order"
        /// while a new order awaits it, or empty. It is cleared on open, close and tab switch, so a
        /// question never carries over to another screen.
        /// </summary>
        private static string _confirm = "";
        /// <summary>
        /// Inputs and InputIds are parallel lists filled by AddInput during a rebuild; entry i of
        /// one matches entry i of the other. Rebuild empties both before drawing.
        /// </summary>
        private static readonly List<InputField> Inputs = new List<InputField>();
        private static readonly List<string> InputIds = new List<string>();
        /// <summary>
        /// Input that Rebuild has just refocused. Update moves its caret to the end once it is
        /// really focused, then drops it.
        /// </summary>
        private static InputField _caretInput;
        /// <summary>Most rows one catalog fits — a narrower search narrows the list itself.</summary>
        private const int CatalogShown = 40;
        /// <summary>
        /// Focus state from the previous frame. Update reads TextFocused before refreshing this, so
        /// a field that loses focus on this frame's keypress still counts as focused for that key.
        /// </summary>
        private static bool _wasFocused;
        private static bool _bindsPatched;
        /// <summary>
        /// The order and masterpiece form fields below are kept here, not in the inputs, because
        /// every rebuild destroys and recreates the InputFields. AddInput reloads the text from
        /// these values each time.
        /// </summary>
        private static string _masterpieceName = "";
        private static string _orderSearch = "";
        private static string _orderPrefab = "";
        private static Grade _orderGrade = Grade.Common;
        private static string _orderCoins = "";
        private static string _orderMaster = "";

        /// <summary>
        /// Sub-tab labels of the Sagas tab. The index into this array is _sagaTab, and DrawSagas
        /// maps 1 to 4 to their draw methods and anything else to the master saga.
        /// </summary>
        private static readonly string[] SagaTabNames = { "Мастер", "Биомы", "Море", "Охота", "Плот и телега" };
        private static int _helpTab, _sagaTab;
        /// <summary>
        /// A sub-tab row holds at most this many buttons; longer lists are split into two rows by
        /// AddSubTabs.
        /// </summary>
        private const int MaxSubTabsInRow = 6;
        private const float RowSpacing = 8f;

        /// <summary>The panel is open: keys and text typed into the window must not run game actions.</summary>
        internal static bool IsOpen => _open;

        /// <summary>Some input of the path window (its own or an external tab's) has keyboard focus right now.</summary>
        internal static bool TextFocused => _open && (_wasFocused || AnyInputFocused());

        /// <summary>
        /// Looks only at inputs registered by AddInput during the last rebuild, which includes any
        /// that an external tab's draw callback created through it.
        /// </summary>
        private static bool AnyInputFocused()
        {
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i] != null && Inputs[i].isFocused) return true;
            return false;
        }

        /// <summary>Id of the focused input of the path window itself, or null if none has focus.</summary>
        private static string FocusedInputId()
        {
            // Returns the id of the first focused input, or null. Rebuild uses the id to find the
            // matching new field, since the old InputField objects are destroyed.
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i] != null && Inputs[i].isFocused) return InputIds[i];
            return null;
        }

        /// <summary>PathBindGuard: while the window is open — or has just closed — a shortcut
        /// typed into a window field belongs to that window, not to the game.</summary>
        internal static bool BlocksGame => _open || Time.frameCount == _closedFrame;

        /// <summary>
        /// Order matters here: the forced close comes first, then the caret fix, then focus
        /// tracking, then Escape, then the hotkey, and finally the rebuild. A keypress that closes
        /// the window therefore never also rebuilds it.
        /// </summary>
        internal static void Update()
        {
            // Any of these ends the session: no local player, no network instance, a missing
            // panel, or another game window such as the console, chat, menu, inventory, map or
            // store.
            if (_open && (Player.m_localPlayer == null || ZNet.instance == null || _panel == null
                          || GameUiOpen()))
            {
                Close(); // the player went away or another game window came up
                return;
            }
            // Activating a Unity InputField can select its whole text, and the next character
            // typed would then replace it. Moving to the end once focus is real lets typing
            // continue after a rebuild.
            if (_caretInput != null && _caretInput.isFocused)
            {
                _caretInput.MoveTextEnd(false);
                _caretInput = null;
            }
            // Captured before _wasFocused is updated, so it covers both last frame's and this
            // frame's focus.
            bool textFocused = TextFocused;
            _wasFocused = _open && AnyInputFocused();
            // Escape or the gamepad B button closes the window only while no field is being typed
            // in. A field keeps the key for itself, and by the _wasFocused rule also for the frame
            // it loses focus.
            if (_open && !textFocused && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
            {
                Close();
                return;
            }
            // The hotkey toggles the window, but typing its key into a field must not close the
            // window.
            if (!textFocused && HotkeyDown())
            {
                if (_open) Close();
                else TryOpen();
            }
            // Fires once per opening: after 5 seconds without a profile it asks for one rebuild,
            // which then shows the no-answer text. _waitTold stops a rebuild on every later frame.
            if (_open && !_waitTold && ClientSide.Profile == null && ProfileLate())
            {
                _waitTold = true;
                _dirty = true;
            }
            // The reference check catches a new profile object even when the dirty flag is clear.
            if (_open && (_dirty || !ReferenceEquals(_shown, ClientSide.Profile))) Rebuild();
        }

        /// <summary>The answer has not come for long — the server is down, so say so instead of "loading".</summary>
        private static bool ProfileLate() => Time.unscaledTime - _openedAt >= ProfileWaitSeconds;

        /// <summary>Is the window's shortcut key pressed now (main key plus its modifiers)?</summary>
        private static bool HotkeyDown()
        {
            // A KeyCode.None main key disables the hotkey. Otherwise the main key must go down
            // this frame while every listed modifier is held; extra keys that are not listed are
            // not checked.
            KeyboardShortcut key = PluginConfig.Hotkey.Value;
            if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey)) return false;
            foreach (KeyCode modifier in key.Modifiers)
                if (!ZInput.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>Another game window is open or a chat message is being typed — the shortcut must not claim the key.</summary>
        private static bool GameUiOpen()
        {
            // The same test both closes an open window in Update and prevents opening in TryOpen.
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus())
                || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();
        }

        private static void TryOpen()
        {
            // Text input dialogs and a missing custom GUI layer also stop opening, because Build
            // parents the panel under GUIManager.CustomGUIFront.
            if (Player.m_localPlayer == null || ZNet.instance == null || GameUiOpen() || TextInput.IsVisible()
                || GUIManager.CustomGUIFront == null)
                return; // not in the world, or another game window is open
            // Without a server connection no profile would ever arrive, so the player gets a
            // message instead of an empty window.
            if (!ClientSide.Connected)
            {
                MessageHud.instance?.ShowMessage(
                    MessageHud.MessageType.TopLeft, "«Путь» работает на сервере Elralix.");
                return;
            }
            if (_panel == null) Build();
            // The configured scale is clamped to 0.75–1.75. For example, a setting of 3 draws the
            // window at 1.75 times its size.
            _panel.transform.localScale = Vector3.one * Mathf.Clamp(PluginConfig.Scale.Value, 0.75f, 1.75f);
            _panel.SetActive(true);
            _open = true;
            _openedAt = Time.unscaledTime;
            // Each opening resets the wait notice, any pending confirmation and the craft-switch
            // list, and forces a rebuild so stale content is not shown.
            _waitTold = false;
            _confirm = "";
            _switchOpen = false;
            _dirty = true;
            if (!_blocked)
            {
                GUIManager.BlockInput(true); // no game actions while the window is open
                _blocked = true;
            }
            // Asks for a fresh profile. Until it arrives the tabs draw from the last known
            // profile, or show the loading line if there is none.
            ClientSide.Request("profile");
        }

        /// <summary>
        /// Close can run from Update, the Close button or Escape, and every path leaves the same
        /// state: hidden panel, no focus and input unblocked.
        /// </summary>
        private static void Close()
        {
            _open = false;
            // Storing the frame keeps BlocksGame true for the rest of this frame, so the key that
            // closed the window does not also reach the game.
            _closedFrame = Time.frameCount;
            _confirm = "";
            _wasFocused = false;
            _caretInput = null;
            // Focused fields are deactivated so that a hidden field does not keep keyboard focus.
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i] != null && Inputs[i].isFocused) Inputs[i].DeactivateInputField();
            if (_panel != null) _panel.SetActive(false);
            if (_blocked)
            {
                GUIManager.BlockInput(false);
                _blocked = false;
            }
        }

        /// <summary>
        /// Runs once, on the first successful open. It creates the title, one button per tab name
        /// that exists at that moment, the scroll view and the close button, and leaves the panel
        /// hidden for TryOpen to show.
        /// </summary>
        private static void Build()
        {
            GUIManager gui = GUIManager.Instance;
            Vector2 center = new Vector2(0.5f, 0.5f);
            Vector2 topCenter = new Vector2(0.5f, 1f);
            // The Harmony patch for key bindings is applied only once per session, guarded by the
            // flag, even though Build itself runs only once.
            if (!_bindsPatched)
            {
                _bindsPatched = true;
                PathBindGuard.PatchServerDevcommands(new Harmony("elralix.Path.binds"));
            }
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero,
                Width, Height, draggable: true);
            _panel.name = "LanneRixWindow";

            GameObject title = gui.CreateText("Путь", _panel.transform, topCenter, topCenter, new Vector2(0f, -40f),
                gui.AveriaSerifBold, 34, gui.ValheimOrange, true, Color.black, 400f, 50f, false);
            Text titleText = title.GetComponent<Text>();
            titleText.alignment = TextAnchor.MiddleCenter;

            TabButtons.Clear();
            // Tab buttons are spread symmetrically around the centre. With 6 tabs, tab 0 sits at
            // (0 - 2.5) × 120 = -300 and tab 5 at +300.
            float tabWidth = TabRowWidth / TabNames.Count;
            for (int i = 0; i < TabNames.Count; i++)
            {
                // Copied into a local so each listener captures its own index and not the loop
                // variable.
                int tab = i;
                GameObject tabButton = gui.CreateButton(TabNames[i], _panel.transform, topCenter, topCenter,
                    new Vector2((i - (TabNames.Count - 1) / 2f) * tabWidth, -95f), tabWidth - 8f, 40f);
                Button button = tabButton.GetComponent<Button>();
                button.onClick.AddListener(() => SelectTab(tab));
                TabButtons.Add(button);
            }

            GameObject scrollRoot = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                gui.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.35f), ViewWidth, ViewHeight);
            RectTransform scrollRect = (RectTransform)scrollRoot.transform;
            scrollRect.anchorMin = center;
            scrollRect.anchorMax = center;
            scrollRect.anchoredPosition = new Vector2(0f, -25f);
            _scroll = scrollRoot.GetComponentInChildren<ScrollRect>();
            _content = _scroll.content;
            // The view's content already has a vertical layout group; every row added later must
            // carry a height for it, either a LayoutElement or a sized RectTransform.
            VerticalLayoutGroup layout = _content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(10, 10, 10, 10);

            Vector2 bottomCenter = new Vector2(0.5f, 0f);
            GameObject close = gui.CreateButton("Закрыть (Esc)", _panel.transform, bottomCenter, bottomCenter,
                new Vector2(0f, 40f), 220f, 40f);
            close.GetComponent<Button>().onClick.AddListener(Close);
            _panel.SetActive(false);
        }

        /// <summary>
        /// Clicking the open tab does nothing. Switching clears the confirmation and the switch
        /// list, and scrolls back to the top, because the content is different.
        /// </summary>
        private static void SelectTab(int tab)
        {
            if (tab == _tab) return;
            _tab = tab;
            _confirm = "";
            _switchOpen = false;
            _dirty = true;
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Redraws the whole scroll content for the current tab from _shown. It is called only from
        /// Update, and afterwards gives focus back to the field that had it.
        /// </summary>
        private static void Rebuild()
        {
            _dirty = false;
            _shown = ClientSide.Profile;
            // Captured before the lists are cleared, because the focus is looked up through
            // InputIds.
            string focusId = FocusedInputId(); // a rebuild must not throw the cursor out of a field
            Inputs.Clear();
            InputIds.Clear();
            _caretInput = null;
            // The current tab's button is disabled and serves as the selection mark.
            for (int i = 0; i < TabButtons.Count; i++) TabButtons[i].interactable = i != _tab;
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                // Destroy takes effect only at the end of the frame, and the layout group would
                // still count the old rows until then; inactive children are ignored, so the new
                // rows take their places at once.
                GameObject child = _content.GetChild(i).gameObject; // deactivate so the new rows re-layout at once
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            ProfileView v = _shown;
            // The Help tab and external tabs draw without a profile; the built-in tabs need one
            // and show the loading or no-answer line until it arrives.
            if (_tab == HelpTab) DrawHelp();
            else if (_tab >= ExternalStart) ExternalTabs[_tab - ExternalStart]();
            else if (v == null) Line(ProfileLate()
                ? "Сервер не отвечает — закройте и откройте окно."
                : "Загрузка…");
            else if (_tab == 0) DrawPath(v);
            else if (_tab == 1) DrawCraft(v);
            else if (_tab == 2) DrawSagas(v);
            else if (_tab == 3) DrawRunes(v);
            else DrawOrders(v);
            // An input with the same id as before is treated as the same field. Select and
            // ActivateInputField give it keyboard focus again, and Update later moves its caret to
            // the end.
            int focusedIndex = focusId == null ? -1 : InputIds.IndexOf(focusId);
            if (focusedIndex >= 0)
            {
                Inputs[focusedIndex].Select();
                Inputs[focusedIndex].ActivateInputField();
                _caretInput = Inputs[focusedIndex];
            }
        }

        /// <summary>
        /// Always the last tab, however many tabs AddTab has inserted before it.
        /// </summary>
        private static int HelpTab => TabNames.Count - 1;

        private static void DrawHelp()
        {
            // The page set depends on whether a tab named "Лавка" has been added to the window.
            List<HelpPage> pages = PathHelp.Pages(TabNames.Contains("Лавка"));
            // The saved page index is clamped against the current page count, so a shorter page
            // list never indexes past its end.
            _helpTab = Mathf.Clamp(_helpTab, 0, pages.Count - 1);
            AddSubTabs("HelpTabs", HelpPages.Titles, _helpTab, tab => _helpTab = tab);
            HelpPage page = pages[_helpTab];
            Header(page.Title);
            foreach (string line in page.Lines) Line(line);
        }

        /// <summary>
        /// Prefix used for checklist rows: coloured "[x] " when done, grey "[ ] " otherwise, both
        /// followed by a space so the text follows directly.
        /// </summary>
        private static string Mark(bool done) => done ? "<color=#9be07a>[x]</color> " : "<color=#7f7f7f>[ ]</color> ";

        /// <summary>Grey hint line; nothing for an empty text.</summary>
        private static void Hint(string text)
        {
            if (!string.IsNullOrEmpty(text)) Line($"<color=#7f7f7f>{text}</color>");
        }

        /// <summary>
        /// Hero tab: name, title, renown and craft, then one button per title returned by
        /// PathTexts.TitleButtons, in two columns.
        /// </summary>
        private static void DrawPath(ProfileView v)
        {
            Header(v.Name);
            Line($"Титул: {(v.Title == "" ? "нет" : v.Title)}");
            Line($"Слава: {v.Renown}");
            Line(v.Craft == Craft.None
                ? "Ремесло не выбрано — вкладка «Ремесло»."
                : $"Ремесло: {Crafts.Name(v.Craft)}, {Ranks.Name(v.Rank)}");
            List<TitleButton> choice = PathTexts.TitleButtons(v);
            if (choice.Count > 0)
            {
                Header("Выбрать титул");
                var titleButtons = new List<RowButton>();
                foreach (TitleButton b in choice)
                {
                    // Copied to a local so each lambda sends its own title code. The button of the
                    // current title is disabled.
                    string code = b.Code;
                    titleButtons.Add(new RowButton(b.Text, () => ClientSide.Request("title", code), !b.Current));
                }
                AddButtonGrid(2, titleButtons);
            }
            else if (v.Title == "") Line("Титулов пока нет.");
            Hint("Ещё титулы и как их получить — «Помощь» → «Руны и титулы».");
        }

        /// <summary>
        /// Craft tab. It first describes the current craft, or explains the choice when none is
        /// set. A non-empty NextSwitch shows the date and ends the tab. Otherwise the switch list
        /// is drawn: at once when no craft is chosen, or behind the "Сменить ремесло…" button when
        /// one is.
        /// </summary>
        private static void DrawCraft(ProfileView v)
        {
            PathSettings settings = PathHelp.Settings();
            if (v.Craft == Craft.None)
            {
                Line("Выберите ремесло. Оно ничего не запрещает: любые вещи делаются как обычно, а изделия "
                     + "своего ремесла со временем выходят лучше и получают ваше клеймо, стопки — лишнюю партию.");
            }
            else
            {
                Header($"{Crafts.Name(v.Craft)} — {Ranks.Name(v.Rank)}");
                Line($"Делает: {Crafts.Makes(v.Craft)}.");
                if (!PluginConfig.CraftEnabled(v.Craft))
                    Line("Ремесло на сервере выключено: опыта и бонусов нет.");
                // A negative NextXp means the top rank. When Xp has reached NextXp, the text
                // points to the saga, because the next rank also needs a chapter done there.
                // Example: Xp 1200 of 1000 adds that hint.
                Line(v.NextXp < 0
                    ? $"Опыт: {v.Xp} (высший ранг)"
                    : $"Опыт: {v.Xp} / {v.NextXp}" + (v.Xp >= v.NextXp ? " — завершите главу саги (вкладка «Саги»)" : ""));
                // Quality chances, limits and property lists apply only to crafts that make items;
                // stack crafts get the extra-batch lines below instead.
                if (Crafts.HasItems(v.Craft))
                {
                    Line($"Шанс изделия: Добротное {PathTexts.Num(v.GoodChance)} %, "
                         + $"Отменное {PathTexts.Num(v.FineChance)} %");
                    foreach (string line in PathTexts.CraftLimits(v, settings)) Line(line);
                    Line(v.Craft == Craft.Armorer
                        ? "Свойства: Закалка (прочность), Лёгкость (вес), Крепость (броня и блок)."
                        : v.Craft == Craft.Fletcher
                            ? "Свойства: Острота (урон), Закалка (прочность), Лёгкость (вес)."
                            : "Свойства: Острота (урон), Закалка (прочность), Лёгкость (вес), Крепость (броня и блок).");
                }
                if (Crafts.HasStacks(v.Craft))
                    Line($"Лишняя партия при создании "
                         + $"{(v.Craft == Craft.Herbalist ? "в котле" : "стрел и болтов")}: "
                         + $"{PathTexts.Num(v.YieldChance)} % на каждую партию; с бонусом наград «Выход "
                         + "изготовления» не складывается — действует больший.");
                if (Crafts.HasStacks(v.Craft))
                    Line($"Опыт за стопки — уровень рецепта × число партий; осталось {PathTexts.ThisPeriod(settings)}: "
                         + $"{v.StackXpLeft} из {v.StackXpPerDay}.");
                if (v.Craft == Craft.Herbalist)
                    Line($"Разных рецептов создано: {v.Recipes} (условия глав — вкладка «Саги»).");
                if (v.GrandMaster) DrawMasterpiece(v);
            }
            // A pending cooldown stops before any switch control is drawn, so neither the button
            // nor the list appears.
            if (v.NextSwitch != "")
            {
                Line($"Сменить ремесло можно после {v.NextSwitch}.");
                return;
            }
            if (v.Craft != Craft.None)
            {
                if (!_switchOpen)
                {
                    AddButton("Сменить ремесло…", () =>
                    {
                        _switchOpen = true;
                        _dirty = true;
                    });
                    return;
                }
                Header("Сменить ремесло");
            }
            // Lists every craft except the current one and those disabled in the config. The craft
            // whose code equals _confirm is shown as a question with "Да" and "Отмена" instead of
            // its button.
            foreach (Craft craft in Crafts.All)
            {
                if (craft == v.Craft || !PluginConfig.CraftEnabled(craft)) continue;
                string code = Crafts.Code(craft);
                if (_confirm == code)
                {
                    Line(v.Craft == Craft.None
                        ? $"Стать: {Crafts.Name(craft)}? Сменить ремесло можно будет через {PathTexts.Num((float)v.SwitchDays)} дн."
                        : $"Сменить на: {Crafts.Name(craft)}? Опыт нынешнего ремесла обнулится, {v.KeepPercent} % перейдёт в новое.");
                    AddConfirm(() =>
                    {
                        // The request is sent, and the confirmation and switch list are reset, at
                        // the same moment. The new craft appears only when the next profile
                        // arrives.
                        ClientSide.Request("choose", code);
                        _confirm = "";
                        _switchOpen = false;
                        _dirty = true;
                    });
                }
                else
                {
                    Line($"{Crafts.Name(craft)} — {Crafts.Makes(craft)}.");
                    AddButton((v.Craft == Craft.None ? "Стать: " : "Сменить на: ") + Crafts.Name(craft), () =>
                    {
                        _confirm = code;
                        _dirty = true;
                    });
                }
            }
            if (v.Craft != Craft.None) AddButton("Не менять", () =>
            {
                _confirm = "";
                _switchOpen = false;
                _dirty = true;
            });
        }

        /// <summary>
        /// Three states, checked in order: a prepared masterpiece that can be cancelled, a waiting
        /// date for the next one, or a form to prepare one with a name of up to 24 characters.
        /// </summary>
        private static void DrawMasterpiece(ProfileView v)
        {
            Header("Шедевр");
            if (v.MasterpieceReady != "")
            {
                Line($"Шедевр готов: «{v.MasterpieceReady}» — создайте изделие с трофеем босса его биома.");
                AddButton("Отменить", () => ClientSide.Request("masterpiece-cancel"));
                return;
            }
            if (v.MasterpieceNext != "")
            {
                Line($"Следующий Шедевр — после {v.MasterpieceNext}.");
                return;
            }
            Line("Можно подготовить Шедевр.");
            AddInput("masterpiece", "Имя Шедевра", _masterpieceName, Masterpieces.MaxNameLength, InputField.ContentType.Standard,
                t => _masterpieceName = t);
            // The name is trimmed when the button is pressed; an empty name is still sent as an
            // empty argument.
            AddButton("Подготовить", () => ClientSide.Request("masterpiece", (_masterpieceName ?? "").Trim()));
        }

        private static void DrawSagas(ProfileView v)
        {
            AddSubTabs("SagaTabs", SagaTabNames, _sagaTab, tab => _sagaTab = tab);
            switch (_sagaTab)
            {
                case 1: DrawBiomeSagas(v); break;
                case 2: DrawSeaSaga(v); break;
                case 3: DrawHuntSagas(v); break;
                case 4: DrawGifts(v); break;
                default: DrawMasterSaga(v); break;
            }
        }

        /// <summary>Sub-tab row: '(current)' of 'names' is disabled, 'select' switches the sub-tab.</summary>
        private static void AddSubTabs(string rowName, string[] names, int current, Action<int> select)
        {
            // Each button calls select with its own index, marks the window dirty and scrolls to
            // the top. The current sub-tab's button is disabled.
            var buttons = new RowButton[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                int tab = i;
                buttons[i] = new RowButton(names[i], () =>
                {
                    select(tab);
                    _dirty = true;
                    if (_scroll != null) _scroll.verticalNormalizedPosition = 1f; // content change, not a refresh
                }, i != current);
            }
            if (buttons.Length <= MaxSubTabsInRow)
                AddRow(rowName, buttons.Length, 40f, 36f, buttons);
            else
            {
                // Rounds up, so with 9 names the rows hold 5 and 4. Both rows use 5 columns, so
                // the buttons of the two rows line up and have the same width.
                int half = (buttons.Length + 1) / 2;
                AddRow(rowName, half, 40f, 36f, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(buttons, half)));
                AddRow(rowName + "2", half, 40f, 36f, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(buttons, half)));
            }
        }

        private static void AddButtonRow(int columns, params RowButton[] buttons) =>
            AddRow("ButtonRow", columns, 38f, 38f, buttons);

        /// <summary>
        /// Cuts the list into rows of 'columns'. A last short row keeps the full column width
        /// instead of stretching; for example 3 titles in 2 columns give rows of 2 and 1.
        /// </summary>
        private static void AddButtonGrid(int columns, List<RowButton> buttons)
        {
            for (int i = 0; i < buttons.Count; i += columns)
                AddButtonRow(columns, buttons.GetRange(i, Math.Min(columns, buttons.Count - i)).ToArray());
        }

        /// <summary>
        /// Yes/Cancel pair. Cancel only clears _confirm and redraws; the yes action must clear it
        /// by itself.
        /// </summary>
        private static void AddConfirm(Action yes)
        {
            AddButtonRow(2,
                new RowButton("Да", yes),
                new RowButton("Отмена", () =>
                {
                    _confirm = "";
                    _dirty = true;
                }));
        }

        /// <summary>A horizontal strip of buttons as one content line, split into 'columns' equal columns.</summary>
        private static void AddRow(string rowName, int columns, float rowHeight, float buttonHeight,
            RowButton[] buttons)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            // The column count is never below the number of buttons. Column width = (652 - 8 ×
            // (columns - 1)) / columns, for example 322 for two columns or 124 for five.
            columns = Math.Max(columns, buttons.Length);
            float columnWidth = (LineWidth - RowSpacing * (columns - 1)) / columns;
            var row = new GameObject(rowName, typeof(RectTransform));
            row.transform.SetParent(_content, false);
            var rowRect = (RectTransform)row.transform;
            rowRect.anchorMin = topLeft;
            rowRect.anchorMax = topLeft;
            rowRect.pivot = topLeft;
            // Row width covers only the buttons actually present, so a short row stays
            // left-aligned at the same column width as the full rows above it.
            rowRect.sizeDelta = new Vector2(columnWidth * buttons.Length + RowSpacing * (buttons.Length - 1), rowHeight);
            LayoutElement sizing = row.AddComponent<LayoutElement>();
            sizing.minHeight = rowHeight;
            sizing.preferredHeight = rowHeight;
            HorizontalLayoutGroup layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = RowSpacing;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = true;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            foreach (RowButton entry in buttons)
            {
                // Copied to a local before the lambda so each button keeps its own click action.
                Action click = entry.Click;
                var created = GUIManager.Instance.CreateButton(entry.Text, row.transform, topLeft, topLeft,
                    Vector2.zero, columnWidth, buttonHeight);
                Button button = created.GetComponent<Button>();
                button.interactable = entry.Enabled;
                button.onClick.AddListener(() => click());
            }
        }

        /// <summary>
        /// Lists the chapters in profile order with their conditions. A chapter that is not done
        /// reads "идёт" only while every chapter above it is done, otherwise "впереди".
        /// </summary>
        private static void DrawMasterSaga(ProfileView v)
        {
            Header("Сага «Путь мастера»");
            if (v.Craft == Craft.None)
            {
                Line("«Путь мастера» начинается с выбора ремесла.");
                return;
            }
            bool previousDone = true;
            foreach (ChapterView c in v.Saga)
            {
                // A chapter is 'current' only after every one above is done.
                Header($"Глава {Roman(c.Number)}. «{c.Name}» — "
                       + (c.Done ? "завершена" : previousDone ? "идёт" : "впереди"));
                // Example: done, not done, not done gives "завершена", "идёт", "впереди"; after
                // the first undone chapter every later one is "впереди".
                previousDone = previousDone && c.Done;
                foreach (Condition cond in c.Conditions) Line(Mark(cond.Met) + cond.Text);
            }
        }

        /// <summary>
        /// One block per biome saga from the profile, then its build unlocks, and finally the dome
        /// section.
        /// </summary>
        private static void DrawBiomeSagas(ProfileView v)
        {
            Header("Саги биомов");
            Line("Глава — за победу в событии биома: Охота, Испытание, Клад, Заказ, Набег. "
                 + "Подсказка стоит под каждой невыполненной главой начатой саги; "
                 + "обо всех главах — «Помощь» → «Саги».");
            foreach (BiomeSagaView s in v.BiomeSagas)
            {
                // Awarded 2 or more reads as complete, 1 as passed; otherwise the chapter count
                // out of five is shown.
                string status = s.Awarded >= 2 ? "полная" : s.Awarded == 1
                                    ? "пройдена" : $"{Sagas.ChapterCount(s.Mask)}/{Sagas.Chapters}";
                // A biome with no chapters gets a single short line but still lists its build
                // unlocks.
                if (s.Mask == 0)
                {
                    Line($"{Tiers.Biome(s.Tier)} — глав нет");
                    DrawUnlocks(v, s.Tier, sea: false);
                    continue;
                }
                Header($"{Tiers.Biome(s.Tier)} — {status}");
                for (int ch = 0; ch < Sagas.Chapters; ch++)
                {
                    // Bit ch of the mask marks chapter ch done. Example: Mask 5 (binary 00101)
                    // marks chapters 0 and 2 done, and hints are shown under 1, 3 and 4.
                    bool done = (s.Mask & (1 << ch)) != 0;
                    Line(Mark(done) + Sagas.ChapterName(ch));
                    if (!done) Hint(ChapterHints.Saga(ch, s.Tier));
                }
                DrawUnlocks(v, s.Tier, sea: false);
            }
            DrawKellDome(v);
        }

        /// <summary>
        /// Drawn only when the profile knows the dome. Exactly one status line is shown: disabled,
        /// consecrated, right granted with a button, or how to earn it.
        /// </summary>
        private static void DrawKellDome(ProfileView v)
        {
            if (!v.DomeKnown) return;
            Header(v.DomeRight != "" ? $"«{v.DomeRight}»" : "«Купол Келла»");
            if (v.DomeRight == "")
                Line(Dome.Off());
            else if (v.DomeTaken)
                Line($"Купол освящён ({v.DomeRadius} м). Разберут или разрушат генератор — право вернётся.");
            else if (v.DomeLevel > 0)
            {
                Line($"Право: купол {v.DomeRadius} м — встаньте рядом со своим щитовым генератором.");
                AddButton("Освятить купол", DomeClient.Consecrate);
            }
            else
                Line("Победите в испытании «келл» — получите право освятить свой щитовой генератор.");
            Line($"Победы: «келл» — {v.KellWins}, «келл+» — {v.KellPlusWins}.");
            // Per rune tied to a trial: "kell_plus" counts plus wins, any other non-empty trial
            // counts plain kell wins. Reaching the configured keeper count reads as strengthened,
            // at least one win as open, and none as closed.
            int keeper = PluginConfig.RuneKeeperWins.Value;
            foreach (RuneDef def in Runes.All)
            {
                if (def.Trial == "") continue;
                int wins = def.Trial == "kell_plus" ? v.KellPlusWins : v.KellWins;
                Line($"Руна «{def.Name}»: " + (wins >= keeper
                    ? "усилена"
                    : wins >= 1
                        ? "открыта; усилится: " + Runes.KeeperCondition(def, keeper)
                        : "закрыта; " + Runes.Condition(def)) + ".");
            }
            Hint("О куполе и его рунах — «Помощь» → «Купол Келла».");
        }

        /// <summary>
        /// Sea unlocks are shown whatever tier is passed; land unlocks must match the biome tier.
        /// The check reads as Sea differs, or not sea and tier differs.
        /// </summary>
        private static void DrawUnlocks(ProfileView v, int tier, bool sea)
        {
            foreach (BuildUnlockView unlock in v.Unlocks)
            {
                if (unlock.Sea != sea || !sea && unlock.Tier != tier) continue;
                Line(Mark(unlock.Open) + PathTexts.BuildLine(unlock, ClientSide.PieceName(unlock.Prefab)));
            }
        }

        /// <summary>
        /// Sea saga: five chapters from the bits of SeaMask, a distance line under chapter 1 while
        /// it is open, then sea unlocks and the non-raft ship rights. Raft rights are drawn in the
        /// raft-and-cart sub-tab.
        /// </summary>
        private static void DrawSeaSaga(ProfileView v)
        {
            Header("Морская сага — " + (v.SeaAwarded >= 2 ? "полная" : v.SeaAwarded == 1
                   ? "пройдена" : $"{Sagas.ChapterCount(v.SeaMask)}/{5}"));
            PathSettings settings = PathHelp.Settings();
            for (int ch = 0; ch < 5; ch++)
            {
                bool done = (v.SeaMask & (1 << ch)) != 0;
                // Metres are shown as kilometres in the current culture's number format. Example:
                // 2500 of 10000 m reads "(2.5 из 10 км)", the second number dropping a zero
                // decimal.
                string progress = ch == 1 && !done && v.SeaVoyageMeters > 0
                    ? $" ({v.SeaMeters / 1000.0:0.0} из {v.SeaVoyageMeters / 1000.0:0.#} км)" : "";
                Line(Mark(done) + Sea.ChapterName(ch) + progress);
                if (!done) Hint(ChapterHints.Sea(ch, settings));
            }
            DrawUnlocks(v, 0, sea: true);
            foreach (SeaRightView right in v.SeaRights)
                if (!Sea.IsRaftPrefab(right.Prefab)) DrawSeaRight(right);
            Hint("Плот и телега — «Саги» → «Плот и телега».");
        }

        /// <summary>
        /// A consecrated right shows one line; an open right shows what to build and stand on, plus
        /// a button that sends the right's id.
        /// </summary>
        private static void DrawSeaRight(SeaRightView right)
        {
            bool isRaft = Sea.IsRaftPrefab(right.Prefab);
            if (right.Taken)
            {
                Line($"{(isRaft ? "Плот" : "Корабль")} «{right.Name}» "
                     + $"({ClientSide.PieceName(right.Prefab)}) освящён.");
                return;
            }
            Line($"Право: «{right.Name}» ({ClientSide.PieceName(right.Prefab)}) — "
                 + (isRaft ? "постройте плот и встаньте на него." : "постройте такой корабль и встаньте на его палубу."));
            string id = right.Id;
            AddButton("Освятить: " + right.Name, () => ClientSide.Consecrate(id));
        }

        private static void DrawGifts(ProfileView v)
        {
            PathSettings settings = PathHelp.Settings();
            Header("Освящённый плот");
            // Only rights whose prefab is a raft belong here. The empty-list text tells a raft
            // disabled in the settings apart from having no right.
            var raftRights = v.SeaRights.FindAll(r => Sea.IsRaftPrefab(r.Prefab));
            foreach (SeaRightView right in raftRights) DrawSeaRight(right);
            if (raftRights.Count == 0)
                Line(settings.SeaShipRaft == null ? "Плот на сервере выключен." : "Права на плот у вас сейчас нет.");
            // Raft progress appears only when rafts are known and the player has some stake: an
            // award, distance travelled or a right.
            if (v.RaftKnown && (v.RaftAwarded || v.RaftMeters > 0 || raftRights.Count > 0))
                Line(PathTexts.RaftProgress(v.RaftMeters, v.RaftTitleMeters, v.RaftAwarded));

            // The full cart section needs a known cart, a right name and some stake; otherwise one
            // line tells a disabled cart apart from a missing right.
            if (v.CartKnown && v.CartRight != "" && (v.CartGranted || v.CartAwarded || v.CartMeters > 0))
            {
                Header($"Освящённая телега — «{v.CartRight}»");
                if (v.CartTaken)
                    Line($"Телега «{v.CartRight}» освящена. Разобьют её — право вернётся.");
                else if (v.CartGranted)
                {
                    Line($"Право: «{v.CartRight}» — встаньте рядом со своей телегой или впрягитесь в неё.");
                    AddButton("Освятить: " + v.CartRight, CartClient.Consecrate);
                }
                Line(PathTexts.CartProgress(v.CartMeters, v.CartTitleMeters, v.CartAwarded));
            }
            else
            {
                Header("Освящённая телега");
                Line($"{(!v.CartKnown || v.CartRight == "" ? "Телега на сервере выключена." : "Права на телегу у вас сейчас нет.")}");
            }
            Hint("Что дают плот и телега — «Помощь» → «Море и дороги».");
        }

        private static void DrawHuntSagas(ProfileView v)
        {
            // A null hunt kind means no named leader is active at the moment.
            QuarryKind current = v.HuntKind != "" ? Quarry.ByKey(v.HuntKind) : null;
            Header("Охота");
            Line(current != null
                ? $"Сейчас: «{v.HuntName}» {current.Where}, осталось {v.HuntMinutes} мин."
                : "Сейчас никого: главари появляются по очереди.");
            Line("Время от времени сервер поднимает именного главаря с меткой на карте: он идёт в счёт "
                 + $"за {PluginConfig.HuntQuarryWeight.Value}, а ударившим его — награда. В счёт саг идёт каждый, "
                 + "кого вы ударили; "
                 + $"Костепасть, змей Пепельных земель, — за {PluginConfig.BonemawWeight.Value}.");
            // A missing threshold list counts as empty: then no next-title text and no rank rows
            // are shown.
            int[] thresholds = v.HuntThresholds ?? new int[0];
            foreach (QuarryKind kind in Quarry.Kinds)
            {
                int kills = v.QuarryKills[kind.Index];
                int awarded = v.QuarryAwarded[kind.Index];
                Header($"Сага «{kind.SagaName}» — "
                       + (awarded > 0 ? kind.Title(awarded) : "титула нет"));
                // NextThreshold returning above zero gives the next target; zero with a threshold
                // list present means the top step is reached.
                int next = Quarry.NextThreshold(kills, thresholds);
                Line($"В счёт: {kind.Count(kills)}"
                     + (next > 0 ? $", следующий титул — при {next}" : thresholds.Length == 0 ? "" : ", высшая ступень"));
                // At most four rank rows, each capped by the number of thresholds; rank r uses
                // thresholds[r - 1], and its mark is set once awarded reaches r.
                for (int rank = 1; rank <= Quarry.Tiers && rank <= thresholds.Length; rank++)
                    Line(Mark(awarded >= rank) + $"{kind.Count(thresholds[rank - 1])} — {kind.Title(rank)}");
            }
        }

        /// <summary>
        /// Rune tab: the active count against slots, the swap rule, then every rune in RuneOrder
        /// order. Closed runes of group 2 are shown as single lines under one header printed before
        /// the first of them.
        /// </summary>
        private static void DrawRunes(ProfileView v)
        {
            Header("Руны судьбы");
            if (!v.RunesOn)
            {
                Line("Руны судьбы на сервере выключены.");
                return;
            }
            int active = System.Linq.Enumerable.Count(v.RuneList, r => r.Active);
            Line($"Активно: {active} из {v.RuneSlots}");
            float swap = PluginConfig.RuneSwapHours.Value;
            // A running wait shows its hours. Otherwise a positive swap interval explains the
            // limit, and zero or less means runes can be changed freely.
            Line(v.RuneWaitHours > 0
                ? $"Снять руну можно через {v.RuneWaitHours} ч."
                : swap > 0
                    ? "Поставить руну в свободное место можно в любой момент; снять или заменить "
                      + "действующую — не чаще раза в " + PathTexts.Num(swap) + " ч."
                    : "Поставить, снять или заменить руну можно в любой момент.");
            bool closedShown = false;
            foreach (RuneView r in RuneOrder.Sorted(v.RuneList))
            {
                if (RuneOrder.Group(r) == 2)
                {
                    if (!closedShown) { closedShown = true; Header("Закрытые руны"); }
                    Line(PathTexts.RuneClosedLine(r));
                    continue;
                }
                RuneDef def = r.Def;
                string glyph = Sails.RussianName(def.Glyph);
                Header($"«{def.Name}» — {Runes.Source(def)}" + (glyph != "" ? $", знак «{glyph}»" : ""));
                if (!r.Enabled) Line("Выключена на сервере.");
                else Line(r.Keeper
                    ? $"{Runes.Effect(def, r.Value, true)} (усиленная)"
                    : $"{Runes.Effect(def, r.Value, false)}; усиленная: {Runes.Effect(def, r.KeeperValue, true)}");
                // Parts are joined in order. Example: an open, active, effective rune that is not
                // yet strengthened reads "Активна. Усилится: " plus its condition. A closed rune
                // shows only the grey "Закрыта" and its condition.
                string state = (r.Open ? "" : "<color=#7f7f7f>Закрыта</color>: " + r.Condition)
                               + (r.Open && r.Active && r.Effective ? "<color=#9be07a>Активна</color>" : "")
                               + (r.Open && r.Active && !r.Effective
                                   ? "<color=#e8c070>Активна, но не действует</color>: "
                                     + PathTexts.RuneIdleReason(r, v.RuneSlots)
                                   : "")
                               + (r.Open && !r.Active ? "Открыта" : "")
                               + (r.Open && !r.Keeper ? ". Усилится: " + r.Condition : "");
                Line(state);
                string code = r.Code;
                // A non-empty block text explains why no button is offered and replaces it.
                // Otherwise an active rune gets "Снять", and an open, enabled one gets
                // "Поставить".
                string block = r.Active ? PathTexts.RuneOffBlock(r, v.RuneWaitHours)
                    : PathTexts.RuneOnBlock(r, active, v.RuneSlots);
                if (block != "") Line(block);
                else if (r.Active) AddButton("Снять", () => ClientSide.Request("rune-off", code));
                else if (r.Open && r.Enabled) AddButton("Поставить", () => ClientSide.Request("rune-on", code));
            }
        }

        /// <summary>
        /// Orders tab. A master of an item craft first sees the orders addressed to that craft,
        /// then every player sees their own orders, and the new-order form appears only while
        /// orders are enabled on the server.
        /// </summary>
        private static void DrawOrders(ProfileView v)
        {
            Header("Заказы мастерам");
            Line(v.OrdersOn
                ? "Заказ выполнен, когда заказчик надел изделие; срок — "
                  + PathTexts.Num(PluginConfig.OrderDays.Value) + " дн. Подробности — «Помощь» → «Заказы»."
                : "Новые заказы мастерам на сервере выключены. Открытые заказы по-прежнему выполняются, отменяются и сгорают с возвратом монет.");
            if (Crafts.HasItems(v.Craft))
            {
                Header("Заказы для вас");
                bool shown = false;
                foreach (OrderView o in v.Orders)
                {
                    // Read as: skip unless the role is "forme", and when new orders are off skip
                    // those not taken by this player, so a taken job can still be dropped.
                    if (o.Role != "forme" || !v.OrdersOn && !o.TakenByMe) continue;
                    shown = true;
                    Line(OrderLine(o, forMaster: true));
                    // Order ids are sent as invariant-culture text, so the digits never depend on
                    // the player's locale.
                    string idText = o.Id.ToString(CultureInfo.InvariantCulture);
                    if (o.TakenByMe) AddButton("Отказаться", () => ClientSide.Request("order-drop", idText));
                    else if (o.State == "open") AddButton("Взять", () => ClientSide.Request("order-take", idText));
                }
                if (!shown) Line("Открытых заказов для ремесла «" + Crafts.Name(v.Craft) + "» нет.");
            }
            Header("Мои заказы");
            bool own = false;
            foreach (OrderView o in v.Orders)
            {
                if (o.Role != "mine") continue;
                own = true;
                Line(OrderLine(o, forMaster: false));
                string idText = o.Id.ToString(CultureInfo.InvariantCulture);
                // Cancel is offered for open orders, and for unpaid ones only while ClientSide has
                // no bill for that id.
                if (o.State == "unpaid" && !ClientSide.HasBill(o.Id) || o.State == "open")
                    AddButton("Отменить", () => ClientSide.Request("order-cancel", idText));
            }
            if (!own) Line("Заказов нет.");
            if (v.OrdersOn) DrawNewOrder();
        }

        /// <summary>
        /// Builds one order line: item, biome, minimum grade and price, then the customer or master
        /// depending on the view, then a state clause; an unknown state ends with just a period.
        /// </summary>
        private static string OrderLine(OrderView o, bool forMaster)
        {
            string line = $"№{o.Id} «{OrderCatalog.NameOf(o.Prefab)}» ({Tiers.Biome(o.Tier)}), "
                          + $"не хуже: {Grades.Name(o.MinGrade)} — {o.Coins} монет";
            if (forMaster) line += $", заказчик {o.Customer}" + (o.Master != "" ? " (адресован вам)" : "");
            else if (o.Master != "") line += $", мастер {o.Master}";
            switch (o.State)
            {
                case "unpaid": return line + ". Ждёт оплаты.";
                case "open": return line + ". Открыт до " + o.When + ".";
                case "taken": return line + (o.TakenByMe ? ". Ваш до " : ". Взят мастером " + o.TakenBy + " до ") + o.When + ".";
                case "done": return line + ". <color=#9be07a>Выполнен</color> мастером " + o.DoneBy + " " + o.When + ".";
                case "cancelled": return line + ". Отменён " + o.When + ".";
                case "expired": return line + ". Сгорел " + o.When + ".";
                case "unpaid-expired": return line + ". Оплата не пришла " + o.When
                    + (o.Role == "mine" ? " — если монеты списаны, они вернутся." : ".");
                default: return line + ".";
            }
        }

        /// <summary>
        /// Any text that does not parse as an integer counts as 0. For example "", "12a" and " 7 "
        /// give 0, 0 and 7.
        /// </summary>
        private static int OrderCoins() =>
            int.TryParse((_orderCoins ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;

        /// <summary>
        /// New-order form: pick an item from the searchable catalog, a minimum grade, a price and
        /// an optional master. "Заказать" checks the values locally and asks for confirmation; only
        /// "Да" sends the request.
        /// </summary>
        private static void DrawNewOrder()
        {
            Header("Новый заказ");
            // max is raised to min when configured lower, so the allowed range is never empty.
            int min = PluginConfig.OrderMinCoins.Value, max = Math.Max(min, PluginConfig.OrderMaxCoins.Value);
            Line($"Монет в сумке: {ClientSide.CoinsInBag()}. Плата — от {min} до {max} монет, "
                 + "при заказе она уходит в залог.");
            OrderCatalog.Entry chosen = OrderCatalog.Find(_orderPrefab);
            Header("Изделие");
            if (chosen == null)
            {
                AddInput("order-search", "Поиск по названию", _orderSearch, 32, InputField.ContentType.Standard,
                    t => { _orderSearch = t; _dirty = true; });
                DrawCatalog();
            }
            else
            {
                Line($"«{chosen.Name}» — {Tiers.Biome(chosen.Tier)}, {Crafts.Name(chosen.Craft)}.");
                AddButton("Выбрать другое изделие", () =>
                {
                    _orderPrefab = "";
                    _confirm = "";
                    _dirty = true;
                });
            }
            Header("Качество не хуже");
            var grades = new RowButton[3];
            // Only the first three Grade values are offered. The chosen grade's button is marked
            // "[x]" and disabled.
            for (int i = 0; i <= 2; i++)
            {
                Grade grade = (Grade)i;
                grades[i] = new RowButton(
                    (grade == _orderGrade ? "[x] " : "") + Grades.Name(grade),
                    () =>
                    {
                        _orderGrade = grade;
                        _confirm = "";
                        _dirty = true;
                    }, grade != _orderGrade);
            }
            AddButtonRow(grades.Length, grades);
            Header("Плата и мастер");
            AddInput("order-coins", "Плата, монет", _orderCoins, 6, InputField.ContentType.IntegerNumber,
                t => { _orderCoins = t; if (_confirm == "order") { _confirm = ""; _dirty = true; } });
            AddInput("order-master", "Мастер (имя, по желанию)", _orderMaster, 24,
                InputField.ContentType.Standard, t => { _orderMaster = t; if (_confirm == "order") { _confirm = ""; _dirty = true; } });
            if (_confirm == "order" && chosen != null)
            {
                Line($"Заказать «{chosen.Name}» не хуже «{Grades.Name(_orderGrade)}» за {OrderCoins()} монет"
                     + ((_orderMaster ?? "").Trim() != "" ? " у мастера " + _orderMaster.Trim() : "") + "? Монеты уйдут из сумки в залог.");
                string prefab = chosen.Prefab;
                AddConfirm(() =>
                {
                    // Price, grade and master are read again at click time; after sending, the
                    // chosen item is cleared so the form starts over.
                    ClientSide.Request("order-new", MasterOrders.NewArg(prefab, _orderGrade, OrderCoins(), _orderMaster));
                    _confirm = "";
                    _orderPrefab = "";
                    _dirty = true;
                });
            }
            else AddButton("Заказать", () =>
            {
                int coins = OrderCoins();
                // Checks run in order: item chosen, price in range, enough coins in the bag. The
                // first failure becomes a notice and no question is asked.
                string stop = OrderCatalog.Find(_orderPrefab) == null ? "Выберите изделие в списке выше."
                    : coins < min || coins > max ? $"Плата — от {min} до {max} монет."
                    : ClientSide.CoinsInBag() < coins ? $"В сумке меньше {coins} монет." : null;
                if (stop != null) { ClientSide.Notify(stop); return; }
                _confirm = "order";
                _dirty = true;
            });
        }

        /// <summary>Catalog entries whose name contains the search, at most 'CatalogShown' of them,
        /// under a header per biome — the order item picker.</summary>
        private static void DrawCatalog()
        {
            // The search is trimmed and lower-cased and compared with each entry's Lower text, so
            // matching ignores case.
            string search = (_orderSearch ?? "").Trim().ToLowerInvariant();
            List<OrderCatalog.Entry> all = OrderCatalog.All;
            int shown = 0, found = 0, lastTier = 0;
            foreach (OrderCatalog.Entry entry in all)
            {
                if (search != "" && !entry.Lower.Contains(search)) continue;
                found++;
                // Once 40 rows are shown, later matches are only counted, so the "shown of found"
                // line can report them.
                if (shown == CatalogShown) continue;
                // A header is written whenever the tier differs from the last shown entry.
                // lastTier starts at 0, so leading entries of tier 0 get no header.
                if (entry.Tier != lastTier)
                {
                    lastTier = entry.Tier;
                    Header(Tiers.Biome(lastTier));
                }
                shown++;
                string prefab = entry.Prefab;
                AddItemButton(entry.Name + " · " + Crafts.Name(entry.Craft), entry.Icon, () =>
                {
                    _orderPrefab = prefab;
                    _confirm = "";
                    _dirty = true;
                });
            }
            // No match: an empty catalog means it is not built yet, otherwise the search found
            // nothing.
            if (found == 0) Line(all.Count == 0 ? "Список изделий ещё не готов." : "Ничего не найдено.");
            else if (found > shown) Line($"Показано {shown} из {found} — уточните поиск.");
        }

        /// <summary>Wide button with the item icon on its left.</summary>
        private static void AddItemButton(string text, Sprite icon, Action onClick)
        {
            // The button is a direct layout row 20 units narrower than a line; the icon is pinned
            // 8 units from its left edge and ignores clicks, so the whole button stays clickable.
            Vector2 topLeft = new Vector2(0f, 1f);
            var created = GUIManager.Instance.CreateButton(text, _content, topLeft, topLeft,
                Vector2.zero, LineWidth - 20f, 38f);
            LayoutElement sizing = created.AddComponent<LayoutElement>();
            sizing.minHeight = 38f;
            sizing.preferredHeight = 38f;
            created.GetComponent<Button>().onClick.AddListener(() => onClick());
            if (icon == null) return;
            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(created.transform, false);
            var box = (RectTransform)iconObject.transform;
            box.anchorMin = new Vector2(0f, 0.5f);
            box.anchorMax = new Vector2(0f, 0.5f);
            box.pivot = new Vector2(0f, 0.5f);
            box.anchoredPosition = new Vector2(8f, 0f);
            box.sizeDelta = new Vector2(30f, 30f);
            Image iconImage = iconObject.GetComponent<Image>();
            iconImage.sprite = icon;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;
        }

        /// <summary>
        /// Chapter numbers 1 to 3 are shown as Roman numerals; any other number is shown as plain
        /// digits, so 4 reads "4".
        /// </summary>
        private static string Roman(int n)
        {
            switch (n)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                default: return n.ToString();
            }
        }

        /// <summary>
        /// Header and Line are also available to external tabs and differ only in weight and
        /// colour.
        /// </summary>
        internal static void Header(string text) => AddText(text, header: true, GUIManager.Instance.ValheimOrange);

        internal static void Line(string text) => AddText(text, header: false, GUIManager.Instance.ValheimBeige);

        /// <summary>Scroll-view text size: the setting when set, else the recipe-window text when known, else 16.</summary>
        private static int TextSize()
        {
            // A configured size above zero wins, clamped to 10–40; for example 50 becomes 40. At 0
            // or below, the game's recipe text size is used, or 16 when the inventory window is
            // not there yet.
            TMP_Text recipe = InventoryGui.instance != null ? InventoryGui.instance.m_recipeDecription : null;
            int forced = PluginConfig.FontSize.Value;
            return forced > 0 ? Mathf.Clamp(forced, 10, 40)
                : recipe != null ? Mathf.RoundToInt(recipe.fontSize) : 16;
        }

        /// <summary>Scroll-view row in the recipe window's TMP font, or a plain text when that font is not known.</summary>
        private static void AddText(string text, bool header, Color color)
        {
            // Headers copy the recipe name style, plain rows the recipe description style, so the
            // window matches the game's own text; headers are 4 points larger.
            TMP_Text recipe = InventoryGui.instance == null ? null
                : header ? InventoryGui.instance.m_recipeName : InventoryGui.instance.m_recipeDecription;
            int size = TextSize() + (header ? 4 : 0);
            Vector2 topLeft = new Vector2(0f, 1f);
            if (recipe == null)
            {
                // Fallback while the game's text style is unavailable: a wrapped legacy text in
                // the Averia fonts, rich text enabled.
                Text textComponent = GUIManager.Instance.CreateText(text, _content, topLeft, topLeft, Vector2.zero,
                    header ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                    size, color, true, Color.black, LineWidth, size + 8f, false).GetComponent<Text>();
                textComponent.horizontalOverflow = HorizontalWrapMode.Wrap;
                textComponent.verticalOverflow = VerticalWrapMode.Overflow;
                textComponent.supportRichText = true;
                return;
            }
            var row = new GameObject("Line", typeof(RectTransform));
            row.transform.SetParent(_content, false);
            var rowRect = (RectTransform)row.transform;
            rowRect.anchorMin = topLeft;
            rowRect.anchorMax = topLeft;
            rowRect.pivot = topLeft;
            // The height is only a starting size of font size + 8; text wraps within 652 units and
            // overflows downward.
            rowRect.sizeDelta = new Vector2(LineWidth, size + 8f);
            var line = row.AddComponent<TextMeshProUGUI>();
            line.font = recipe.font;
            line.fontSharedMaterial = recipe.fontSharedMaterial;
            line.fontStyle = recipe.fontStyle;
            line.fontSize = size;
            line.color = color;
            line.richText = true;
            line.textWrappingMode = TextWrappingModes.Normal;
            line.overflowMode = TextOverflowModes.Overflow;
            line.alignment = TextAlignmentOptions.TopLeft;
            line.raycastTarget = false;
            line.text = text;
        }

        /// <summary>
        /// Creates a 320-wide field filled from the stored text and registers it with its id, so a
        /// rebuild can find it again and give focus back. The changed callback must store the text,
        /// or the next rebuild loses it.
        /// </summary>
        private static void AddInput(string id, string placeholder, string text, int limit,
            InputField.ContentType type, Action<string> changed)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            var input = GUIManager.Instance.CreateInputField(_content, topLeft, topLeft, Vector2.zero, type,
                placeholder, TextSize(), 320f, 38f);
            LayoutElement sizing = input.AddComponent<LayoutElement>();
            sizing.minHeight = 38f;
            sizing.preferredHeight = 38f;
            InputField field = input.GetComponent<InputField>();
            // The limit caps typed characters, for example 6 digits for the price and 24
            // characters for names.
            field.characterLimit = limit;
            field.text = text ?? "";
            field.onValueChanged.AddListener(v => changed(v));
            Inputs.Add(field);
            InputIds.Add(id);
        }

        /// <summary>
        /// A fixed 320 by 38 button as its own content row.
        /// </summary>
        internal static void AddButton(string text, Action onClick)
        {
            Vector2 topLeft = new Vector2(0f, 1f);
            var created = GUIManager.Instance.CreateButton(text, _content, topLeft, topLeft, Vector2.zero,
                320f, 38f);
            LayoutElement sizing = created.AddComponent<LayoutElement>();
            sizing.minHeight = 38f;
            sizing.preferredHeight = 38f;
            Button button = created.GetComponent<Button>();
            button.onClick.AddListener(() => onClick());
        }

        /// <summary>One button of a row: its label, click and whether it can be pressed.</summary>
        private sealed class RowButton
        {
            internal readonly string Text;
            internal readonly Action Click;
            internal readonly bool Enabled;

            /// <summary>
            /// Buttons are enabled unless stated otherwise; the disabled ones mark the current tab,
            /// title or grade.
            /// </summary>
            internal RowButton(string text, Action click, bool enabled = true)
            {
                Text = text;
                Click = click;
                Enabled = enabled;
            }
        }
    }
}
