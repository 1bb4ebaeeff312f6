/*
 * Plays whole sessions through the example's command reader and checks the printed screen, HUD
 * lines and config file that result. Each test gets a fresh world from World, and Run sends its
 * commands in order and returns only what they printed, so each assertion sees just the output of
 * its own commands. Chests gives two tokens translated names and puts three chests at 3 m, 4 m and
 * 60 m from the origin. At the default 50 m radius only the first two are found, giving Wood 50
 * and Stone 5.
 */
using System.IO;
using Xunit;

namespace ItemSearch.Tests
{
    public class JobTests : World
    {
        private const string Open = "panel:", Closed = "panel closed";

        private readonly string[] Chests = {
            "lang $item_wood Wood", "lang $item_stone Stone",
            "chest 3 0 $item_wood*20 $item_stone*5", "chest 0 4 $item_wood*30", "chest 0 60 $item_wood*100",
        };

        [Fact]
        public void Load_BindsSettingsAndUsesTheFile()
        {
            // The first Run starts the game, so its output includes the load message and the value
            // printed for each setting.
            var shown = Run("show");
            Assert.Contains("ItemSearch 1.0.0 loaded", shown);
            Assert.Contains("config: SearchRadius = 50\nconfig: SearchKey = F3\nconfig: ShowBeacon = true", shown);

            var file = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
            // Restart makes the next Run start a new game in the same folder, which reads the
            // edited file; the 400 shows up clamped to 100, so the 60 m chest is found and Wood
            // totals 20+30+100 = 150.
            File.WriteAllText(file, File.ReadAllText(file).Replace("= 50", "= 400").Replace("= true", "= false"));
            Restart();
            Run(Chests);
            shown = Run("key F3", "edit 1 wood", "key Return", "show");
            Assert.Contains("config: SearchRadius = 100", shown);
            Assert.Contains("Wood x150 in 3 chests", shown);
            Assert.Contains("line ", shown);
            // Guide lines are still drawn with ShowBeacon off, and only the beacon is left out.
            Assert.DoesNotContain("beacon ", shown);
        }

        [Fact]
        public void Toggle_OpensOnlyWhenNothingIsInTheWay()
        {
            Run("chest 3 0");
            // Each blocking screen is switched on for one toggle attempt and off again, so it
            // cannot affect the next round.
            foreach (var block in new[] { "chat", "console", "textinput", "menu", "map", "store" })
                Assert.Contains(Closed, Run($"block {block} on", "key F3", "show", $"block {block} off"));
            Assert.Contains(Closed, Run("open 1", "key F3", "show", "shut"));
            // player 0 0 runs after die so that the later toggles, which need a live player, can
            // open the panel.
            Assert.Contains(Closed, Run("die", "key F3", "show", "player 0 0"));

            Assert.Contains(Open + "\n  Item Search", Run("key F3", "show"));
            // The open panel holds the input block, and both closing by key and leaving the world
            // release it.
            Assert.Contains("input blocked: yes", Run("show"));
            Assert.Contains(Closed + "\ninput blocked: no", Run("key F3", "show"));
            Run("key F3", "leave");
            Assert.Contains(Closed + "\ninput blocked: no", Run("show"));
        }

        [Fact]
        public void LiveResults_MergeFilterSortAndCount()
        {
            // With no chests nearby the panel says so, and the second F3 closes it before the
            // chests are placed.
            Assert.Contains("No chests within 50 m.", Run("key F3", "show"));
            Run("key F3");
            Run(Chests);
            // Ten single items at 3 m bring the items in range to twelve: nine rows are shown and
            // the other three are counted in the footer.
            Run("chest -3 0 $a0*1 $a1*1 $a2*1 $a3*1 $a4*1 $a5*1 $a6*1 $a7*1 $a8*1 $a9*1");

            var shown = Run("key F3", "show");
            Assert.Contains("…and 3 more. Keep typing to narrow down.", shown);
            Assert.Equal(9, shown.Split("  row ").Length - 1);

            // Typing O keeps the names that contain o in any case, so Stone 5 and Wood 50 remain
            // (the 100 at 60 m is out of range) and all three chests within 50 m are still
            // counted; adding x leaves nothing.
            shown = Run("key O O", "show");
            Assert.Contains("  row icon$item_stone Stone 5\n  row icon$item_wood Wood 50\n  3 chest(s) within 50 m.", shown);
            Assert.Contains("No matching items in nearby chests.", Run("key X x", "show"));
        }

        [Fact]
        public void Search_DrawsGuidesAndReports()
        {
            Run(Chests);
            // An empty field gives a hint instead of a search.
            Assert.Contains("Type an item name first.", Run("key F3", "click Search", "show"));
            Assert.Contains("No chest within 50 m contains \"Iron\".", Run("edit 1 Iron", "key Return", "show"));

            // A match reports its total on the HUD and closes the panel; each line runs from 1.1 m
            // above the player's feet to 0.6 m above a found chest, and the beacon rises 8 m above
            // the chest at 3 m.
            var shown = Run("edit 1 wood", "key Return", "show");
            Assert.Contains("[HUD] Wood x50 in 2 chests", shown);
            Assert.Contains(Closed, shown);
            Assert.Contains("line (0.0, 1.1, 0.0) -> (3.0, 0.6, 0.0)", shown);
            Assert.Contains("line (0.0, 1.1, 0.0) -> (0.0, 0.6, 4.0)", shown);
            Assert.Contains("beacon (3.0, 0.6, 0.0) -> (3.0, 8.6, 0.0)", shown);

            // sto matches only Stone, and a single chest gives the singular form.
            Assert.Contains("[HUD] Stone x5 in 1 chest\n", Run("key F3", "edit 1 sto", "click Search"));
            // A clicked row reveals its own item, even when another has the same name.
            Run("lang $item_oldwood Wood", "chest -3 0 $item_oldwood*7");
            Assert.Contains("[HUD] Wood x50 in 2 chests\n", Run("key F3", "row 2"));
        }

        [Fact]
        public void Guides_FollowThePlayerAndGoWhenDone()
        {
            Run(Chests);
            string[] search = { "key F3", "edit 1 wood", "key Return" };
            Run(search);
            // Moving the player moves the start of each line, and destroying chest 2 removes its
            // line.
            Assert.Contains("line (10.0, 1.1, 0.0) -> (3.0, 0.6, 0.0)", Run("player 10 0", "show"));
            Assert.DoesNotContain("(0.0, 0.6, 4.0)", Run("destroy 2", "show"));
            // Opening chest 3, which lies outside the search, leaves the lines, while opening
            // chest 1, a found chest, clears them.
            Assert.Contains("line ", Run("key Escape", "open 3", "show", "shut"));
            Assert.DoesNotContain("line ", Run("open 1", "show", "shut"));

            // Chest 2 is placed again so that each round below finds two chests; death, leaving,
            // reopening the panel and reopening then cancelling must each remove every line.
            Run("chest 0 4 $item_wood*30");
            foreach (var end in new[] { new[] { "die" }, new[] { "leave" }, new[] { "key F3" }, new[] { "key F3", "click Cancel" } })
            {
                Run("player 0 0");
                Run(search);
                Assert.Contains("line ", Run("show"));
                Run(end);
                Assert.DoesNotContain("line ", Run("show", "key Escape"));
            }
        }

        [Fact]
        public void SettingsRadius_StepsClampsAndRescans()
        {
            // This chest at 52 m lies just past the default 50 m.
            Run("chest 52 0 $item_wood*1");
            Assert.Contains("No chests within 50 m.", Run("key F3", "show"));
            // Each + step adds 5 and is saved to the config at once, and Back rescans with the new
            // radius.
            var shown = Run("click Settings", "click +", "show");
            Assert.Contains("field: 55", shown);
            Assert.Contains("config: SearchRadius = 55", shown);
            Assert.Contains("1 chest(s) within 55 m.", Run("click Back", "show"));

            Assert.Contains("config: SearchRadius = 45", Run("click Settings", "click -", "click -", "show"));
            // Typed values are rounded (7.6 becomes 8), a non-number leaves the field showing the
            // current value, and values are clamped to the range 5 to 100.
            Assert.Contains("config: SearchRadius = 8", Run("edit 1 7.6", "show"));
            Assert.Contains("field: 8", Run("edit 1 abc", "show"));
            Assert.Contains("config: SearchRadius = 5", Run("edit 1 1", "show"));
            Assert.Contains("config: SearchRadius = 100", Run("edit 1 200", "show"));
        }

        [Fact]
        public void RebindKey_CapturesTheNextNonTypingKey()
        {
            // Clicking the key button starts capture, and a key that types a character, such as A,
            // is ignored.
            Assert.Contains("[Press a key…]", Run("key F3", "click Settings", "click F3", "show"));
            Assert.Contains("[Press a key…]", Run("key A a", "show"));

            // F5 is bound and saved and the panel stays open, so the captured key does not also
            // toggle the panel.
            var shown = Run("key F5", "show");
            Assert.Contains("[F5]", shown);
            Assert.Contains("config: SearchKey = F5", shown);
            Assert.Contains(Open, shown);

            // Escape during capture keeps F5 and stays on the settings page; after that F3 does
            // nothing and F5 toggles the panel.
            shown = Run("click F5", "key Escape", "show");
            Assert.Contains("[F5]\n", shown);
            Assert.Contains("[Back]", shown);
            Assert.Contains(Open, Run("key F3", "show"));
            Assert.Contains(Closed, Run("key F5", "show"));
            Assert.Contains(Open, Run("key F5", "show"));

            // Back during capture ends it: Enter searches again and binds nothing.
            shown = Run("click Settings", "click F5", "click Back", "key Return", "show");
            Assert.Contains("Type an item name first.", shown);
            Assert.Contains("config: SearchKey = F5", shown);
        }
    }
}
