/*
 * Finds usable containers within a sphere and merges their items into one ScanResult, keyed by the
 * unlocalized m_name token. Stacks of the same type from several chests therefore sum into one
 * entry that lists every chest holding it. ScanResult then answers queries. Filter does a
 * case-insensitive substring match sorted by display name. Resolve tries, in order, a
 * still-matching selected suggestion, exact display-name matches, and finally the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ItemSearch
{
    /// <summary>One item type, possibly spread across several containers.</summary>
    internal sealed class ItemEntry
    {
        public string Token;                // m_name, unique identifier
        public string DisplayName;          // localized
        public Sprite Icon;
        public int Total;                   // summed stack size
        public readonly List<Container> Containers = new List<Container>();
    }

    internal sealed class ScanResult
    {
        public readonly Dictionary<string, ItemEntry> Items = new Dictionary<string, ItemEntry>();
        public int ContainerCount;

        /// <summary>Case-insensitive substring match against the localized name, sorted for display.</summary>
        public List<ItemEntry> Filter(string query)
        {
            // A null query becomes empty, and an empty query keeps every entry.
            query = query?.Trim() ?? "";
            return Items.Values
                .Where(e => query.Length == 0 || ContainerScanner.Matches(e, query))
                .OrderBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Entries a search should reveal: the highlighted suggestion, else an exact name, else the substring filter.</summary>
        public List<ItemEntry> Resolve(string query, string selectedToken)
        {
            query = query?.Trim() ?? "";
            // The selected token wins only while the text still equals its display name. For
            // example, if "Wood" is highlighted and the text is edited to "Woo", the lookup falls
            // through to the exact and substring checks.
            if (selectedToken != null && Items.TryGetValue(selectedToken, out var hot)
                && string.Equals(hot.DisplayName, query, StringComparison.CurrentCultureIgnoreCase))
                return new List<ItemEntry> { hot };
            // Unlike Filter, an empty query here reveals nothing.
            if (query.Length == 0) return new List<ItemEntry>();

            var exact = Items.Values.Where(e => string.Equals(e.DisplayName, query, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Several entries can be returned when different tokens localize to the same display
            // name.
            return exact.Count > 0 ? exact : Filter(query);
        }
    }

    internal static class ContainerScanner
    {
        private static readonly AccessTools.FieldRef<Container, ZNetView> ContainerNView
            = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        private static int _mask;
        private static int Mask
        {
            get
            {
                // Zero doubles as the "not yet computed" marker, so GetMask runs on the first
                // access.
                if (_mask == 0)
                    _mask = LayerMask.GetMask("piece", "piece_nonsolid", "vehicle", "Default");
                return _mask;
            }
        }

        public static bool Matches(ItemEntry entry, string query)
        {
            return entry.DisplayName.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public static ScanResult Scan(Vector3 center, float radius)
        {
            var result = new ScanResult();

            var seen = new HashSet<Container>();
            var hits = Physics.OverlapSphere(center, radius, Mask, QueryTriggerInteraction.Collide);
            float limit = radius * radius;

            foreach (var hit in hits)
            {
                var container = hit.GetComponentInParent<Container>();
                // One container can own several colliders. Adding it to seen before the other
                // checks ensures each container is examined once.
                if (container == null || !seen.Add(container)) continue;
                if (!IsUsable(container)) continue;
                if ((container.transform.position - center).sqrMagnitude > limit) continue;

                // Counts every container that passed both checks, including empty ones.
                result.ContainerCount++;

                foreach (var item in container.GetInventory().GetAllItems())
                {
                    if (item?.m_shared == null) continue;
                    string token = item.m_shared.m_name;
                    if (string.IsNullOrEmpty(token)) continue;

                    // The first stack met for a token fixes the entry's DisplayName and Icon.
                    if (!result.Items.TryGetValue(token, out var entry))
                    {
                        entry = new ItemEntry
                        {
                            Token = token,
                            DisplayName = Localize(token),
                            Icon = SafeIcon(item),
                        };
                        result.Items.Add(token, entry);
                    }
                    // With 20 wood in one chest and 30 in another, Total becomes 50 and Containers
                    // holds both chests.
                    entry.Total += item.m_stack;
                    // A chest holding several stacks of the same item is still listed once.
                    if (!entry.Containers.Contains(container))
                        entry.Containers.Add(container);
                }
            }

            return result;
        }

        private static bool IsUsable(Container container)
        {
            var nv = ContainerNView(container);
            return nv != null && nv.IsValid() && container.GetInventory() != null;
        }

        private static string Localize(string token)
        {
            var loc = Localization.instance;
            // Without a Localization instance, the raw token is shown as the name.
            return loc == null ? token : loc.Localize(token);
        }

        // GetIcon touches sprites; never let one bad asset take the whole panel down.
        private static Sprite SafeIcon(ItemDrop.ItemData item)
        {
            try { return item.GetIcon(); }
            catch { return null; }
        }
    }
}
