/*
 * Registers the BepInEx plugin: it binds three config entries, creates one persistent GuideLines
 * object and hands it to a SearchPanel, then drives both every frame. Each frame it closes the
 * panel while there is no local player; otherwise it updates the panel and toggles it on the
 * search key. It also clears the guides as soon as the inventory screen shows a container that one
 * of them points at.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ItemSearch
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "garnorex.valheim.itemsearch";
        public const string ModName = "ItemSearch";
        public const string Version = "1.0.0";

        internal static Plugin Instance;

        internal static ConfigEntry<float> SearchRadius;
        internal static ConfigEntry<KeyboardShortcut> SearchKey;
        internal static ConfigEntry<bool> ShowBeacon;

        private SearchPanel _panel;
        private GuideLines _lines;

        private void Awake()
        {
            // Set first, because LogWarning dereferences Instance and would throw if called before
            // Awake ran.
            Instance = this;

            // The AcceptableValueRange keeps the radius between 5 and 100 metres.
            SearchRadius = Config.Bind("General", "SearchRadius", 50f,
                new ConfigDescription("Radius in meters around the player in which chests are searched.",
                    new AcceptableValueRange<float>(5f, 100f)));
            SearchKey = Config.Bind("General", "SearchKey", new KeyboardShortcut(KeyCode.F3),
                "Key that opens the item search panel.");
            ShowBeacon = Config.Bind("Guide line", "ShowBeacon", true,
                "Draw a vertical column of dots above each matching chest.");

            // DontDestroyOnLoad lets this single GuideLines object survive scene loads, so the
            // panel keeps the same instance for the plugin's lifetime.
            _lines = new GameObject("ItemSearch_GuideLines").AddComponent<GuideLines>();
            DontDestroyOnLoad(_lines.gameObject);

            _panel = new SearchPanel(_lines);

            Logger.LogInfo($"{ModName} {Version} loaded");
        }

        private void Update()
        {
            // With no local player there is nothing to search around, so the panel is closed and
            // the rest of the frame is skipped.
            if (Player.m_localPlayer == null)
            {
                if (_panel.IsOpen) _panel.Close();
                return;
            }

            _panel.Update();

            // While the panel reports IsCapturingKey, the search key is not treated as a toggle.
            if (!_panel.IsCapturingKey && SearchKey.Value.IsDown())
            {
                if (_panel.IsOpen) _panel.Close();
                else if (CanOpenPanel()) _panel.Open();
            }

            // Opening the chest/bench we are guiding to clears the guides.
            if (_lines.HasLines && InventoryGui.instance != null)
            {
                // Reads InventoryGui's private m_currentContainer through the cached field
                // accessor below.
                var open = CurrentContainer(InventoryGui.instance);
                if (open != null && _lines.Targets(open)) _lines.Clear();
            }
        }

        private void OnDestroy()
        {
            _panel?.Close();
        }

        /// <summary>
        /// The accessor is built once, by field name, when the class is first initialised.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Returns false while the player is dead or while chat, console, text input, menu,
        /// inventory, map or store UI is up, so the key never opens the panel over other input.
        /// </summary>
        private static bool CanOpenPanel()
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            return true;
        }

        internal static void LogWarning(string msg) => Instance.Logger.LogWarning(msg);
    }
}
