/*
 * Edits one pad's settings in a modal IMGUI window. Open copies the pad's values into private
 * fields through Begin, then pauses the game, frees the cursor and may disable the keyboard
 * device. Each OnGUI call draws either the field form or the icon picker, depending on _picker.
 * Saving goes through Apply, which checks the pair name, writes the values back with ApplyEdit and
 * refreshes the paired plate. Close then restores the time scale, the cursor and the keyboard.
 * While the window is open, LateUpdate and the three Harmony prefixes keep the local player and
 * the camera from reacting to input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace MovingPlatform
{
    /// <summary>
    /// 底座编辑窗口：编辑配对名、步高、朝向以及贴图和文字的展示。
    /// 编辑期间禁用本地角色输入并暂停游戏，关闭后恢复。
    /// </summary>
    internal class PadEditPanel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently woken panel is the one that the static Open and
        /// IsOpen act on.
        /// </summary>
        internal static PadEditPanel Instance { get; private set; }
        internal static bool IsOpen => Instance != null && Instance._open;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Does nothing until a panel has woken, or when pad is null; clearing _picker after Begin
        /// makes every open start on the field form.
        /// </summary>
        internal static void Open(PadBehaviour pad)
        {
            if (Instance == null || pad == null) return;
            Instance.Begin(pad);
            Instance._picker = false;
        }

        private void Begin(PadBehaviour pad)
        {
            _pad = pad;
            _name = pad.GetPairName();
            _nameError = string.Empty;
            _step = pad.GetStep();
            _direction = pad.Direction;

            _iconName = pad.GetIconName();
            _plateText = pad.GetPlateText();

            var hasGameIcon = MovingPlatformPlugin.FindGameIcon(_iconName) != null;
            var hasText = !string.IsNullOrEmpty(_plateText);
            // 未设置位置时按有无贴图/文字取默认展示位置
            var iconX = pad.GetIconX();
            var iconZ = pad.GetIconZ();
            var textX = pad.GetTextX();
            var textZ = pad.GetTextZ();
            var textSize = pad.GetTextSize();
            _iconX = float.IsNaN(iconX) ? 0f : iconX;
            // Example: a pad with plate text but no icon and unset positions gets icon z -0.2 and
            // text z 0.
            _iconZ = float.IsNaN(iconZ) ? (hasText ? -0.2f : 0f) : iconZ;
            _textX = float.IsNaN(textX) ? 0f : textX;
            _textZ = float.IsNaN(textZ) ? (hasGameIcon ? 0.3f : 0f) : textZ;
            _textSize = float.IsNaN(textSize) ? 0.04f : textSize;
            _textColorHex = pad.GetTextColorHex();
            if (string.IsNullOrEmpty(_textColorHex)) _textColorHex = "FFFFFF";

            _open = true;
            _focusRequested = false;
            _scroll = Vector2.zero;

            // 暂停游戏，记下原先的 timeScale 以便关闭时恢复
            if (Time.timeScale > 0.01f) _previousTimeScale = Time.timeScale;
            // The guard above means reopening while already paused keeps the earlier saved scale
            // instead of storing zero.
            Time.timeScale = 0f;

            // The cursor is freed so the IMGUI controls can be clicked; Close locks and hides it
            // again.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            // 隔离启用时此处禁用键盘：其他 mod 的快捷键读不到，本界面照常打字
            if (MovingPlatformPlugin.BlockOtherModKeys == null ||
                MovingPlatformPlugin.BlockOtherModKeys.Value)
            {
                // A null config entry also blocks. The device reference is kept so ReleaseKeyboard
                // re-enables exactly this keyboard.
                _blockedKeyboard = UnityEngine.InputSystem.Keyboard.current;
                if (_blockedKeyboard != null)
                    UnityEngine.InputSystem.InputSystem.DisableDevice(_blockedKeyboard, false);
            }
        }

        /// <summary>
        /// The early return makes a second call do nothing, so OnDisable, Apply, Cancel and Escape
        /// can each call it. A saved scale near zero falls back to 1.
        /// </summary>
        private void Close()
        {
            if (!_open) return;
            _open = false;
            _picker = false;
            _pad = null;
            ReleaseKeyboard();

            Time.timeScale = _previousTimeScale > 0.01f ? _previousTimeScale : 1f;
            Cursor.visible = false;
            Cursor.lockState = CursorLockMode.Locked;
        }

        /// <summary>
        /// A rejected name sets _nameError and returns before Close, so the form stays open with
        /// the message shown. When _pad is null, nothing is written and the panel just closes.
        /// </summary>
        private void Apply()
        {
            if (_pad != null)
            {
                var name = (_name ?? string.Empty).Trim();
                // 配对名最多两块底座共用：可以留空（无配对，不显示编号），不能第三块抢一个名字，
                // 否则两端的平台会静默错配
                if (!string.IsNullOrEmpty(name) && PadBehaviour.CountPairName(name, _pad) >= 2)
                {
                    _nameError = Lang.T("err_pair_max");
                    return;
                }
                var hasGameIcon = MovingPlatformPlugin.FindGameIcon(_iconName) != null;
                var hasText = !string.IsNullOrEmpty(_plateText);
                // 位置为 0 时按有无文字/贴图套默认位置（贴图和文字上下分开）
                var iconZ = Mathf.Abs(_iconZ) < 0.0001f ? (hasText ? -0.2f : 0f) : _iconZ;
                var textZ = Mathf.Abs(_textZ) < 0.0001f ? (hasGameIcon ? 0.3f : 0f) : _textZ;

                _pad.ApplyEdit(name, _step, _iconName, _plateText, _direction,
                    _iconX, iconZ, _textX, textZ,
                    _textSize, _textColorHex);
                // 配对的圆平台也显示图标，这里改完一起刷新
                var plate = PadRegistry.GetPlateForPad(_pad);
                if (plate != null) plate.RefreshIcon();
            }
            Close();
        }

        /// <summary>
        /// The null check makes this idempotent; Close and OnDestroy both call it.
        /// </summary>
        private void ReleaseKeyboard()
        {
            if (_blockedKeyboard == null) return;
            UnityEngine.InputSystem.InputSystem.EnableDevice(_blockedKeyboard);
            _blockedKeyboard = null;
        }

        /// <summary>
        /// Closing here keeps a disabled panel from leaving the game paused and the keyboard off.
        /// </summary>
        private void OnDisable()
        {
            if (_open) Close();
        }

        private void OnDestroy()
        {
            ReleaseKeyboard();
            // This only unpauses to 1 and does not restore _previousTimeScale or the cursor state.
            if (Time.timeScale <= 0.01f) Time.timeScale = 1f;
        }

        /// <summary>
        /// Runs after Update, so each frame it overwrites whatever controls the player received
        /// earlier in that frame, but only while open and while a local player exists.
        /// </summary>
        private void LateUpdate()
        {
            if (!_open) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            // 编辑期间清空本地角色的操作输入
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        }

        // ---------------------------------------------------------------- OnGUI

        private void OnGUI()
        {
            if (!_open) return;
            // Covers a pad destroyed while the panel is open; Unity's null check then closes the
            // panel.
            if (_pad == null) { Close(); return; }
            // 面板打开期间保持暂停（timeScale 已被其他代码改回时再压回 0）
            if (Time.timeScale > 0.01f) Time.timeScale = 0f;

            // Styles are built here because GUI.skin can only be read inside OnGUI.
            EnsureStyles();
            if (_picker) DrawPicker();
            else DrawFields();
        }

        /// <summary>
        /// The form is a fixed 680×1000 rectangle centred on screen. y accumulates downward by each
        /// row's height plus a gap. The error row adds 28 only when there is an error, which shifts
        /// every later row down.
        /// </summary>
        private void DrawFields()
        {
            var panel = new Rect((Screen.width - PanelWidth) * 0.5f,
                                 (Screen.height - PanelHeight) * 0.5f,
                                 PanelWidth, PanelHeight);
            DrawBackground(panel);

            const float pad = 24f;
            var x = panel.x + pad;
            var w = panel.width - pad * 2f;
            var y = panel.y + 16f;

            GUI.Label(new Rect(x, y, w, 36f), Lang.T("panel_title"), _titleStyle);
            y += 48f;

            GUI.Label(new Rect(x, y, w, 34f), Lang.T("label_pair_name"), _labelStyle);
            y += 38f;
            // Naming the next control lets the one-time FocusControl below target this field;
            // input is capped at 24 characters.
            GUI.SetNextControlName("mp_name");
            var newName = GUI.TextField(new Rect(x, y, w, 42f), _name ?? string.Empty, 24, _fieldStyle);
            // Any edit clears the previous error, so the message disappears as soon as the name
            // changes.
            if (newName != _name) { _name = newName; _nameError = string.Empty; }
            y += 46f;

            if (!string.IsNullOrEmpty(_nameError))
            {
                GUI.Label(new Rect(x, y, w, 24f), _nameError, _errorStyle);
                y += 28f;
            }
            y += 12f;

            GUI.Label(new Rect(x, y, 150f, 34f), Lang.T("label_direction"), _labelStyle);
            // The selected direction is drawn with the custom style and the other one with the
            // default skin, which shows which direction is active.
            if (GUI.Button(new Rect(x + 120f, y, 130f, 38f), Lang.T("dir_up"),
                _direction > 0 ? _buttonStyle : GUI.skin.button)) _direction = 1;
            if (GUI.Button(new Rect(x + 258f, y, 130f, 38f), Lang.T("dir_down"),
                _direction < 0 ? _buttonStyle : GUI.skin.button)) _direction = -1;
            y += 52f;

            GUI.Label(new Rect(x, y, w, 34f), Lang.T("label_height", _step.ToString("0.#", CultureInfo.InvariantCulture)), _labelStyle);
            y += 38f;
            var sliderW = w - 110f;
            // The slider spans 0 to 3, and each button moves the value 0.5. Every result passes
            // through ClampStep before it is stored.
            _step = PadBehaviour.ClampStep(GUI.HorizontalSlider(new Rect(x, y + 8f, sliderW, 24f), _step, 0f, 3f, _sliderStyle, _thumbStyle));
            if (GUI.Button(new Rect(x + sliderW + 12f, y, 44f, 42f), "-", _buttonStyle)) _step = PadBehaviour.ClampStep(_step - 0.5f);
            if (GUI.Button(new Rect(x + sliderW + 62f, y, 44f, 42f), "+", _buttonStyle)) _step = PadBehaviour.ClampStep(_step + 0.5f);
            y += 58f;

            GUI.Label(new Rect(x, y + 10f, 150f, 34f), Lang.T("label_icon"), _labelStyle);
            var preview = new Rect(x + 120f, y, 56f, 56f);
            // The button has no content and the sprite is drawn after it, so the icon appears on
            // top. A click opens the picker on the first tab with the scroll position reset.
            if (GUI.Button(preview, GUIContent.none))
            {
                _picker = true;
                _pickerTab = 0;
                _scroll = Vector2.zero;
            }
            DrawSprite(preview, ResolveIconSprite(_iconName));
            if (GUI.Button(new Rect(x + 184f, y, 90f, 34f), Lang.T("btn_clear"), _buttonStyle)) _iconName = string.Empty;
            y += 68f;

            GUI.Label(new Rect(x, y, w, 30f), Lang.T("label_icon_x", _iconX.ToString("0.00", CultureInfo.InvariantCulture)), _labelStyle);
            // Round2 runs on every frame's slider value, so a drag to 0.347 is stored as 0.35.
            _iconX = Round2(GUI.HorizontalSlider(new Rect(x, y + 32f, w, 20f), _iconX, -0.8f, 0.8f, _sliderStyle, _thumbStyle));
            y += 56f;
            GUI.Label(new Rect(x, y, w, 30f), Lang.T("label_icon_z", _iconZ.ToString("0.00", CultureInfo.InvariantCulture)), _labelStyle);
            _iconZ = Round2(GUI.HorizontalSlider(new Rect(x, y + 32f, w, 20f), _iconZ, -0.8f, 0.8f, _sliderStyle, _thumbStyle));
            y += 56f;

            GUI.Label(new Rect(x, y, w, 34f), Lang.T("label_plate_text"), _labelStyle);
            y += 38f;
            _plateText = GUI.TextField(new Rect(x, y, w, 42f), _plateText ?? string.Empty, 40, _fieldStyle);
            y += 58f;

            GUI.Label(new Rect(x, y, w, 30f), Lang.T("label_text_x", _textX.ToString("0.00", CultureInfo.InvariantCulture)), _labelStyle);
            _textX = Round2(GUI.HorizontalSlider(new Rect(x, y + 32f, w, 20f), _textX, -0.8f, 0.8f, _sliderStyle, _thumbStyle));
            y += 56f;
            GUI.Label(new Rect(x, y, w, 30f), Lang.T("label_text_z", _textZ.ToString("0.00", CultureInfo.InvariantCulture)), _labelStyle);
            _textZ = Round2(GUI.HorizontalSlider(new Rect(x, y + 32f, w, 20f), _textZ, -0.8f, 0.8f, _sliderStyle, _thumbStyle));
            y += 56f;
            GUI.Label(new Rect(x, y, w, 30f), Lang.T("label_text_size", _textSize.ToString("0.00", CultureInfo.InvariantCulture)), _labelStyle);
            // The text size range is 0.02 to 0.1, starting from the 0.04 default when unset.
            _textSize = Round2(GUI.HorizontalSlider(new Rect(x, y + 32f, w, 20f), _textSize, 0.02f, 0.1f, _sliderStyle, _thumbStyle));
            y += 58f;

            GUI.Label(new Rect(x, y, 200f, 30f), Lang.T("label_text_color"), _labelStyle);
            // Up to 8 characters are allowed here. The value is not checked and is passed to
            // ApplyEdit as typed.
            _textColorHex = GUI.TextField(new Rect(x + 200f, y, 180f, 34f), _textColorHex ?? "FFFFFF", 8, _fieldStyle);
            y += 44f;
            y += 16f;

            float btnW = (w - 12f) * 0.5f;
            // In this else-if chain, a Save or Cancel click skips focusing and key handling for
            // that event. Begin resets _focusRequested, so the name field is focused once per
            // opening.
            if (GUI.Button(new Rect(x, y, btnW, 46f), Lang.T("btn_save"), _buttonStyle)) Apply();
            else if (GUI.Button(new Rect(x + btnW + 12f, y, btnW, 46f), Lang.T("btn_cancel"), _buttonStyle)) Close();
            else
            {
                // 只在首次打开时聚焦配对名输入框
                if (!_focusRequested)
                {
                    _focusRequested = true;
                    GUI.FocusControl("mp_name");
                }
                HandleKeys(false);
            }
        }

        /// <summary>
        /// Example: 0.126 × 100 = 12.6, which rounds to 13 and becomes 0.13.
        /// </summary>
        private static float Round2(float value) => Mathf.Round(value * 100f) / 100f;

        /// <summary>
        /// The picker is a 780×600 rectangle with a back button, a row of tabs and a scrolling grid
        /// of 7 columns of 100-pixel cells. Choosing a cell stores the item's object name in
        /// _iconName and returns to the form.
        /// </summary>
        private void DrawPicker()
        {
            var panel = new Rect((Screen.width - PickerWidth) * 0.5f,
                                 (Screen.height - PickerHeight) * 0.5f,
                                 PickerWidth, PickerHeight);
            DrawBackground(panel);

            const float pad = 20f;
            var x = panel.x + pad;
            var w = panel.width - pad * 2f;
            var y = panel.y + 12f;

            GUI.Label(new Rect(x, y, w - 120f, 42f), Lang.T("picker_title"), _titleStyle);
            if (GUI.Button(new Rect(x + w - 110f, y, 110f, 34f), Lang.T("btn_back"), _buttonStyle))
            {
                // Back returns to the form and leaves _iconName unchanged.
                _picker = false;
                return;
            }
            y += 52f;

            // 分类页签（物品按 ItemType 分流到子列表）
            {
                var tabs = PickerTabs;
                float tabGap = 8f;
                // Example: with w = 740, five tabs and 8-pixel gaps, each tab is (740 − 32) / 5 =
                // 141.6 pixels wide.
                float tabW = (w - tabGap * (tabs.Length - 1)) / tabs.Length;
                for (int ti = 0; ti < tabs.Length; ti++)
                {
                    var tr = new Rect(x + ti * (tabW + tabGap), y, tabW, 34f);
                    // Switching tabs resets the scroll, because the new list can be shorter than
                    // the old offset.
                    if (GUI.Button(tr, Lang.T(tabs[ti]), _pickerTab == ti ? _buttonStyle : GUI.skin.button))
                    {
                        _pickerTab = ti;
                        _scroll = Vector2.zero;
                    }
                }
                y += 44f;
                var icons = GetTabIcons(_pickerTab);
                if (icons.Count == 0)
                    GUI.Label(new Rect(x, y, w, 28f), Lang.T("picker_empty"), _smallStyle);

            var gridRect = new Rect(x, y, w, panel.yMax - y - pad);
            int rows = Mathf.CeilToInt(icons.Count / (float)PickerColumns);
            // The content height is never less than the view. For example, 15 icons give 3 rows,
            // so the content is max(view, 308) tall, and the last 24 pixels of width are left for
            // the scrollbar.
            var content = new Rect(0f, 0f, gridRect.width - 24f, Mathf.Max(gridRect.height, rows * PickerCell + 8f));
            _scroll = GUI.BeginScrollView(gridRect, _scroll, content);
            for (int i = 0; i < icons.Count; i++)
            {
                var entry = icons[i];
                // Example: index 9 gives column 2 and row 1, so its cell starts at (200, 100) and
                // is 94 pixels square.
                int col = i % PickerColumns;
                int row = i / PickerColumns;
                var cell = new Rect(col * PickerCell, row * PickerCell, PickerCell - 6f, PickerCell - 6f);
                if (GUI.Button(cell, GUIContent.none))
                {
                    _iconName = entry.Name;
                    _picker = false;
                    // EndScrollView is called before the early return so it stays paired with
                    // BeginScrollView.
                    GUI.EndScrollView();
                    return;
                }
                var icon = new Rect(cell.x + (cell.width - 56f) * 0.5f, cell.y + (cell.height - 56f) * 0.5f, 56f, 56f);
                DrawSprite(icon, entry.Sprite);
            }
                GUI.EndScrollView();
                HandleKeys(true);
            }
        }

        /// <summary>
        /// Only KeyDown events count. Escape leaves the picker, or closes the form without saving,
        /// and Enter saves only from the form. e.Use marks the event as handled so no other control
        /// processes it.
        /// </summary>
        private void HandleKeys(bool inPicker)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.KeyDown) return;
            if (e.keyCode == KeyCode.Escape)
            {
                if (inPicker) _picker = false;
                else Close();
                e.Use();
            }
            else if (!inPicker && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                Apply();
                e.Use();
            }
        }

        // ------------------------------------------------------------- 物品图标

        private class ItemIcon
        {
            /// <summary>
            /// Name is the item object's name that gets stored as the pad's icon name; DisplayName
            /// is used only for sorting, and Type is the ItemType enum name that GetTab reads.
            /// </summary>
            internal string Name;
            internal string DisplayName;
            internal Sprite Sprite;
            internal string Type;
        }

        /// <summary>
        /// These are Lang keys, and their index order matches the tab numbers 0 to 4 that GetTab
        /// returns.
        /// </summary>
        private static readonly string[] PickerTabs =
        {
            "tab_material", "tab_consumable", "tab_weapon", "tab_armor", "tab_other",
        };

        /// <summary>
        /// Holds the filtered list for one tab; a _tabIconsTab of -1 means nothing is cached yet.
        /// </summary>
        private static readonly List<ItemIcon> _tabIcons = new List<ItemIcon>();
        private static int _tabIconsTab = -1;

        /// <summary>
        /// Maps an ItemType name to a tab index. Any name containing "Weapon" goes to tab 2, and
        /// null or unmatched types go to tab 4.
        /// </summary>
        private static int GetTab(string type)
        {
            type = type ?? string.Empty;
            if (type == "Material") return 0;
            if (type == "Consumable") return 1;
            if (type == "Bow" || type == "Ammo" || type == "Tool" || type == "Torch" || type.Contains("Weapon")) return 2;
            if (type == "Shield" || type == "Helmet" || type == "Chest" || type == "Legs" || type == "Hands") return 3;
            return 4;
        }

        /// <summary>
        /// Refills the same static list in place. A list returned earlier therefore changes when
        /// another tab is requested.
        /// </summary>
        private static List<ItemIcon> GetTabIcons(int tab)
        {
            if (_tabIconsDb != null && _tabIconsDb == ObjectDB.instance && _tabIconsTab == tab) return _tabIcons;
            _tabIcons.Clear();
            foreach (var ic in GetItemIcons())
                if (GetTab(ic.Type) == tab) _tabIcons.Add(ic);
            _tabIconsDb = _itemIconsDb; _tabIconsTab = tab;
            return _tabIcons;
        }

        private static List<ItemIcon> _itemIcons;
        private static ObjectDB _itemIconsDb;
        private static ObjectDB _tabIconsDb;

        /// <summary>
        /// The cache is keyed on the ObjectDB instance, so a new ObjectDB triggers a rebuild. When
        /// the database is missing or empty, an empty list is returned and _itemIconsDb is left
        /// null so the next call tries again. Items without an ItemDrop, shared data or a first
        /// icon are skipped.
        /// </summary>
        private static List<ItemIcon> GetItemIcons()
        {
            var instance = ObjectDB.instance;
            if (_itemIcons != null && _itemIconsDb != null && _itemIconsDb == instance) return _itemIcons;
            _itemIcons = new List<ItemIcon>();
            _itemIconsDb = null;
            if (instance == null || instance.m_items == null || instance.m_items.Count == 0) return _itemIcons;

            _itemIconsDb = instance;
            var seen = new HashSet<string>();
            foreach (var item in instance.m_items)
            {
                if (item == null) continue;
                var drop = item.GetComponent<ItemDrop>();
                var shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0) continue;
                var sprite = shared.m_icons[0];
                if (sprite == null) continue;
                // 按贴图区域去重，图集里的同一个 Sprite 资产可能被多个物品引用
                var tex = sprite.texture;
                var r = sprite.textureRect;
                // The key is the texture's instance ID plus the rectangle. When two items point to
                // the same atlas region, only the first one in m_items order is kept. A sprite
                // without a texture falls back to its own instance ID.
                var key = tex != null
                    ? string.Format("{0}:{1}:{2}:{3}:{4}", tex.GetInstanceID(), r.x, r.y, r.width, r.height)
                    : sprite.GetInstanceID().ToString();
                if (!seen.Add(key)) continue;
                _itemIcons.Add(new ItemIcon
                {
                    Name = item.name,
                    DisplayName = shared.m_name,
                    Sprite = sprite,
                    Type = shared.m_itemType.ToString(),
                });
            }

            // The sort is ordinal on the raw m_name strings, so the order follows character codes
            // rather than the displayed language.
            _itemIcons.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.Ordinal));
            return _itemIcons;
        }

        /// <summary>
        /// Uses the same lookup that Begin and Apply use for hasGameIcon, so the preview and the
        /// default positions agree.
        /// </summary>
        private static Sprite ResolveIconSprite(string iconName) => MovingPlatformPlugin.FindGameIcon(iconName);

        /// <summary>
        /// Converts the sprite's pixel rectangle into normalized UVs so that only its atlas region
        /// is drawn. For example, a 64×64 region at (128, 0) in a 512×512 texture gives UV (0.25,
        /// 0, 0.125, 0.125).
        /// </summary>
        private static void DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return;
            var tex = sprite.texture;
            Rect r = sprite.textureRect;
            if (r.width <= 0 || r.height <= 0) return;
            var uv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
            GUI.DrawTextureWithTexCoords(rect, tex, uv, true);
        }

        /// <summary>
        /// Tints the white texture dark, then restores GUI.color so later controls are not tinted.
        /// </summary>
        private static void DrawBackground(Rect rect)
        {
            var old = GUI.color;
            GUI.color = new Color(0.1f, 0.1f, 0.12f, 1f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private void EnsureStyles()
        {
            // A null _labelStyle means the styles are not built yet; all of them are created
            // together on the first OnGUI call.
            if (_labelStyle != null) return;
            _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 20 };
            _labelStyle.normal.textColor = Color.white;
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            _titleStyle.normal.textColor = Color.white;
            _fieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 22, alignment = TextAnchor.MiddleLeft };
            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 20 };
            _buttonStyle.normal.textColor = Color.white;
            _buttonStyle.hover.textColor = Color.white;
            _smallStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            _smallStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f);
            _errorStyle = new GUIStyle(_smallStyle) { alignment = TextAnchor.MiddleLeft };
            _errorStyle.normal.textColor = new Color(1f, 0.45f, 0.45f);
            // 滑条不固定高度，滑块放大便于拖动
            _sliderStyle = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 0f };
            _thumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedWidth = 26f, fixedHeight = 26f };
        }

        // ---------------------------------------------------------------- 状态

        private const float PanelWidth = 680f;
        private const float PanelHeight = 1000f;

        private const float PickerWidth = 780f;
        private const float PickerHeight = 600f;
        private const int PickerColumns = 7;
        private const float PickerCell = 100f;

        /// <summary>
        /// The pad being edited, or null when the panel is closed. The fields below hold unsaved
        /// edits that Begin overwrites from the pad.
        /// </summary>
        private PadBehaviour _pad;
        private string _name = string.Empty;
        private string _nameError = string.Empty;
        private float _step = 2f;
        /// <summary>
        /// 1 means up and -1 means down, set by the two direction buttons.
        /// </summary>
        private int _direction = 1;
        private string _iconName = string.Empty;
        private string _plateText = string.Empty;
        private float _iconX;
        private float _iconZ = -0.2f;
        private float _textX;
        private float _textZ = 0.3f;
        private float _textSize = 0.04f;
        private string _textColorHex = "FFFFFF";
        private bool _open;
        private bool _picker;
        private int _pickerTab;
        private bool _focusRequested;
        /// <summary>
        /// The time scale to restore on Close; it is updated only when a running game is paused.
        /// </summary>
        private float _previousTimeScale = 1f;
        private Vector2 _scroll;

        // 编辑期间被禁用的键盘，关闭时恢复
        private UnityEngine.InputSystem.Keyboard _blockedKeyboard;

        private GUIStyle _labelStyle, _titleStyle, _fieldStyle, _buttonStyle, _smallStyle, _errorStyle;

        private GUIStyle _sliderStyle, _thumbStyle;

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the camera update and
        /// the mouse capture do not run while the panel is open.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        internal static class FreezeCameraPatch
        {
            private static bool Prefix()
            {
                return !IsOpen;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        internal static class MouseCapturePatch
        {
            private static bool Prefix()
            {
                return !IsOpen;
            }
        }

        [HarmonyPatch(typeof(Character), "TakeInput")]
        internal static class CharacterTakeInputPatch
        {
            /// <summary>
            /// Only for the local player while the panel is open, TakeInput reports false without
            /// running the original; other characters are unaffected.
            /// </summary>
            private static bool Prefix(Character __instance, ref bool __result)
            {
                if (!IsOpen || __instance != Player.m_localPlayer) return true;
                __result = false;
                return false;
            }
        }
    }
}
