/*
 * Checks item-name resolution, chest scanning and the particle density of guide lines.
 * ResolveTests builds a ScanResult by hand from $wood and $woodpile, whose names share a prefix,
 * so that exact and substring matching can be told apart. ScanTests and DensityTests place chests
 * through the example's commands and then read the scan or the printed guides.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ItemSearch.Tests
{
    public class ResolveTests
    {
        private static ScanResult Result()
        {
            var result = new ScanResult();
            foreach (var (token, name) in new[] { ("$wood", "Wood"), ("$woodpile", "Wood pile") })
                result.Items.Add(token, new ItemEntry { Token = token, DisplayName = name });
            return result;
        }

        private static string Tokens(System.Collections.Generic.List<ItemEntry> entries) => string.Join(",", entries.Select(e => e.Token));

        [Fact]
        public void SelectedRowWinsOnlyWhileItsNameIsShown()
        {
            // The selected token wins while the query equals its name, ignoring case and
            // surrounding spaces; once the text names another item, matching falls back to names.
            Assert.Equal("$woodpile", Tokens(Result().Resolve("wood PILE ", "$woodpile")));
            Assert.Equal("$wood", Tokens(Result().Resolve("Wood", "$woodpile")));
        }

        [Fact]
        public void ExactNameWinsOverSubstring()
        {
            // An exact name match, ignoring case, excludes longer names that contain it; without
            // one, every name that contains the text is returned.
            Assert.Equal("$wood", Tokens(Result().Resolve("WOOD", null)));
            Assert.Equal("$wood,$woodpile", Tokens(Result().Resolve("oo", null)));
        }

        [Fact]
        public void EmptyQueryRevealsNothing()
        {
            // A blank query resolves to nothing but filters to every item.
            Assert.Empty(Result().Resolve("  ", null));
            Assert.Equal(2, Result().Filter("  ").Count);
        }
    }

    public class ScanTests : World
    {
        private ScanResult Scan() => ContainerScanner.Scan(new Vector3(0f, 0f, 0f), 50f);

        [Fact]
        public void StacksInOneChestCountItOnce()
        {
            // Two stacks in one chest add to the total (20+30+5 = 55), but that chest is counted
            // only once.
            Run("chest 3 0 $wood*20 $wood*30", "chest 0 4 $wood*5");
            var wood = Scan().Items["$wood"];
            Assert.Equal(55, wood.Total);
            Assert.Equal(2, wood.Containers.Count);
        }

        [Fact]
        public void ChestOutsideTheRadiusIsSkippedThoughItsColliderReaches()
        {
            Run("chest 60 0 $wood*1");
            // Widening the collider to 15 m brings its edge to 45 m, inside the 50 m radius, yet
            // the chest is skipped, so distance is measured from the chest itself, which is 60 m
            // away.
            Game.Chests[0].gameObject.GetComponentInChildren<SphereCollider>(true).radius = 15f;
            Assert.Equal(0, Scan().ContainerCount);
        }

        [Fact]
        public void ChestWithoutValidViewIsSkipped()
        {
            Run("chest 3 0 $wood*1", "chest 0 4 $stone*1");
            // Only the chest with the invalid network view drops out, together with its items.
            Game.Chests[0].GetComponent<ZNetView>().m_valid = false;
            var result = Scan();
            Assert.Equal(1, result.ContainerCount);
            Assert.Equal(new[] { "$stone" }, result.Items.Keys);
        }

        [Fact]
        public void ItemWhoseIconThrowsStillLists()
        {
            Run("chest 3 0");
            Game.Chests[0].GetInventory().GetAllItems().Add(new ItemDrop.ItemData
                { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$broken" }, m_stack = 2 });
            Assert.Null(Scan().Items["$broken"].Icon);
        }
    }

    public class DensityTests : World
    {
        [Fact]
        public void LongLinesGetProportionallyMoreParticles()
        {
            // The prefab's systems start at rates 10 and 4, maxima 50 and 20.
            var shown = Run("chest 20 0 $wood*1", "chest 3 0 $wood*1", "key F3", "edit 1 $wood", "key Return", "show");
            // With no lang entry, the display name of $wood is the token itself. The line to the
            // chest at 20 m is about 20.006 m long, and its rates come out about 4.001 times the
            // prefab's (40.01 and 16.01) with maxima rounded up (200.05 to 201, 80.02 to 81),
            // while the 3 m line keeps the prefab's values.
            Assert.Contains("-> (20.0, 0.6, 0.0) rate 40.01/16.01 max 201/81", shown);
            Assert.Contains("-> (3.0, 0.6, 0.0) rate 10/4 max 50/20", shown);
        }
    }
}
