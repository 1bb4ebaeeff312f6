// The start: plays the loader's and the game's part for the plug-in. It loads the plug-in, sets
// up a world around a local player, then reads commands from standard input, one a line, each
// followed by one frame. The commands are listed in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ItemSearch.Example
{
    /// <summary>
    /// Main hands every line of standard input to one Game until input ends, so a piped script
    /// stops when its lines run out.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var game = new Game();
            string line;
            while ((line = System.Console.ReadLine()) != null) game.Run(line);
        }
    }

    /// <summary>
    /// Builds the world once, then turns each text command into calls on it. Every line that is
    /// neither blank nor a # comment costs exactly one frame, even when the command is rejected
    /// with an error line.
    /// </summary>
    public sealed class Game
    {
        /// <summary>
        /// Chests are kept in the order they were made and are addressed by 1-based number. Destroy
        /// leaves a destroyed chest in its slot, so later numbers never shift.
        /// </summary>
        public readonly List<Container> Chests = new List<Container>();
        private readonly Plugin _plugin;
        private readonly InventoryGui _inventory;
        private Player _player;

        public Game()
        {
            // Engine state and these static flags outlive a Game, so the world is emptied and
            // every blocker is switched off before anything is built. Chat is skipped here because
            // no live Chat exists yet.
            Engine.Reset();
            GUIManager.BlockInput(false);
            foreach (var name in new[] { "chat", "console", "textinput", "menu", "map", "store" }) Block(name, false);

            // The loader: one object holding the plug-in.
            _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            // The game entering a world: its GUI, the scene objects the plug-in reads and a player.
            GUIManager.CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            // Because this parent is inactive, the frame loop never runs the TimedDestruction on
            // the effect template under it.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false); // prefabs are templates, not running objects
            var effect = new GameObject("vfx_ExtensionConnection");
            effect.transform.SetParent(prefabs.transform, false);
            effect.AddComponent<TimedDestruction>();
            // The two children carry rates 10 and 4 and maxima 50 and 20. Show joins the values of
            // each guide's particle systems with slashes in child order, so an unchanged copy of
            // this effect prints rate 10/4 max 50/20.
            AddParticles(effect, "Sparks", 10f, 50);
            AddParticles(effect, "Glow", 4f, 20);
            var station = new GameObject("piece_workbench_ext1");
            station.transform.SetParent(prefabs.transform, false);
            station.AddComponent<StationExtension>().m_connectionPrefab = effect;
            new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.Add(station);
            _inventory = new GameObject("InventoryGui").AddComponent<InventoryGui>();
            new GameObject("Chat").AddComponent<Chat>();
            Localization.instance = new Localization();
            // The first player stands at the origin. Later player commands move it, or replace it
            // when it is dead or gone.
            Do("player", new[] { "0", "0" });
        }

        /// <summary>Runs one command line, then one frame.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            // Blank and # lines return before the echo and before the frame.
            if (line.Length == 0 || line.StartsWith("#")) return;
            System.Console.WriteLine("> " + line);
            // Empty entries are dropped, so a run of spaces splits like one space. The trimmed
            // line is not empty here, so words[0] exists.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only these four kinds become an error line. Missing words index past the array. A
            // chest, row or field number past its list throws ArgumentOutOfRangeException, an
            // ArgumentException, as does an unknown key name. Any other exception leaves Run and
            // ends Main.
            try
            {
                Do(words[0], words.Skip(1).ToArray());
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                System.Console.WriteLine($"error: {e.Message}");
            }
            // This is reached after an error too, so keys pressed by a failed command are still
            // released.
            Engine.RunFrame();
        }

        private void Do(string command, string[] a)
        {
            // These are the words after the first argument, rejoined with single spaces: for lang
            // greeting Good day, a[0] is greeting and rest is Good day.
            string rest = string.Join(" ", a.Skip(1));
            switch (command)
            {
                case "lang": Localization.instance.AddWord(a[0], rest); break;
                case "chest": AddChest(Number(a[0]), Number(a[1]), a.Skip(2)); break;
                case "player":
                    // The Object bool conversion is false for null and for a destroyed player, so
                    // after leave or die a fresh Player is made. It also becomes the local player.
                    if (!_player || _player.IsDead())
                    {
                        if (_player) UnityEngine.Object.Destroy(_player.gameObject);
                        Player.m_localPlayer = _player = new GameObject("Player").AddComponent<Player>();
                    }
                    _player.transform.position = new Vector3(Number(a[0]), 0f, Number(a[1]));
                    break;
                // This only marks the player, which stays in the world until the next player
                // command replaces it.
                case "die": _player.m_dead = true; break;
                case "leave": UnityEngine.Object.Destroy(_player.gameObject); break;
                case "key":
                    // The key name is parsed case-insensitively. The key and its text last one
                    // frame, and the text is also appended straight to the focused active field,
                    // if there is one.
                    Input.Press(Enum.Parse<KeyCode>(a[0], true), rest);
                    var focused = Fields().FirstOrDefault(f => f.isFocused);
                    if (focused != null) focused.text += rest;
                    break;
                case "edit":
                    // Acts out a finished edit of the n-th active field: focus it, replace its
                    // text, leave it, then raise onEndEdit with the new text.
                    var field = Fields()[Index(a[0])];
                    field.Select();
                    field.text = rest;
                    field.DeactivateInputField();
                    field.onEndEdit.Invoke(field.text);
                    break;
                case "click":
                    var label = string.Join(" ", a);
                    // The label is all the words rejoined, and it must equal a button's first Text
                    // exactly. Result rows are left to the row command.
                    var button = Buttons().FirstOrDefault(b => b.gameObject.name != "ResultRow" && Label(b) == label)
                        ?? throw new ArgumentException($"no button \"{label}\"");
                    button.onClick.Invoke();
                    break;
                // Result rows are numbered from 1 in hierarchy order among the active buttons
                // under the GUI root.
                case "row": Buttons().Where(b => b.gameObject.name == "ResultRow").ToList()[Index(a[0])].onClick.Invoke(); break;
                case "open": _inventory.Show(Chests[Index(a[0])]); break;
                case "shut": _inventory.Hide(); break;
                case "block": Block(a[0], a[1] == "on" ? true : a[1] == "off" ? false : throw new FormatException("on or off")); break;
                case "destroy": UnityEngine.Object.Destroy(Chests[Index(a[0])].gameObject); break;
                case "frames":
                    // Index turns n into n-1 and the loop counts down to 0, so frames 3 runs three
                    // frames, or four with the one Run adds. Frames 0 runs none here.
                    for (int i = Index(a[0]); i >= 0; i--) Engine.RunFrame();
                    break;
                case "show": Show(); break;
                default: throw new FormatException($"unknown command \"{command}\"");
            }
        }

        /// <summary>
        /// Invariant culture, so 1.5 reads as one and a half whatever the machine's settings.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        // A 1-based number from the user, as a list index.
        private static int Index(string text) => int.Parse(text, CultureInfo.InvariantCulture) - 1;

        /// <summary>
        /// Makes a chest at (x, 0, z) whose child collider sits on the piece layer, so sphere
        /// queries on that layer reach it. A stack such as Wood*10 adds an item named Wood, stack
        /// 10, with an icon sprite named iconWood. A stack without * is an index error.
        /// </summary>
        private void AddChest(float x, float z, IEnumerable<string> stacks)
        {
            var chest = new GameObject("piece_chest_wood", typeof(ZNetView), typeof(Container));
            chest.transform.position = new Vector3(x, 0f, z);
            var collider = new GameObject("collider") { layer = LayerMask.NameToLayer("piece") };
            collider.transform.SetParent(chest.transform, false);
            collider.transform.position = chest.transform.position;
            collider.AddComponent<SphereCollider>();
            var container = chest.GetComponent<Container>();
            foreach (var stack in stacks)
            {
                var parts = stack.Split('*');
                var shared = new ItemDrop.ItemData.SharedData { m_name = parts[0], m_icons = new[] { new Sprite { name = "icon" + parts[0] } } };
                container.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_shared = shared, m_stack = int.Parse(parts[1]) });
            }
            Chests.Add(container);
            // Prints the chest's 1-based number, the one that open and destroy take.
            System.Console.WriteLine($"chest {Chests.Count}");
        }

        /// <summary>
        /// The module structs write through to their system, so setting them on local copies
        /// changes the particle system itself.
        /// </summary>
        private static void AddParticles(GameObject effect, string name, float rate, int max)
        {
            var child = new GameObject(name);
            child.transform.SetParent(effect.transform, false);
            var system = child.AddComponent<ParticleSystem>();
            var emission = system.emission;
            emission.rateOverTimeMultiplier = rate;
            var main = system.main;
            main.maxParticles = max;
        }

        /// <summary>
        /// Sets one of the game's open-UI flags. Chat only takes the flag while a live Chat
        /// instance exists, and any other name is a FormatException.
        /// </summary>
        private static void Block(string name, bool on)
        {
            switch (name)
            {
                case "chat": if (Chat.instance) Chat.instance.m_focus = on; break;
                case "console": global::Console.m_visible = on; break;
                case "textinput": TextInput.m_visible = on; break;
                case "menu": Menu.m_visible = on; break;
                case "map": Minimap.m_visible = on; break;
                case "store": StoreGui.m_visible = on; break;
                default: throw new FormatException("block chat, console, textinput, menu, map or store");
            }
        }

        /// <summary>
        /// Only active objects under the GUI root are listed, in hierarchy order, so hidden panels
        /// add nothing and numbers can change when a panel opens.
        /// </summary>
        private static List<InputField> Fields() => GUIManager.CustomGUIFront.GetComponentsInChildren<InputField>(false).ToList();

        private static List<Button> Buttons() => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>(false).ToList();

        private static string Label(Component c) => c.gameObject.GetComponentInChildren<Text>(true).text;

        /// <summary>Prints the screen: the panel, the input block, the guides and the settings.</summary>
        private void Show()
        {
            var lines = new List<string>();
            foreach (var t in GUIManager.CustomGUIFront.GetComponentsInChildren<Transform>(false))
            {
                // Labels inside buttons and fields are shown with them.
                if (t.parent != null && (t.parent.GetComponentInParent<Button>() != null || t.parent.GetComponentInParent<InputField>() != null)) continue;
                // An empty field prints its placeholder text in angle brackets, and a focused
                // field adds (focus).
                var field = t.GetComponent<InputField>();
                var text = t.GetComponent<Text>();
                if (t.gameObject.name == "ResultRow")
                {
                    // The second Image under the row, counting inactive ones, is printed as the
                    // icon, or as (no icon) when disabled. The row's first two Texts follow it.
                    var icon = t.gameObject.GetComponentsInChildren<Image>(true)[1];
                    var texts = t.gameObject.GetComponentsInChildren<Text>(true);
                    lines.Add($"  row {(icon.enabled ? icon.sprite.name : "(no icon)")} {texts[0].text} {texts[1].text}");
                }
                else if (t.GetComponent<Button>() != null) lines.Add($"  [{Label(t)}]");
                else if (field != null)
                    lines.Add($"  field: {(field.text.Length > 0 ? field.text : $"<{((Text)field.placeholder).text}>")}{(field.isFocused ? " (focus)" : "")}");
                else if (text != null && text.text.Length > 0) lines.Add("  " + text.text);
            }
            System.Console.WriteLine(lines.Count > 0 ? "panel:" : "panel closed");
            lines.ForEach(System.Console.WriteLine);
            System.Console.WriteLine($"input blocked: {(GUIManager.InputBlocked ? "yes" : "no")}");

            // Only direct children of the guide root are listed. One named ItemSearch_Line prints
            // as line, any other as beacon. Each ends at its position plus forward times its z
            // scale, so from (0, 0, 0) facing +z with z scale 5 it prints -> (0.0, 0.0, 5.0).
            var guides = GameObject.Find("ItemSearch_GuideLines");
            foreach (var t in guides.GetComponentsInChildren<Transform>(false).Where(t => t.parent == guides.transform))
            {
                var systems = t.gameObject.GetComponentsInChildren<ParticleSystem>(true);
                System.Console.WriteLine($"{(t.gameObject.name == "ItemSearch_Line" ? "line" : "beacon")} {t.position} -> {t.position + t.forward * t.localScale.z}" +
                    $" rate {string.Join("/", systems.Select(s => s.emission.rateOverTimeMultiplier.ToString("0.##")))}" +
                    $" max {string.Join("/", systems.Select(s => s.main.maxParticles))}");
            }
            // Reads the config file back from disk and keeps only lines containing " = ", so
            // section headers and blank lines are left out.
            foreach (var setting in File.ReadAllLines(_plugin.Config.ConfigFilePath).Where(l => l.Contains(" = ")))
                System.Console.WriteLine("config: " + setting);
        }
    }
}
