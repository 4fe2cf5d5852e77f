using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuickStack
{
    // Pure helpers for Stacker and Sorter: no game state, only the values they are given.
    internal static class Logic
    {
        /// <summary>
        /// Sort order of the item types; a type not listed sorts after all of them.
        /// </summary>
        private static readonly string[] Categories =
        {
            "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Attach_Atgeir",
            "Shield", "Ammo", "Tool", "Torch", "Helmet", "Chest", "Legs", "Shoulder", "Hands",
            "Utility", "Trinket", "Consumable", "Fish", "Material", "AmmoNonEquipable", "Trophy",
            "Customization", "Misc"
        };

        // The counts packed into full stacks: 30, 25 and 10 with maxStack 50 give 50 and 15.
        internal static List<int> MergeStacks(List<int> stacks, int maxStack)
        {
            // A max below 1 would never fill; each item then keeps its own stack.
            maxStack = Math.Max(1, maxStack);
            int total = 0;
            foreach (var s in stacks)
            {
                total += Math.Max(0, s);
            }
            var merged = new List<int>();
            for (; total > 0; total -= maxStack)
            {
                merged.Add(Math.Min(total, maxStack));
            }
            return merged;
        }

        // Order key of an item type name (ItemType.ToString()).
        internal static int Category(string itemType)
        {
            int i = Array.IndexOf(Categories, itemType);
            return i < 0 ? Categories.Length : i;
        }

        // Row-major cell indices of rows [firstRow, endRow) that are not fixed, in order.
        internal static List<int> FreeCells(int width, int firstRow, int endRow, HashSet<int> fixedCells)
        {
            var cells = new List<int>();
            for (int i = firstRow * width; i < endRow * width; i++)
            {
                if (!fixedCells.Contains(i))
                {
                    cells.Add(i);
                }
            }
            return cells;
        }

        // Comma-separated names, trimmed; empty entries are dropped.
        internal static List<string> ParseList(string text)
        {
            var list = new List<string>();
            foreach (var s in (text ?? "").Split(','))
            {
                var t = s.Trim();
                if (t.Length > 0)
                {
                    list.Add(t);
                }
            }
            return list;
        }

        // True when an entry equals (ignoring case) the object name without "(Clone)", the raw
        // m_name or the localized name.
        internal static bool Matches(List<string> list, string objName, string rawName, string localizedName)
        {
            string obj = (objName ?? "").Replace("(Clone)", "").Trim();
            foreach (var e in list)
            {
                if (string.Equals(e, obj, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e, rawName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e, localizedName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // One line for the centre message and the log, e.g.
        // "12 items into 2 of 3 containers within 10 m (1 refused, 2 locked)".
        internal static string Summary(float radius, int found, int moved, int hit, int refused, int silent, int locked, bool single)
        {
            string where = single
                ? "the open container"
                : found + (found == 1 ? " container" : " containers") + " within "
                  + radius.ToString("0.#", CultureInfo.InvariantCulture) + " m";
            string text = found == 0 && !single
                ? "No containers within " + radius.ToString("0.#", CultureInfo.InvariantCulture) + " m"
                : moved + (moved == 1 ? " item" : " items") + " into " + (single ? "" : hit + " of ") + where;
            var notes = new List<string>();
            if (refused > 0) notes.Add(refused + " refused");
            if (silent > 0) notes.Add(silent + " no answer");
            if (locked > 0) notes.Add(locked + " locked");
            return notes.Count > 0 ? text + " (" + string.Join(", ", notes) + ")" : text;
        }
    }
}
