/*
 * Shows a draggable in-game panel that lists the items held in chests around the local player and
 * can point the player to the chests holding a chosen item. Open scans the chests within the
 * configured radius into a snapshot. Each edit of the query filters that snapshot into a fixed set
 * of reusable rows. A search, started by Enter, the Search button or a row click, scans again,
 * passes the matching chests to the shared GuideLines and closes the panel. The owner must call
 * Update every frame while the panel is open, because Escape, Enter and key capture are read there
 * and not through UI events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ItemSearch
{
    // GUI panel shown while `Plugin.SearchKey` is open:
    //   - a search field with a live result list of the items in nearby chests
    //   - a Settings view for the search radius (stepper of 5 with a typable box,
    //     clamped to 5..100) and a key-capture button for rebinding the toggle.
    // The result rows live with the panel, so they disappear when it closes.
    internal sealed class SearchPanel
    {
        private const int MaxRows = 9;   // result rows shown at once

        private const float Width = 440f;
        private const float Height = 580f;
        private const float RowWidth = 400f;
        private const float RowHeight = 34f;
        /// <summary>
        /// Vertical distance between result rows: the 34-unit row height plus a 4-unit gap.
        /// </summary>
        private const float RowStep = 38f;
        private const float RadiusStep = 5f;

        private static readonly Vector2 TopCenter = new Vector2(0.5f, 1f);
        private static readonly Color TextColor = new Color(1f, 0.89f, 0.7f);
        private static readonly Color DimText = new Color(0.8f, 0.75f, 0.65f);
        private static readonly Color CountColor = new Color(1f, 0.78f, 0.25f);

        // Keys the capture button listens for: all but None, the left and right
        // mouse buttons and joystick keys. Esc is included so it can cancel.
        private static readonly KeyCode[] AllKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && k != KeyCode.Mouse0 && k != KeyCode.Mouse1 &&
                        k < KeyCode.JoystickButton0)
            .ToArray();

        private readonly GuideLines _lines;
        private GameObject _root;
        private GameObject _searchView, _settingsView;
        private GameObject _settingsButton;
        private InputField _query;
        private Text _status;
        private InputField _radiusField;
        private GameObject _keyButton;
        private readonly List<Row> _rows = new List<Row>();
        private ScanResult _snapshot;   // chests + aggregated items within range at scan time
        private string _selectedToken;  // the exact item a result row was clicked on, if any
        /// <summary>
        /// Set only inside SetQuery, so that text written by code does not count as the user
        /// typing.
        /// </summary>
        private bool _suppressQueryChange;
        private bool _open;
        private bool _capturingKey;
        /// <summary>
        /// Holds -1 until a key is first captured; Time.frameCount is never negative, so it cannot
        /// match before then.
        /// </summary>
        private int _keyCapturedFrame = -1;

        public SearchPanel(GuideLines lines)
        {
            _lines = lines;
        }

        public bool IsOpen => _open;

        // True while waiting for a key to bind, or on the frame one was just
        // captured (so a key picked in Settings can't immediately reopen the panel).
        public bool IsCapturingKey => _capturingKey || _keyCapturedFrame == Time.frameCount;

        public void Open()
        {
            // Opening silently does nothing without a local player or the front GUI canvas.
            if (!Player.m_localPlayer || !GUIManager.CustomGUIFront)
            {
                return;
            }

            _lines.Clear(); // a stale route must not linger while choosing what to search for
            // The UI is built on the first open and again only if the root object has been
            // destroyed, which Unity's bool check on _root detects.
            if (!_root)
            {
                Build();
            }

            _root.SetActive(true);
            // This runs while _open is still false, so ShowSettings skips its own rescan and the
            // panel scans only once below.
            ShowSettings(false);
            _open = true;
            GUIManager.BlockInput(true);
            _selectedToken = null;
            // The scan has to come before RefreshResults, which does nothing while _snapshot is
            // null. SetQuery suppresses the change event, so the list is refreshed once,
            // explicitly.
            Rescan();
            SetQuery("");
            RefreshResults();
            FocusQuery();
        }

        public void Close()
        {
            if (!_open)
            {
                return;
            }

            // The _open guard above keeps BlockInput(false) paired with the single
            // BlockInput(true) made in Open. Clearing the snapshot makes later RefreshResults
            // calls do nothing.
            _open = false;
            _capturingKey = false;
            _snapshot = null;
            if (_root)
            {
                _root.SetActive(false);
            }

            GUIManager.BlockInput(false);
        }

        public void Update()
        {
            if (!_open)
            {
                return;
            }

            // The root can be destroyed behind the panel's back, for example when the scene
            // changes; the panel then closes itself instead of touching destroyed objects.
            if (!_root)
            {
                Close();
                return;
            }

            if (_capturingKey)
            {
                CaptureKey();
                return; // swallow everything while waiting for the new key
            }

            // Panel-local shortcuts.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape steps back from Settings to the search view first, and a second Escape
                // closes the panel. During key capture, Escape goes to CaptureKey instead.
                if (_settingsView.activeSelf)
                {
                    ShowSettings(false);
                }
                else
                {
                    Close();
                }
            }
            else if (_searchView.activeSelf && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                DoSearch();
            }
        }

        // ---- model (UI-free) ----

        private void Rescan()
        {
            Player player = Player.m_localPlayer;
            _snapshot = player
                ? ContainerScanner.Scan(player.transform.position, Plugin.SearchRadius.Value)
                : new ScanResult();
        }

        private void RefreshResults()
        {
            if (_snapshot == null)
            {
                return; // nothing scanned while the panel is closed
            }

            // Rows beyond the entry count are bound to null, which hides them. With 12 entries,
            // rows 0–8 show the first nine and the status reads "…and 3 more".
            List<ItemEntry> entries = _snapshot.Filter(_query.text);

            for (int i = 0; i < _rows.Count; i++)
            {
                _rows[i].Bind(i < entries.Count ? entries[i] : null);
            }

            // The status checks are ordered: no chests at all, then no match, then overflow, then
            // the chest count. Format "0" rounds, so a radius of 47.6 prints as 48.
            float radius = Plugin.SearchRadius.Value;
            if (_snapshot.ContainerCount == 0)
            {
                _status.text = $"No chests within {radius:0} m.";
            }
            else if (entries.Count == 0)
            {
                _status.text = "No matching items in nearby chests.";
            }
            else if (entries.Count > MaxRows)
            {
                _status.text = $"…and {entries.Count - MaxRows} more. Keep typing to narrow down.";
            }
            else
            {
                _status.text = $"{_snapshot.ContainerCount} chest(s) within {radius:0} m.";
            }
        }

        private void DoSearch()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }

            string typed = _query.text.Trim();
            if (typed.Length == 0)
            {
                _status.text = "Type an item name first.";
                return;
            }

            // Fresh scan at search time: covers reloads and picking up more items.
            ScanResult result = ContainerScanner.Scan(player.transform.position, Plugin.SearchRadius.Value);

            // Distinct merges chests shared by several matching entries. Entries totalling 10 and
            // 5, found in chests {A,B} and {B}, give "x15 in 2 chests".
            List<ItemEntry> entries = result.Resolve(typed, _selectedToken);
            List<Container> containers = entries.SelectMany(e => e.Containers).Distinct().ToList();

            if (containers.Count == 0)
            {
                // With no match the panel stays open and the list shows the fresh scan. The status
                // is set after RefreshResults, because that call overwrites it.
                _snapshot = result;
                RefreshResults();
                _status.text = $"No chest within {Plugin.SearchRadius.Value:0} m contains \"{typed}\".";
                return;
            }

            // Lines are shown before Close, and Close leaves them in place. Only Cancel and the
            // next Open clear them.
            _lines.Show(containers);
            Close(); // takes the result list and cursor state with it
            string label = entries.Count == 1 ? entries[0].DisplayName : $"\"{typed}\"";
            int count = entries.Sum(e => e.Total);
            int n = containers.Count;
            player.Message(MessageHud.MessageType.Center,
                $"{label} x{count} in {n} chest{(n == 1 ? "" : "s")}");
        }

        private void Cancel()
        {
            // Unlike the Close button, Cancel also removes any route already drawn.
            _lines.Clear();
            Close();
        }

        // ---- settings ----

        private void ShowSettings(bool show)
        {
            _searchView.SetActive(!show);
            _settingsView.SetActive(show);
            _capturingKey = false; // a key capture ends with the view its button is in
            SetButtonText(_settingsButton, show ? "Back" : "Settings");

            if (show)
            {
                // The field is filled from the config value each time Settings opens, so it never
                // shows an edit that was not applied.
                _radiusField.text = Plugin.SearchRadius.Value.ToString("0");
                UpdateKeyButton();
            }
            else if (_open)
            {
                // Coming back from Settings rescans, because the radius may have changed there.
                Rescan();
                RefreshResults();
                FocusQuery();
            }
        }

        private void SetRadius(float value)
        {
            // Rounding happens before clamping: 3 becomes 5, 47.6 becomes 48, and pressing + at
            // 100 tries 105 and stays at 100. Writing the field back shows the clamped value in
            // place of what was typed.
            Plugin.SearchRadius.Value = Mathf.Clamp(Mathf.Round(value), 5f, 100f);
            _radiusField.text = Plugin.SearchRadius.Value.ToString("0");
        }

        private void OnRadiusEdited(string text)
        {
            // The field accepts integers of up to three characters. Input that does not parse,
            // such as an empty field or a lone minus sign, puts the current radius back.
            if (float.TryParse(text, out float value))
            {
                SetRadius(value);
            }
            else
            {
                _radiusField.text = Plugin.SearchRadius.Value.ToString("0");
            }
        }

        private void BeginKeyCapture()
        {
            _capturingKey = true;
            SetButtonText(_keyButton, "Press a key…");
        }

        private void CaptureKey()
        {
            // This cheap check skips scanning every key code on frames with no key press.
            if (!Input.anyKeyDown)
            {
                return;
            }

            // The first pressed key in enum order wins. Escape ends capture without changing the
            // binding.
            foreach (KeyCode key in AllKeys)
            {
                if (!Input.GetKeyDown(key))
                {
                    continue;
                }

                if (key != KeyCode.Escape)
                {
                    // Keys that produce text are ignored; only non-typing keys
                    // can be bound.
                    if (Input.inputString.Length > 0)
                    {
                        // Returning here leaves capture active, so the player can simply press
                        // another key.
                        return;
                    }
                    Plugin.SearchKey.Value = new KeyboardShortcut(key);
                }
                _capturingKey = false;
                // Recording the frame keeps IsCapturingKey true for the rest of this frame.
                _keyCapturedFrame = Time.frameCount;
                UpdateKeyButton();
                return;
            }
        }

        private void UpdateKeyButton()
        {
            // The button shows the current binding as the shortcut's own text.
            SetButtonText(_keyButton, Plugin.SearchKey.Value.ToString());
        }

        // ---- construction ----

        private void Build()
        {
            GUIManager gui = GUIManager.Instance;
            // A rebuild after the root was destroyed would otherwise keep rows that point at
            // destroyed objects, next to the new ones.
            _rows.Clear();

            _root = gui.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: Vector2.zero,
                width: Width, height: Height,
                draggable: true);
            _root.name = "ItemSearch_Panel";

            MakeText("Item Search", _root.transform, new Vector2(-60f, -32f),
                240f, 40f, 26, TextAnchor.MiddleLeft, TextColor);
            _settingsButton = MakeButton("Settings", _root.transform, new Vector2(140f, -32f),
                110f, RowHeight,
                () => ShowSettings(!_settingsView.activeSelf));

            BuildSearchView();
            BuildSettingsView();

            // The panel is built hidden; Open activates it.
            _root.SetActive(false);
        }

        private void BuildSearchView()
        {
            _searchView = MakeContainer("SearchView", _root.transform);

            _query = MakeInput(_searchView.transform, new Vector2(0f, -80f),
                RowWidth, RowStep, "Item name…", InputField.ContentType.Standard, 64);
            _query.onValueChanged.AddListener(OnQueryChanged);

            for (int i = 0; i < MaxRows; i++)
            {
                // Rows start at y -128 and step down by 38, so the ninth row sits at -432 and the
                // status line at -464 falls just below it.
                _rows.Add(new Row(_searchView.transform, -128f - i * RowStep, SelectEntry));
            }

            _status = MakeText("", _searchView.transform, new Vector2(0f, -464f),
                RowWidth, 26f, 15, TextAnchor.MiddleCenter, DimText);

            float buttonY = -538f;
            MakeButton("Search", _searchView.transform, new Vector2(-135f, buttonY), 120f, 40f, DoSearch);
            MakeButton("Cancel", _searchView.transform, new Vector2(0f, buttonY), 120f, 40f, Cancel);
            MakeButton("Close", _searchView.transform, new Vector2(135f, buttonY), 120f, 40f, Close);
        }

        private void BuildSettingsView()
        {
            _settingsView = MakeContainer("SettingsView", _root.transform);
            Transform p = _settingsView.transform;

            MakeText("Search radius (m)", p, new Vector2(-95f, -100f), 200f, RowHeight,
                18, TextAnchor.MiddleLeft, TextColor);
            // The buttons step the current config value by 5, and SetRadius then rounds and clamps
            // it.
            MakeButton("-", p, new Vector2(55f, -100f), 40f, RowHeight,
                () => SetRadius(Plugin.SearchRadius.Value - RadiusStep));
            _radiusField = MakeInput(p, new Vector2(115f, -100f), 70f, RowHeight,
                "50", InputField.ContentType.IntegerNumber, 3);
            // The radius is applied on end of edit, not on each keystroke, so partial input such
            // as "1" while typing "15" is never clamped early.
            _radiusField.onEndEdit.AddListener(OnRadiusEdited);
            MakeButton("+", p, new Vector2(175f, -100f), 40f, RowHeight,
                () => SetRadius(Plugin.SearchRadius.Value + RadiusStep));

            MakeText("Search key", p, new Vector2(-95f, -180f), 200f, RowHeight,
                18, TextAnchor.MiddleLeft, TextColor);
            _keyButton = MakeButton("F3", p, new Vector2(115f, -180f), 160f, RowHeight,
                BeginKeyCapture);

            MakeText("Click, then press a non-typing key (F-keys etc.). Esc cancels.",
                p, new Vector2(0f, -220f), RowWidth, 24f, 14, TextAnchor.MiddleCenter, DimText);
        }

        private void SelectEntry(ItemEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            // SetQuery suppresses the change handler, which would otherwise clear the token set on
            // the next line before DoSearch can use it.
            SetQuery(entry.DisplayName);
            _selectedToken = entry.Token;
            DoSearch();
        }

        private void OnQueryChanged(string _)
        {
            if (_suppressQueryChange)
            {
                return;
            }
            // Any typed change drops the exact row selection, so the next search goes by the typed
            // text alone.
            _selectedToken = null;
            RefreshResults();
        }

        private void SetQuery(string text)
        {
            // Setting InputField.text raises onValueChanged right away, so the flag has to be
            // raised around the assignment.
            _suppressQueryChange = true;
            _query.text = text;
            _suppressQueryChange = false;
        }

        private void FocusQuery()
        {
            // Both calls are needed so that keystrokes go to the field at once, without the player
            // clicking it first.
            _query.Select();
            _query.ActivateInputField();
        }

        // ---- small UI helpers ----

        // A container stretched over the whole panel.
        private static GameObject MakeContainer(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // Anchors at 0 and 1 with zero offsets make the container fill its parent exactly;
            // each view is shown or hidden as one object.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return go;
        }

        private static Text MakeText(string text, Transform parent, Vector2 pos, float width,
            float height, int size, TextAnchor align, Color color)
        {
            Text t = GUIManager.Instance
                .CreateText(text, parent, TopCenter, TopCenter, pos,
                    GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black,
                    width, height, false)
                .GetComponent<Text>();
            t.alignment = align;
            // Text does not take raycasts, so labels laid over a row or button do not block its
            // clicks.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Truncate;
            return t;
        }

        private static GameObject MakeButton(string text, Transform parent, Vector2 pos,
            float width, float height, UnityEngine.Events.UnityAction onClick)
        {
            GameObject button = GUIManager.Instance.CreateButton(text, parent, TopCenter, TopCenter, pos, width, height);
            // Clearing the prefab silences the select sound on these buttons.
            button.GetComponent<ButtonSfx>().m_selectSfxPrefab = null;
            button.GetComponent<Button>().onClick.AddListener(onClick);
            return button;
        }

        private static InputField MakeInput(Transform parent, Vector2 pos, float width,
            float height, string placeholder, InputField.ContentType type, int limit)
        {
            InputField field = GUIManager.Instance
                .CreateInputField(parent, TopCenter, TopCenter, pos, type, placeholder, 18, width, height)
                .GetComponent<InputField>();
            // The query allows 64 characters and the radius field 3.
            field.characterLimit = limit;
            return field;
        }

        private static void SetButtonText(GameObject button, string text)
        {
            // Inactive children are included, so a label in a hidden view can still be set.
            button.GetComponentInChildren<Text>(true).text = text;
        }

        // One result row: highlightable background, item icon, name, count.
        private sealed class Row
        {
            private readonly GameObject _go;
            private readonly Image _icon;
            private readonly Text _name, _count;
            private ItemEntry _entry;

            public Row(Transform parent, float y, Action<ItemEntry> onClick)
            {
                _go = new GameObject("ResultRow", typeof(RectTransform), typeof(Image), typeof(Button));
                _go.transform.SetParent(parent, false);
                var root = (RectTransform)_go.transform;
                root.anchorMin = root.anchorMax = TopCenter;
                root.anchoredPosition = new Vector2(0f, y);
                root.sizeDelta = new Vector2(RowWidth, RowHeight);

                var bg = _go.GetComponent<Image>();
                // A white background lets the ColorBlock tints below show as their exact colours.
                bg.color = Color.white;
                Button button = _go.GetComponent<Button>();
                button.targetGraphic = bg;
                button.colors = new ColorBlock
                {
                    normalColor = new Color(0f, 0f, 0f, 0.35f),
                    highlightedColor = new Color(1f, 0.75f, 0.3f, 0.35f),
                    pressedColor = new Color(1f, 0.75f, 0.3f, 0.6f),
                    selectedColor = new Color(0f, 0f, 0f, 0.35f),
                    disabledColor = new Color(0f, 0f, 0f, 0.2f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.08f
                };
                // The closure reads _entry when clicked, so rebinding a row changes its target
                // without adding another listener.
                button.onClick.AddListener(() => onClick(_entry));

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(_go.transform, false);
                var iconRect = (RectTransform)icon.transform;
                // The icon sits 20 units in from the left edge, and the name starts at 42 so it
                // clears the 30-unit icon.
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
                iconRect.anchoredPosition = new Vector2(20f, 0f);
                iconRect.sizeDelta = new Vector2(30f, 30f);
                _icon = icon.GetComponent<Image>();
                _icon.preserveAspect = true;
                _icon.raycastTarget = false;

                _name = MakeText("", _go.transform, Vector2.zero, 270f, RowHeight,
                    17, TextAnchor.MiddleLeft, TextColor);
                Anchor(_name.rectTransform, new Vector2(0f, 0.5f), new Vector2(42f, 0f));
                _count = MakeText("", _go.transform, Vector2.zero, 80f, RowHeight,
                    17, TextAnchor.MiddleRight, CountColor);
                Anchor(_count.rectTransform, new Vector2(1f, 0.5f), new Vector2(-10f, 0f));

                // Rows start hidden until Bind gives them an entry.
                _go.SetActive(false);
            }

            public void Bind(ItemEntry entry)
            {
                _entry = entry;
                // A null entry hides the row, and its click handler would then pass null, which
                // SelectEntry ignores.
                _go.SetActive(entry != null);
                if (entry == null)
                {
                    return;
                }

                _icon.sprite = entry.Icon;
                // Unity's bool conversion hides the image when there is no sprite, so no blank
                // white square is drawn.
                _icon.enabled = entry.Icon;
                _name.text = entry.DisplayName;
                // N0 adds group separators, so 1234 reads as 1,234 under an English culture.
                _count.text = entry.Total.ToString("N0");
            }

            private static void Anchor(RectTransform rt, Vector2 anchorAndPivot, Vector2 pos)
            {
                // With the pivot on the anchor, anchoredPosition is an offset from that edge: 42
                // in from the left for the name, 10 in from the right for the count.
                rt.anchorMin = rt.anchorMax = rt.pivot = anchorAndPivot;
                rt.anchoredPosition = pos;
            }
        }
    }
}
