/*
 * Runs an in-game window for the server's «Путь» profile, opened and closed by a configurable
 * hotkey and driven by Update, which is polled every frame. The panel is created once by Build.
 * Rebuild then destroys every row in the scroll content and redraws the selected tab from the
 * ClientSide.Profile snapshot whenever _dirty is set or that snapshot's reference changes. Draw
 * methods append headers, lines, buttons and input fields to one vertical layout. Buttons mostly
 * send ClientSide.Request calls and wait for a new profile instead of changing state locally.
 * Static fields such as the tab, pending confirmation and typed texts carry state across redraws,
 * because every control is recreated on each Rebuild.
 */
using BepInEx.Configuration;
using HarmonyLib;
using LanneRix.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanneRix
{
    internal static class PathWindow
    {
        /// <summary>
        /// Outer panel size. ViewWidth and ViewHeight size the scroll view inside it, and LineWidth
        /// is the row width inside that view: 700 − 48 = 652.
        /// </summary>
        private const float Width = 760f;
        private const float Height = 620f;
        private const float ViewWidth = 700f;
        private const float ViewHeight = 400f;
        private const float LineWidth = ViewWidth - 48f;
        /// <summary>
        /// Index of the first externally added tab, equal to the number of built-in tabs before
        /// «Помощь». Rebuild maps tab 5 to ExternalTabs[0], tab 6 to ExternalTabs[1], and so on.
        /// </summary>
        private const int ExternalStart = 5;
        /// <summary>
        /// Width shared equally by all tab buttons. With the six built-in tabs each slot is 720 / 6
        /// = 120 units wide.
        /// </summary>
        private const float TabRowWidth = 720f;

        /// <summary>
        /// Index order here is the tab number that _tab, Rebuild and the tab buttons use. The last
        /// entry is always treated as the help tab through HelpTab.
        /// </summary>
        private static readonly List<string> TabNames = new List<string> { "Путь", "Ремесло", "Саги", "Руны", "Заказы", "Помощь" };
        // Вкладки извне (например, просмотр данжей) вставляются перед «Помощью».
        private static readonly List<Action> ExternalTabs = new List<Action>();
        /// <summary>
        /// Inserts at HelpTab, which is the index of «Помощь» before the insert, so external tabs
        /// keep their call order and help stays last. Example: with six names, the first AddTab
        /// puts its name at index 5 and moves help to 6. Tab buttons are created from TabNames only
        /// when Build runs.
        /// </summary>
        internal static void AddTab(string name, Action draw) { TabNames.Insert(HelpTab, name); ExternalTabs.Add(draw); }
        // Перерисовать ту же вкладку по тому же снимку профиля — для списков без обращения к серверу (просмотр данжей).
        internal static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Filled once in Build, in TabNames order. Rebuild disables the button of the current tab
        /// so it appears selected.
        /// </summary>
        private static readonly List<Button> TabButtons = new List<Button>();
        private static GameObject _panel;
        private static ScrollRect _scroll;
        private static RectTransform _content;
        /// <summary>
        /// _open says whether the window is shown. _blocked records that
        /// GUIManager.BlockInput(true) was issued, so it is released exactly once in Close.
        /// </summary>
        private static bool _open;
        private static bool _blocked;
        private static int _tab;
        /// <summary>
        /// Profile snapshot the current content was drawn from. Update compares it by reference
        /// with ClientSide.Profile, so any new profile object from the server triggers a redraw.
        /// </summary>
        private static ProfileView _shown;
        /// <summary>
        /// Set by any action that changes what a tab should show. Update consumes it with a Rebuild
        /// on the next frame while the window is open.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Key of a pending two-step confirmation: a craft code in DrawCraft, or "order" in
        /// DrawNewOrder. An empty string means nothing awaits confirmation. Opening, closing and
        /// switching tabs all clear it.
        /// </summary>
        private static string _confirm = "";
        /// <summary>
        /// Parallel lists. Inputs[i] was created by AddInput with InputIds[i], both in drawing
        /// order. They are cleared at the start of each Rebuild.
        /// </summary>
        private static readonly List<InputField> Inputs = new List<InputField>();
        private static readonly List<string> InputIds = new List<string>();
        /// <summary>
        /// Typed values live here rather than in the fields, because Rebuild destroys the fields.
        /// Each AddInput call restores its text from these strings.
        /// </summary>
        private static string _masterpieceName = "";
        private static string _orderSearch = "";
        private static string _orderPrefab = "";
        private static Grade _orderGrade = Grade.Common;
        private static string _orderCoins = "";
        private static string _orderMaster = "";
        /// <summary>
        /// Frame number of the last Close. It lets BlocksGame stay true for the rest of that frame.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// Input whose focus Rebuild restored. Update moves its caret to the end once it actually
        /// reports focus.
        /// </summary>
        private static InputField _caretInput;
        /// <summary>
        /// Maximum catalog entries drawn per redraw. Further matches are only counted.
        /// </summary>
        private const int CatalogShown = 40;
        /// <summary>
        /// Focus state from the previous Update. TextFocused also counts it, so a frame in which an
        /// input has just lost focus still counts as typing.
        /// </summary>
        private static bool _wasFocused;
        /// <summary>
        /// Guards the Harmony patch in Build so it is applied only on the first build.
        /// </summary>
        private static bool _bindsPatched;
        private static readonly string[] SagaTabNames = { "Мастер", "Биомы", "Море", "Охота" };
        /// <summary>
        /// Selected saga section, an index into SagaTabNames. It is not reset when the main tab
        /// changes, so the Sagas tab reopens on the last section.
        /// </summary>
        private static int _sagaTab;

        internal static bool IsOpen => _open;
        /// <summary>
        /// True while the window is open and any of its inputs is focused now or was focused in the
        /// previous frame. While it is true, Update ignores Escape and the hotkey.
        /// </summary>
        internal static bool TextFocused => _open && (_wasFocused || AnyInputFocused());

        /// <summary>
        /// Entries can compare equal to null after their objects are destroyed, hence the null
        /// check before isFocused.
        /// </summary>
        private static bool AnyInputFocused()
        {
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i] != null && Inputs[i].isFocused) return true;
            return false;
        }

        /// <summary>
        /// Returns the id registered for the first focused input, or null when none is focused.
        /// Rebuild uses it to find the same field after the redraw.
        /// </summary>
        private static string FocusedInputId()
        {
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i] != null && Inputs[i].isFocused) return InputIds[i];
            return null;
        }

        // Окно или сообщение о его закрытии в текущем кадре: тот же щелчок не открывает под ним интерфейс мира.
        internal static bool BlocksGame =>
            _open || Time.frameCount == _closedFrame;

        /// <summary>
        /// Call order matters. The forced close runs first, then caret placement, then focus
        /// bookkeeping, then Escape or the hotkey, and the redraw only at the end, so a window
        /// closed this frame is not redrawn.
        /// </summary>
        internal static void Update()
        {
            // Окно закрывается, если игровой интерфейс открылся поверх (консоль, меню, чат): иначе кнопки активны, а ввод уходит игре.
            if (_open && (Player.m_localPlayer == null || ZNet.instance == null || _panel == null || GameUiOpen()))
            {
                Close();
                return;
            }
            // После перерисовки поле ввода снова в фокусе: курсор ставится в конец текста.
            if (_caretInput != null && _caretInput.isFocused)
            {
                // Runs one frame after Rebuild re-activated the field. Without it, activation
                // would leave the caret or selection wherever the field put it, not after the text
                // the player was typing.
                _caretInput.MoveTextEnd(false);
                _caretInput = null;
            }
            // Read before _wasFocused is overwritten, so it still includes the previous frame's
            // focus.
            bool typing = TextFocused;
            _wasFocused = _open && AnyInputFocused();
            if (_open && !typing && (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB")))
            {
                Close();
                return;
            }
            if (!typing && HotkeyDown())
            {
                if (_open) Close();
                else TryOpen();
            }
            // Redraws only while open. A profile arriving while the window is closed is picked up
            // on the next open, because TryOpen sets _dirty.
            if (_open && (_dirty || _shown != ClientSide.Profile)) Rebuild();
        }

        /// <summary>
        /// Returns true only in the frame the main key goes down while every configured modifier is
        /// held. With no modifiers, All returns true. MainKey None disables the hotkey.
        /// </summary>
        private static bool HotkeyDown()
        {
            KeyboardShortcut key = PluginConfig.Hotkey.Value;
            if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey, false)) return false;
            return key.Modifiers.All(m => ZInput.GetKey(m, false));
        }

        /// <summary>
        /// True while any listed game interface is up. TryOpen refuses to open then, and Update
        /// closes an open window when one appears.
        /// </summary>
        private static bool GameUiOpen()
        {
            return Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Menu.IsVisible()
                || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();
        }

        /// <summary>
        /// On success the window is shown, keyboard input to the game is blocked, and a fresh
        /// profile is requested. Until that profile arrives, Rebuild draws from whatever snapshot
        /// ClientSide.Profile holds, or «Загрузка…» if it is null.
        /// </summary>
        private static void TryOpen()
        {
            // Без игрока и при открытых игровых интерфейсах окно не открывается.
            if (Player.m_localPlayer == null || ZNet.instance == null || GameUiOpen()
                || TextInput.IsVisible() || GUIManager.CustomGUIFront == null) return;
            // Without a server connection, only a top-left message is shown and nothing is built.
            if (!ClientSide.Connected)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "«Путь» работает на сервере Elralix.");
                return;
            }
            if (_panel == null) Build();
            // The configured scale is applied on every open. Values outside 0.75–1.75 are clamped,
            // so 2.5 becomes 1.75.
            _panel.transform.localScale = Vector3.one * Mathf.Clamp(PluginConfig.Scale.Value, 0.75f, 1.75f);
            _panel.SetActive(true);
            _open = true;
            _confirm = "";
            _dirty = true;
            // Blocking is paired through _blocked, so opening twice never issues a second
            // BlockInput(true).
            if (!_blocked)
            {
                GUIManager.BlockInput(true);
                _blocked = true;
            }
            ClientSide.Request("profile", "");
        }

        /// <summary>
        /// Every step can run more than once safely: nulls are checked, and BlockInput(false) is
        /// only called if this window blocked input.
        /// </summary>
        private static void Close()
        {
            _open = false;
            _closedFrame = Time.frameCount;
            _confirm = "";
            _wasFocused = false;
            _caretInput = null;
            for (int i = 0; i < Inputs.Count; i++)
                if (Inputs[i] != null && Inputs[i].isFocused) Inputs[i].DeactivateInputField();
            if (_panel != null) _panel.SetActive(false);
            if (_blocked)
            {
                GUIManager.BlockInput(false);
                _blocked = false;
            }
        }

        // Панель Woodpanel, строка вкладок с затенённой выбранной, прокрутка и кнопка закрытия.
        private static void Build()
        {
            // Creates the panel under Jotunn's front GUI canvas and leaves it inactive; TryOpen
            // shows it. Build only runs while _panel is null, so its children are created once.
            GUIManager gui = GUIManager.Instance;
            Vector2 center = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            if (!_bindsPatched)
            {
                _bindsPatched = true;
                PathBindGuard.PatchServerDevcommands(new Harmony("elralix.Path.binds"));
            }
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero, Width, Height, true);
            _panel.name = "LanneRixWindow";
            GameObject header = gui.CreateText("Путь", _panel.transform, top, top, new Vector2(0f, -40f),
                gui.AveriaSerifBold, 34, gui.ValheimOrange, true, Color.black, ViewHeight, 50f, false);
            header.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            TabButtons.Clear();
            // Buttons are centred on the panel: x = (i − (n − 1) / 2) × width. With six tabs of
            // 120, tab 0 sits at −300 and tab 5 at +300, and each button is 112 wide so neighbours
            // keep an 8-unit gap.
            float width = TabRowWidth / TabNames.Count;
            for (int i = 0; i < TabNames.Count; i++)
            {
                // Copies the loop index so each listener selects its own tab rather than the final
                // value of i.
                int tab = i;
                Button button = gui.CreateButton(TabNames[i], _panel.transform, top, top, new Vector2((i - (TabNames.Count - 1) / 2f) * width, -95f), width - 8f, 40f).GetComponent<Button>();
                button.onClick.AddListener(() => SelectTab(tab));
                TabButtons.Add(button);
            }
            // Vertical-only scroll view. Rows are added to its content, whose VerticalLayoutGroup
            // stacks them with 6 units of spacing and 10 of padding.
            GameObject scroll = gui.CreateScrollView(_panel.transform, false, true, 8f, 10f,
                gui.ValheimScrollbarHandleColorBlock, new Color(0f, 0f, 0f, 0.35f), ViewWidth, ViewHeight);
            RectTransform box = (RectTransform)scroll.transform;
            box.anchorMin = center;
            box.anchorMax = center;
            box.anchoredPosition = new Vector2(0f, -25f);
            _scroll = scroll.GetComponentInChildren<ScrollRect>();
            _content = _scroll.content;
            VerticalLayoutGroup layout = _content.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 6f;
            layout.padding = new RectOffset(10, 10, 10, 10);
            // Закрыть внизу крупной плиткой, как в окне данжей.
            Vector2 bottom = new Vector2(0.5f, 0f);
            gui.CreateButton("Закрыть (Esc)", _panel.transform, bottom, bottom, new Vector2(0f, 40f), 220f, 40f)
                .GetComponent<Button>().onClick.AddListener(Close);
            _panel.SetActive(false);
        }

        /// <summary>
        /// Always the last index, so it moves when AddTab inserts a name.
        /// </summary>
        private static int HelpTab => TabNames.Count - 1;

        /// <summary>
        /// Clicking the already selected tab does nothing. Otherwise a pending confirmation is
        /// dropped and the next Update redraws.
        /// </summary>
        private static void SelectTab(int tab)
        {
            if (tab == _tab) return;
            _tab = tab;
            _confirm = "";
            _dirty = true;
            // Новая вкладка начинается с верха: в подложке высотой под один блок списки бывают длиннее.
            if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Clears _dirty first, so a handler that sets it again during drawing is honoured on the
        /// next frame rather than lost.
        /// </summary>
        private static void Rebuild()
        {
            _dirty = false;
            // Поле ввода в фокусе переживает перерисовку: его фокус восстанавливается по id.
            _shown = ClientSide.Profile;
            // The focused id must be read before the lists are cleared, otherwise it could not be
            // matched to the new fields.
            string focused = FocusedInputId();
            Inputs.Clear();
            InputIds.Clear();
            _caretInput = null;
            for (int i = 0; i < TabButtons.Count; i++) TabButtons[i].interactable = i != _tab;
            // Destroy only takes effect at the end of the frame. Deactivating each old row first
            // keeps it out of the layout and out of view while the new rows are added.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                GameObject child = _content.GetChild(i).gameObject;
                child.SetActive(false);
                UnityEngine.Object.Destroy(child);
            }
            ProfileView p = _shown;
            // Help and external tabs come before the profile check, so they draw even while no
            // profile has arrived. Built-in tabs 0–4 need one.
            if (_tab == HelpTab)
            {
                DrawHelp();
            }
            else if (_tab >= ExternalStart)
            {
                ExternalTabs[_tab - ExternalStart]();
            }
            else if (p == null)
            {
                Line("Загрузка…");
            }
            else
            {
                if (_tab == 0) DrawPath(p);
                else if (_tab == 1) DrawCraft(p);
                else if (_tab == 2) DrawSagas(p);
                else if (_tab == 3) DrawRunes(p);
                else DrawOrders(p);
            }
            // Fields are matched by id, not by position, so focus follows the same logical field
            // even if rows above it changed. A field whose id is not drawn again simply loses
            // focus.
            int restore = focused != null ? InputIds.IndexOf(focused) : -1;
            if (restore >= 0)
            {
                Inputs[restore].Select();
                Inputs[restore].ActivateInputField();
                _caretInput = Inputs[restore];
            }
        }

        /// <summary>
        /// Draws each static help section as a header followed by its lines, without using the
        /// profile.
        /// </summary>
        private static void DrawHelp()
        {
            foreach (PathHelp.Section section in PathHelp.Sections)
            {
                Header(section.Title);
                foreach (string line in section.Lines) Line(line);
            }
        }

        /// <summary>
        /// Title options are drawn only when the profile offers some. Each button sends its
        /// option's key as the title code. «Без титула» appears only when a title is set, and sends
        /// an empty code.
        /// </summary>
        private static void DrawPath(ProfileView v)
        {
            Header(v.Name);
            Line("Титул: " + (v.Title == "" ? "нет" : v.Title));
            Line("Слава: " + v.Renown);
            Line(v.Craft == Craft.None
                ? "Ремесло не выбрано — вкладка «Ремесло»."
                : "Ремесло: " + Crafts.Name(v.Craft) + ", " + Ranks.Name(v.Rank));
            if (v.TitleOptions.Count == 0) return;
            Header("Выбрать титул");
            foreach (KeyValuePair<string, string> option in v.TitleOptions)
            {
                string code = option.Key;
                AddButton(option.Value, delegate { ClientSide.Request("title", code); });
            }
            if (v.Title != "") AddButton("Без титула", delegate { ClientSide.Request("title", ""); });
        }

        /// <summary>
        /// Shows the current craft's progress and bonuses, or an invitation to choose one. It then
        /// lists the other enabled crafts with a two-step choose or switch flow, unless a switch
        /// date is still pending.
        /// </summary>
        private static void DrawCraft(ProfileView v)
        {
            if (v.Craft == Craft.None)
            {
                Line("Выберите ремесло. Оно ничего не запрещает: любые вещи делаются как обычно, а изделия своего ремесла со временем выходят лучше и получают ваше клеймо, стопки — лишнюю партию.");
            }
            else
            {
                Header(Crafts.Name(v.Craft) + " — " + Ranks.Name(v.Rank));
                Line("Делает: " + Crafts.Makes(v.Craft) + ".");
                if (!PluginConfig.CraftEnabled(v.Craft)) Line("Ремесло на сервере выключено: опыта и бонусов нет.");
                // A negative NextXp marks the highest rank. Otherwise Xp is shown against NextXp,
                // with a pointer to the saga tab once the threshold is reached.
                string progress = v.NextXp < 0 ? "Опыт: " + v.Xp + " (высший ранг)" : "Опыт: " + v.Xp + " / " + v.NextXp;
                if (v.NextXp >= 0 && v.Xp >= v.NextXp) progress += " — завершите главу саги (вкладка «Саги»)";
                Line(progress);
                if (Crafts.HasItems(v.Craft))
                {
                    Line("Шанс изделия: Добротное " + PathTexts.Num(v.GoodChance) + " %, Отменное " + PathTexts.Num(v.FineChance) + " %");
                    Line("За период: полный опыт за первые " + v.FullCrafts + " одинаковых изделия; улучшений с опытом осталось "
                        + v.UpgradesLeft + "; бонусов за надевание другими — " + v.WornLeft + ".");
                    // The list of item properties depends on the craft: armourers and fletchers
                    // each get three, all other item crafts get four.
                    Line(v.Craft == Craft.Armorer ? "Свойства: Закалка (прочность), Лёгкость (вес), Крепость (броня и блок)."
                        : v.Craft == Craft.Fletcher ? "Свойства: Острота (урон), Закалка (прочность), Лёгкость (вес)."
                        : "Свойства: Острота (урон), Закалка (прочность), Лёгкость (вес), Крепость (броня и блок).");
                }
                if (Crafts.HasStacks(v.Craft))
                {
                    Line("Лишняя партия при создании " + (v.Craft == Craft.Herbalist ? "в котле" : "стрел и болтов") + ": "
                        + PathTexts.Num(v.YieldChance) + " % на каждую партию; с бонусом наград «Выход изготовления» не складывается — действует больший.");
                    Line("Опыт за стопки — уровень рецепта × число партий; за период осталось " + v.StackXpLeft + " из " + v.StackXpPerDay + ".");
                }
                // У травника видно, сколько разных рецептов уже сварено.
                if (v.Craft == Craft.Herbalist) Line("Разных рецептов создано: " + v.Recipes + " (условия глав — вкладка «Саги»).");
                if (v.GrandMaster) DrawMasterpiece(v);
            }
            // While a switch date is set, only that date is shown and no switch buttons are drawn.
            if (v.NextSwitch != "")
            {
                Line("Сменить ремесло можно после " + v.NextSwitch + ".");
                return;
            }
            foreach (Craft c in Crafts.All)
            {
                if (c == v.Craft || !PluginConfig.CraftEnabled(c)) continue;
                string code = Crafts.Code(c);
                // The craft whose code equals _confirm shows a confirmation text with «Да» and
                // «Отмена»; every other craft shows a plain button that arms the confirmation.
                // «Да» sends "choose" with the craft code. Both buttons clear _confirm and redraw.
                if (_confirm == code)
                {
                    Line(v.Craft == Craft.None
                        ? "Стать: " + Crafts.Name(c) + "? Сменить ремесло можно будет через " + PathTexts.Num(v.SwitchDays) + " дн."
                        : "Сменить на: " + Crafts.Name(c) + "? Опыт нынешнего ремесла обнулится, " + v.KeepPercent + " % перейдёт в новое.");
                    AddButton("Да", delegate { ClientSide.Request("choose", code); _confirm = ""; _dirty = true; });
                    AddButton("Отмена", delegate { _confirm = ""; _dirty = true; });
                }
                else
                {
                    Line(Crafts.Name(c) + " — " + Crafts.Makes(c) + ".");
                    AddButton((v.Craft == Craft.None ? "Стать: " : "Сменить на: ") + Crafts.Name(c), delegate { _confirm = code; _dirty = true; });
                }
            }
        }

        /// <summary>
        /// Three exclusive states. A ready masterpiece can be cancelled; a set next date only shows
        /// that date; otherwise a name can be typed and sent. The name is trimmed on send and is
        /// not cleared afterwards.
        /// </summary>
        private static void DrawMasterpiece(ProfileView v)
        {
            Header("Шедевр");
            if (v.MasterpieceReady != "")
            {
                Line("Шедевр готов: «" + v.MasterpieceReady + "» — создайте изделие с трофеем босса его биома.");
                AddButton("Отменить", delegate { ClientSide.Request("masterpiece-cancel", ""); });
                return;
            }
            if (v.MasterpieceNext != "")
            {
                Line("Следующий Шедевр — после " + v.MasterpieceNext + ".");
                return;
            }
            Line("Можно подготовить Шедевр.");
            // Имя переживает перерисовки, отправляется при нажатии.
            AddInput("masterpiece", "Имя Шедевра", _masterpieceName, 24, InputField.ContentType.Standard,
                t => _masterpieceName = t);
            AddButton("Подготовить", delegate { ClientSide.Request("masterpiece", (_masterpieceName ?? "").Trim()); });
        }

        /// <summary>
        /// Dispatches on _sagaTab. Any value other than 1, 2 or 3 falls back to the master saga.
        /// </summary>
        private static void DrawSagas(ProfileView v)
        {
            AddSagaTabs();
            switch (_sagaTab)
            {
                case 1: DrawBiomeSagas(v); break;
                case 2: DrawSeaSaga(v); break;
                case 3: DrawHuntSagas(v); break;
                default: DrawMasterSaga(v); break;
            }
        }

        // Саг слишком много для одной прокрутки: выбор раздела держит полосу короткой.
        private static void AddSagaTabs()
        {
            // The row is a single layout child 40 units high. Its HorizontalLayoutGroup controls
            // and expands child widths, so the computed width only sets the buttons' initial size:
            // (652 − 8 × 3) / 4 = 157.
            Vector2 top = new Vector2(0f, 1f);
            GameObject holder = new GameObject("SagaTabs", typeof(RectTransform));
            holder.transform.SetParent(_content, false);
            RectTransform rect = (RectTransform)holder.transform;
            rect.anchorMin = top;
            rect.anchorMax = top;
            rect.pivot = top;
            rect.sizeDelta = new Vector2(LineWidth, 40f);
            LayoutElement element = holder.AddComponent<LayoutElement>();
            element.minHeight = 40f;
            element.preferredHeight = 40f;
            HorizontalLayoutGroup row = holder.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8f;
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = true;
            row.childControlWidth = true;
            row.childControlHeight = true;
            float width = (LineWidth - 8f * (SagaTabNames.Length - 1)) / SagaTabNames.Length;
            for (int i = 0; i < SagaTabNames.Length; i++)
            {
                int tab = i;
                Button button = GUIManager.Instance.CreateButton(SagaTabNames[i], holder.transform, top, top,
                    Vector2.zero, width, 36f).GetComponent<Button>();
                button.interactable = i != _sagaTab;
                // Changes only the section, not the main tab, then scrolls back to the top for the
                // next redraw.
                button.onClick.AddListener(delegate
                {
                    _sagaTab = tab;
                    _dirty = true;
                    if (_scroll != null) _scroll.verticalNormalizedPosition = 1f;
                });
            }
        }

        /// <summary>
        /// The master saga is only drawn once a craft is chosen. Each chapter lists its conditions
        /// with a green mark when met and a grey one otherwise.
        /// </summary>
        private static void DrawMasterSaga(ProfileView v)
        {
            Header("Сага «Путь мастера»");
            if (v.Craft == Craft.None)
            {
                Line("«Путь мастера» начинается с выбора ремесла.");
                return;
            }
            foreach (ChapterView chapter in v.Saga)
            {
                Header("Глава " + Roman(chapter.Number) + ". «" + chapter.Name + "» — " + (chapter.Done ? "завершена" : "впереди"));
                foreach (Condition c in chapter.Conditions) Line((c.Met ? "<color=#9be07a>[x]</color> " : "<color=#7f7f7f>[x]</color> ") + c.Text);
            }
        }

        private static void DrawBiomeSagas(ProfileView v)
        {
            Header("Саги биомов");
            foreach (BiomeSagaView saga in v.BiomeSagas)
            {
                // Awarded ≥ 2 reads «полная», 1 reads «пройдена», and otherwise the chapter count
                // of Mask over 5 is shown.
                string status = saga.Awarded >= 2 ? "полная"
                    : saga.Awarded == 1 ? "пройдена"
                    : Sagas.ChapterCount(saga.Mask) + "/5";
                // Sagas with an empty mask get one line and no chapter list.
                if (saga.Mask == 0) { Line(Tiers.Biome(saga.Tier) + " — глав нет"); continue; }
                Header(Tiers.Biome(saga.Tier) + " — " + status);
                // Bit i of Mask marks chapter i done. Example: Mask 5 (binary 00101) marks
                // chapters 0 and 2 green and the other three grey.
                for (int i = 0; i < 5; i++)
                    Line(((saga.Mask & (1 << i)) != 0 ? "<color=#9be07a>[x]</color> " : "<color=#7f7f7f>[x]</color> ") + Sagas.ChapterName(i));
            }
        }

        private static void DrawSeaSaga(ProfileView v)
        {
            Header("Морская сага — " + (v.SeaAwarded >= 2 ? "полная" : v.SeaAwarded == 1 ? "пройдена" : Sagas.ChapterCount(v.SeaMask) + "/5"));
            for (int i = 0; i < 5; i++)
            {
                bool done = (v.SeaMask & (1 << i)) != 0;
                // Only chapter 1, while unfinished and with a voyage length set, shows distance in
                // kilometres, formatted in the current culture. Example: SeaMeters 2500 and
                // SeaVoyageMeters 10000 give " (2.5 из 10 км)".
                string progress = i == 1 && !done && v.SeaVoyageMeters > 0
                    ? string.Format(" ({0:0.0} из {1:0.#} км)", v.SeaMeters / 1000d, v.SeaVoyageMeters / 1000d)
                    : "";
                Line((done ? "<color=#9be07a>[x]</color> " : "<color=#7f7f7f>[x]</color> ") + Sea.ChapterName(i) + progress);
            }
            // Rights already taken only get a line. Each open one gets a button that calls
            // ClientSide.Consecrate with its id, copied to a local for the closure.
            foreach (SeaRightView right in v.SeaRights)
            {
                if (right.Taken) { Line("Корабль «" + right.Name + "» (" + right.Prefab + ") освящён."); continue; }
                Line("Право: «" + right.Name + "» — встаньте на палубу своего " + right.Prefab + ".");
                string id = right.Id;
                AddButton("Освятить: " + right.Name, delegate { ClientSide.Consecrate(id); });
            }
        }

        private static void DrawHuntSagas(ProfileView v)
        {
            // A current hunt is shown only when HuntKind is set and Quarry.ByKey resolves it.
            // Otherwise the header says nobody is up.
            QuarryKind now = v.HuntKind != "" ? Quarry.ByKey(v.HuntKind) : null;
            Header(now != null
                ? "Охота: «" + v.HuntName + "» " + now.Where + ", осталось " + v.HuntMinutes + " мин"
                : "Охота: сейчас никого; главари появляются по очереди");
            Line("Время от времени сервер поднимает именного главаря с меткой на карте: он идёт в счёт за нескольких, а ударившим его — награда.");
            // A null threshold array is treated as empty. Then no next-title text and no title
            // rows are drawn.
            int[] thresholds = v.HuntThresholds ?? new int[0];
            foreach (QuarryKind kind in Quarry.Kinds)
            {
                // Kills and awarded titles are read from per-kind arrays at kind.Index.
                int kills = v.QuarryKills[kind.Index];
                int awarded = v.QuarryAwarded[kind.Index];
                Header("Сага «" + kind.SagaName + "» — " + (awarded > 0 ? kind.Title(awarded) : "титула нет"));
                int next = Quarry.NextThreshold(kills, thresholds);
                // Shows the next threshold when NextThreshold returns a positive value, «высшая
                // ступень» when thresholds exist but none is left, and nothing more when there are
                // no thresholds.
                Line("В счёт: " + kind.Count(kills) + (next > 0 ? ", следующий титул — при " + next : thresholds.Length == 0 ? "" : ", высшая ступень"));
                // До четырёх титулов саги, каждый со своей ступенью.
                for (int i = 1; i <= 4 && i <= thresholds.Length; i++)
                    Line((awarded >= i ? "<color=#9be07a>[x]</color> " : "<color=#7f7f7f>[x]</color> ") + kind.Count(thresholds[i - 1]) + " — " + kind.Title(i));
            }
            Line("В счёт идёт каждый, кого вы ударили; Костепасть — за двух змеев.");
        }

        /// <summary>
        /// Lists every rune with its effect, its plain and strengthened values, and its status.
        /// When the server disables runes, the rest of the tab is skipped.
        /// </summary>
        private static void DrawRunes(ProfileView v)
        {
            Header("Руны судьбы");
            if (!v.RunesOn)
            {
                Line("Руны судьбы на сервере выключены.");
                return;
            }
            // Counted once before the loop, so the free-slot check below uses the count from this
            // snapshot, not from clicks made since.
            int active = v.RuneList.Count(r => r.Active);
            Line("Активно: " + active + " из " + v.RuneSlots);
            float swapHours = PluginConfig.RuneSwapHours.Value;
            // Order of messages: a remaining wait comes first, then the configured swap interval,
            // and only with neither is free swapping announced.
            Line(v.RuneWaitHours > 0
                ? "Снять руну можно через " + v.RuneWaitHours + " ч."
                : swapHours > 0f
                    ? "Поставить руну в свободное место можно в любой момент; снять или заменить — не чаще раза в " + PathTexts.Num(swapHours) + " ч."
                    : "Поставить, снять или заменить руну можно в любой момент.");
            foreach (RuneView r in v.RuneList)
            {
                RuneDef d = r.Def;
                // Runes whose definition is missing are skipped entirely.
                if (d == null) continue;
                Header("«" + d.Name + "» — " + Runes.Source(d));
                if (!r.Enabled) Line("Выключена на сервере.");
                else Line(r.Keeper ? Runes.Effect(d, r.Value, true) + " (усиленная)"
                    : (Runes.Effect(d, r.Value, false) + "; усиленная: " + Runes.Effect(d, r.KeeperValue, true)));
                // Closed runes show their unlock condition. Open runes that are not yet
                // strengthened also show the condition that strengthens them.
                string status = r.Open
                    ? r.Active ? (r.Effective ? "<color=#9be07a>Активна</color>" : "<color=#e8c070>Активна, но не действует</color>") : "Открыта"
                    : "<color=#7f7f7f>Закрыта</color>: " + r.Condition;
                if (r.Open && !r.Keeper) status += ". Усилится: " + r.Condition;
                Line(status);
                string code = r.Code;
                // Active runes get «Снять». Others get «Поставить» only when open, enabled on the
                // server, and a slot is free.
                if (r.Active) AddButton("Снять", delegate { ClientSide.Request("rune-off", code); });
                else if (r.Open && r.Enabled && active < v.RuneSlots) AddButton("Поставить", delegate { ClientSide.Request("rune-on", code); });
            }
        }

        /// <summary>
        /// Draws orders addressed to the player's craft, then the player's own orders, then the
        /// new-order form when orders are enabled. Every action is a server request keyed by the
        /// order id in invariant digits.
        /// </summary>
        private static void DrawOrders(ProfileView v)
        {
            Header("Заказы мастерам");
            Line(v.OrdersOn
                ? "Заказ выполнен, когда заказчик надевает изделие нужного мастера, созданное после заказа: плата из залога уходит мастеру. Невзятый заказ можно отменить; через " + PathTexts.Num(PluginConfig.OrderDays.Value) + " дн. заказ сгорает. Монеты возвращаются в сумку."
                : "Новые заказы мастерам на сервере выключены. Открытые заказы по-прежнему выполняются, отменяются и сгорают с возвратом монет.");
            if (Crafts.HasItems(v.Craft))
            {
                Header("Заказы для вас");
                bool any = false;
                foreach (OrderView o in v.Orders)
                {
                    // Because && binds tighter than ||, a "forme" order is skipped only when
                    // orders are off and it is not taken by this player; its own taken orders stay
                    // visible.
                    if (o.Role != "forme" || !v.OrdersOn && !o.TakenByMe) continue;
                    any = true;
                    Line(OrderLine(o, true));
                    string idText = o.Id.ToString(CultureInfo.InvariantCulture);
                    // A taken order can be dropped. An open one can be taken. Orders in other
                    // states get no button.
                    if (o.TakenByMe) AddButton("Отказаться", delegate { ClientSide.Request("order-drop", idText); });
                    else if (o.State == "open") AddButton("Взять", delegate { ClientSide.Request("order-take", idText); });
                }
                if (!any) Line("Открытых заказов для ремесла «" + Crafts.Name(v.Craft) + "» нет.");
            }
            Header("Мои заказы");
            bool mine = false;
            foreach (OrderView o in v.Orders)
            {
                if (o.Role != "mine") continue;
                mine = true;
                Line(OrderLine(o, false));
                string idText = o.Id.ToString(CultureInfo.InvariantCulture);
                // Cancel is offered for open orders, and for unpaid ones only while
                // ClientSide.HasBill reports none for that id.
                if ((o.State == "unpaid" && !ClientSide.HasBill(o.Id)) || o.State == "open")
                    AddButton("Отменить", delegate { ClientSide.Request("order-cancel", idText); });
            }
            if (!mine) Line("Заказов нет.");
            if (v.OrdersOn) DrawNewOrder();
        }

        /// <summary>
        /// Builds one order description. forMaster adds the customer and whether the order names a
        /// master, otherwise the named master. A state suffix follows, and unknown states end with
        /// a plain full stop.
        /// </summary>
        private static string OrderLine(OrderView o, bool forMaster)
        {
            string line = "№" + o.Id + " «" + OrderCatalog.NameOf(o.Prefab) + "» (" + Tiers.Biome(o.Tier)
                + "), не хуже: " + Grades.Name(o.MinGrade) + " — " + o.Coins + " монет";
            if (forMaster) line += ", заказчик " + o.Customer + (o.Master != "" ? " (адресован вам)" : "");
            else if (o.Master != "") line += ", мастер " + o.Master;
            switch (o.State)
            {
                case "unpaid": return line + ". Ждёт оплаты.";
                case "open": return line + ". Открыт до " + o.When + ".";
                case "taken": return line + (o.TakenByMe ? ". Ваш до " : ". Взят мастером " + o.TakenBy + " до ") + o.When + ".";
                case "done": return line + ". <color=#9be07a>Выполнен</color> мастером " + o.DoneBy + " " + o.When + ".";
                case "cancelled": return line + ". Отменён " + o.When + ".";
                case "expired": return line + ". Сгорел " + o.When + ".";
                case "unpaid-expired": return line + ". Оплата не пришла " + o.When + (o.Role == "mine" ? " — если монеты списаны, они вернутся." : ".");
                default: return line + ".";
            }
        }

        /// <summary>
        /// Parses the typed fee in invariant culture after trimming. Empty, non-numeric or
        /// overflowing text gives 0, so "  150 " gives 150 and "abc" gives 0.
        /// </summary>
        private static int OrderCoins()
        {
            return int.TryParse((_orderCoins ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
        }

        private static void DrawNewOrder()
        {
            Header("Новый заказ");
            int min = PluginConfig.OrderMinCoins.Value;
            // max is never below min. With min 50 and a configured max of 20, both bounds are 50.
            int max = Math.Max(min, PluginConfig.OrderMaxCoins.Value);
            Line("Монет в сумке: " + ClientSide.CoinsInBag() + ". Плата — от " + min + " до " + max + " монет, при заказе она уходит в залог.");
            OrderCatalog.Entry chosen = OrderCatalog.Find(_orderPrefab);
            Line(chosen == null ? "Изделие: выберите в списке ниже."
                : "Изделие: «" + chosen.Name + "» — " + Tiers.Biome(chosen.Tier) + ", " + Crafts.Name(chosen.Craft) + ".");
            Line("Качество не хуже:");
            // Grades 0–2 are cast straight to Grade, and the current one is marked with [x].
            for (int g = 0; g <= 2; g++)
            {
                Grade grade = (Grade)g;
                AddButton((grade == _orderGrade ? "[x] " : "") + Grades.Name(grade), delegate { _orderGrade = grade; _confirm = ""; _dirty = true; });
            }
            // Typing in these fields cancels a pending "order" confirmation and only then redraws,
            // so ordinary keystrokes do not rebuild the tab.
            AddInput("order-coins", "Плата, монет", _orderCoins, 6, InputField.ContentType.IntegerNumber,
                t => { _orderCoins = t; if (_confirm == "order") { _confirm = ""; _dirty = true; } });
            AddInput("order-master", "Мастер (имя, по желанию)", _orderMaster, 24, InputField.ContentType.Standard,
                t => { _orderMaster = t; if (_confirm == "order") { _confirm = ""; _dirty = true; } });
            // The confirmation is shown only while the chosen prefab still resolves. Otherwise the
            // plain «Заказать» button returns.
            if (_confirm == "order" && chosen != null)
            {
                Line("Заказать «" + chosen.Name + "» не хуже «" + Grades.Name(_orderGrade) + "» за " + OrderCoins() + " монет"
                    + ((_orderMaster ?? "").Trim() != "" ? " у мастера " + _orderMaster.Trim() : "") + "? Монеты уйдут из сумки в залог.");
                string prefab = chosen.Prefab;
                // «Да» reads fee, grade and master again at click time. It clears only the chosen
                // item, leaving fee and master for the next order.
                AddButton("Да", delegate { ClientSide.Request("order-new", MasterOrders.NewArg(prefab, _orderGrade, OrderCoins(), _orderMaster)); _confirm = ""; _orderPrefab = ""; _dirty = true; });
                AddButton("Отмена", delegate { _confirm = ""; _dirty = true; });
            }
            else
            {
                AddButton("Заказать", delegate
                {
                    int coins = OrderCoins();
                    // Checks run in order: item, fee range, coins in the bag. Example with min 10
                    // and max 500: a fee of 600 is rejected with the range message before the bag
                    // is checked.
                    string wrong = OrderCatalog.Find(_orderPrefab) == null ? "Выберите изделие в списке."
                        : (coins < min || coins > max) ? "Плата — от " + min + " до " + max + " монет."
                        : ClientSide.CoinsInBag() < coins ? "В сумке меньше " + coins + " монет." : null;
                    if (wrong != null) { ClientSide.Notify(wrong); return; }
                    _confirm = "order";
                    _dirty = true;
                });
            }
            Header("Изделия");
            // Every keystroke redraws, so the catalog filters live. Focus returns to this field
            // through its "order-search" id.
            AddInput("order-search", "Поиск по названию", _orderSearch, 32, InputField.ContentType.Standard,
                t => { _orderSearch = t; _dirty = true; });
            DrawCatalog();
        }

        // Показано не всё: весь список в подложку не уместится, поиск сузит до нужных.
        private static void DrawCatalog()
        {
            // Matching is a case-insensitive substring test against each entry's lowercase name.
            // An empty search matches every entry.
            string needle = (_orderSearch ?? "").Trim().ToLowerInvariant();
            List<OrderCatalog.Entry> all = OrderCatalog.All;
            int shown = 0;
            int matched = 0;
            int tier = 0;
            foreach (OrderCatalog.Entry entry in all)
            {
                if (needle != "" && !entry.Lower.Contains(needle)) continue;
                matched++;
                // Matches beyond the limit are still counted for the summary line. Example: 55
                // matches draw 40 buttons and then «Показано 40 из 55».
                if (shown >= CatalogShown) continue;
                // A biome header is drawn whenever the tier differs from the previous shown entry.
                // It starts at 0, so entries of tier 0 get no header.
                if (entry.Tier != tier) { tier = entry.Tier; Header(Tiers.Biome(tier)); }
                shown++;
                string prefab = entry.Prefab;
                AddItemButton((prefab == _orderPrefab ? "[x] " : "") + entry.Name + " · " + Crafts.Name(entry.Craft),
                    entry.Icon, delegate { _orderPrefab = prefab; _confirm = ""; _dirty = true; });
            }
            if (matched == 0) { Line(all.Count == 0 ? "Список изделий ещё не готов." : "Ничего не найдено."); return; }
            if (matched > shown) Line("Показано " + shown + " из " + matched + " — уточните поиск.");
        }

        /// <summary>
        /// Full-width item button, 632 wide, fixed at 38 high through its LayoutElement. An
        /// optional icon is drawn inside it.
        /// </summary>
        private static void AddItemButton(string text, Sprite icon, Action onClick)
        {
            Vector2 top = new Vector2(0f, 1f);
            GameObject button = GUIManager.Instance.CreateButton(text, _content, top, top, Vector2.zero, LineWidth - 20f, 38f);
            LayoutElement height = button.AddComponent<LayoutElement>();
            height.minHeight = 38f;
            height.preferredHeight = 38f;
            button.GetComponent<Button>().onClick.AddListener(() => onClick());
            if (icon == null) return;
            // Значок у левого края кнопки.
            GameObject sprite = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            sprite.transform.SetParent(button.transform, false);
            RectTransform rect = (RectTransform)sprite.transform;
            rect.anchorMin = new Vector2(0f, 0.5f);
            rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(8f, 0f);
            rect.sizeDelta = new Vector2(30f, 30f);
            Image image = sprite.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            // The icon ignores raycasts, so clicks on it still reach the button.
            image.raycastTarget = false;
        }

        /// <summary>
        /// Only 1–3 are written as numerals; other numbers use their plain decimal form.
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

        // Текст для вкладок извне: тот же размер и цвета, что у своих строк.
        internal static void Header(string text) =>
            AddText(text, true, GUIManager.Instance.ValheimOrange);
        /// <summary>
        /// Body lines use beige and the base size. Headers above use orange and the base size plus
        /// 4.
        /// </summary>
        internal static void Line(string text) =>
            AddText(text, false, GUIManager.Instance.ValheimBeige);

        // Кегль по умолчанию совпадает с текстом окна рецепта.
        private static int TextSize()
        {
            // A configured size of 0 or less follows the recipe description's size, rounded, or 16
            // if the inventory GUI is missing. Other values are clamped to 10–40, so 50 gives 40.
            TMP_Text reference = InventoryGui.instance != null ? InventoryGui.instance.m_recipeDecription : null;
            int configured = PluginConfig.FontSize.Value;
            if (configured <= 0) return reference != null ? Mathf.RoundToInt(reference.fontSize) : 16;
            return Mathf.Clamp(configured, 10, 40);
        }

        // Шрифт и начертание — как у окна рецепта; без него — шрифты Jotunn.
        private static void AddText(string text, bool header, Color color)
        {
            // Headers copy the recipe name style and lines the recipe description style. Without
            // the inventory GUI, a Jotunn Text with Averia fonts is used instead.
            TMP_Text reference = InventoryGui.instance == null ? null
                : (header ? InventoryGui.instance.m_recipeName : InventoryGui.instance.m_recipeDecription);
            // The row rect is size + 8 high and LineWidth wide. Rich text is on in both branches,
            // so colour tags in the Draw methods render.
            int size = TextSize() + (header ? 4 : 0);
            Vector2 top = new Vector2(0f, 1f);
            if (reference == null)
            {
                GameObject fallback = GUIManager.Instance.CreateText(text, _content, top, top, Vector2.zero,
                    header ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                    size, color, true, Color.black, LineWidth, size + 8f, false);
                Text label = fallback.GetComponent<Text>();
                label.horizontalOverflow = HorizontalWrapMode.Wrap;
                label.verticalOverflow = VerticalWrapMode.Overflow;
                label.supportRichText = true;
                return;
            }
            GameObject holder = new GameObject("Line", typeof(RectTransform));
            holder.transform.SetParent(_content, false);
            RectTransform rect = (RectTransform)holder.transform;
            rect.anchorMin = top;
            rect.anchorMax = top;
            rect.pivot = top;
            rect.sizeDelta = new Vector2(LineWidth, size + 8f);
            TextMeshProUGUI line = holder.AddComponent<TextMeshProUGUI>();
            line.font = reference.font;
            line.fontSharedMaterial = reference.fontSharedMaterial;
            line.fontStyle = reference.fontStyle;
            line.fontSize = size;
            line.color = color;
            line.richText = true;
            line.textWrappingMode = TextWrappingModes.Normal;
            line.overflowMode = TextOverflowModes.Overflow;
            line.alignment = TextAlignmentOptions.TopLeft;
            // Lines ignore raycasts so they never catch clicks meant for the scroll view.
            line.raycastTarget = false;
            line.text = text;
        }

        /// <summary>
        /// Creates a 320 × 38 field and registers it under id for focus restoration after a redraw.
        /// The caller keeps the value through changed, since the field is destroyed on the next
        /// Rebuild.
        /// </summary>
        private static void AddInput(string id, string placeholder, string text, int limit, InputField.ContentType type, Action<string> changed)
        {
            Vector2 top = new Vector2(0f, 1f);
            GameObject box = GUIManager.Instance.CreateInputField(_content, top, top, Vector2.zero, type,
                placeholder, TextSize(), 320f, 38f);
            LayoutElement height = box.AddComponent<LayoutElement>();
            height.minHeight = 38f;
            height.preferredHeight = 38f;
            InputField field = box.GetComponent<InputField>();
            field.characterLimit = limit;
            // The text is set before the listener is attached, so restoring it does not call
            // changed.
            field.text = text ?? "";
            field.onValueChanged.AddListener(v => changed(v));
            Inputs.Add(field);
            InputIds.Add(id);
        }

        /// <summary>
        /// Adds a 320 × 38 button as the next row. It is also used by externally added tabs.
        /// </summary>
        internal static void AddButton(string text, Action onClick)
        {
            Vector2 top = new Vector2(0f, 1f);
            GameObject button = GUIManager.Instance.CreateButton(text, _content, top, top, Vector2.zero, 320f, 38f);
            LayoutElement height = button.AddComponent<LayoutElement>();
            height.minHeight = 38f;
            height.preferredHeight = 38f;
            button.GetComponent<Button>().onClick.AddListener(() => onClick());
        }
    }
}
