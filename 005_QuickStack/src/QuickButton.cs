/*
 * Builds up to three extra buttons by cloning the game's place-stacks button: quick-stack and sort
 * buttons on the player panel, and a chest-sort button beside place-stacks in its own parent.
 * Create clones and wires them once and keeps them in static fields. Apply then shows or hides
 * each one from config, places it and styles it, and it can be called again whenever settings
 * change. Clicks go to Stacker.Run, Sorter.Run and Sorter.RunContainer; the player buttons are
 * centred between the armor and weight texts when both exist, with the sort button stacked below.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuickStack
{
    // UI buttons: "Quick Stack" plus "Sort" (player grid card) and "Chest" (container header). Logic stays in Stacker / Sorter.
    internal static class QuickButton
    {
        /// <summary>
        /// Spacing in parent-local units, both between the quick-stack and sort buttons and between
        /// place-stacks and the chest-sort button.
        /// </summary>
        private const float Gap = 4f;

        private static GameObject _qs;
        private static GameObject _sort;
        private static GameObject _chestSort;
        /// <summary>
        /// Kept after Create so that ApplyChestSort can measure the place-stacks button's current
        /// world corners each time it runs.
        /// </summary>
        private static RectTransform _stackSrc;

        /// <summary>
        /// Apply returns early until this has set both player buttons. If the place-stacks button
        /// has no RectTransform parent, the chest-sort button is skipped and stays null.
        /// </summary>
        internal static void Create(InventoryGui gui)
        {
            var src = gui.m_stackAllButton;
            var parent = gui.m_player;
            if (src == null || parent == null)
            {
                Plugin.Log.LogWarning("Place Stacks button or inventory panel not found; no Quick Stack button.");
                return;
            }
            _qs = Make(src, parent, "QuickStackButton", Stacker.Run);
            _sort = Make(src, parent, "QuickStackSortButton", Sorter.Run);
            _stackSrc = src.GetComponent<RectTransform>();
            var chestParent = _stackSrc != null ? _stackSrc.parent as RectTransform : null;
            _chestSort = chestParent != null
                ? Make(src, chestParent, "QuickStackChestSortButton", Sorter.RunContainer)
                : null;
            Apply();
        }

        /// <summary>
        /// Clones src under parent without keeping its world position, then rewires the copy so
        /// that only the given onClick handler runs.
        /// </summary>
        private static GameObject Make(Button src, RectTransform parent, string name, UnityEngine.Events.UnityAction onClick)
        {
            var go = Object.Instantiate(src.gameObject, parent, false);
            go.name = name;
            // The clone of a disabled place-stacks button comes out inactive; force it visible.
            go.SetActive(true);
            var btn = go.GetComponent<Button>();
            // The clone also carries the original's persistent onClick event (bound to StackAll).
            // Silence it first; otherwise each click ran the game's StackAll and our handler too.
            for (int i = 0; i < btn.onClick.GetPersistentEventCount(); i++)
            {
                btn.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            }
            // RemoveAllListeners clears only listeners added from code, which is why the
            // persistent ones are switched off in the loop above.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(onClick);
            btn.interactable = true;
            // The clone also carries the original's UIGamePad binding, which still
            // targets the source button; drop it.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matched by type name, so this class needs no compile-time reference to that
                // component type.
                if (mb != null && mb.GetType().Name == "UIGamePad")
                    Object.Destroy(mb);
            }
            // As the last sibling, the clone is drawn on top of the parent's other children.
            go.transform.SetAsLastSibling();
            return go;
        }

        // Placement and style, from config.
        internal static void Apply()
        {
            // Nothing to place until Create has succeeded.
            if (_qs == null || _sort == null)
            {
                return;
            }
            ApplyChestSort();
            var gui = InventoryGui.instance;
            float size = Plugin.ButtonSize.Value;
            Color color = TextColor(gui);
            _qs.SetActive(Plugin.ShowButton.Value);
            _sort.SetActive(Plugin.ShowSortButton.Value);

            // Positions are worked out in the parent's local space relative to its rect centre,
            // because Style anchors every button at the centre.
            var parentRt = _qs.GetComponent<RectTransform>().parent as RectTransform;
            var parentCenter = parentRt.rect.center;
            Vector2 center;
            if (TryMidpoint(gui, out Vector3 mid))
            {
                var p = parentRt.InverseTransformPoint(mid); // world to parent-local
                center = new Vector2(p.x - parentCenter.x, p.y - parentCenter.y);
            }
            else
            {
                // Fallback near the bottom-right corner: with size 40, the centre sits 30 units
                // left of the right edge and 30 units above the bottom.
                center = new Vector2(parentRt.rect.xMax - size * 0.5f - 10f - parentCenter.x,
                    parentRt.rect.yMin + size * 0.5f + 10f - parentCenter.y);
            }
            // The configured offset moves both player buttons, whichever way the centre was found.
            center += Plugin.ButtonOffset.Value;
            Style(_qs, Plugin.ButtonLabel.Value, size, color, center);
            // With size 40 and Gap 4, the sort button's centre is 44 units below the quick-stack
            // button's.
            Style(_sort, Plugin.SortText.Value, size, color, center + new Vector2(0, -(size + Gap)));
        }

        // Chest sort sits to the right of place-stacks (same mid-height row), nudged by ChestSortNudge.
        private static void ApplyChestSort()
        {
            if (_chestSort == null || _stackSrc == null)
            {
                return;
            }
            var gui = InventoryGui.instance;
            float size = Plugin.ButtonSize.Value;
            _chestSort.SetActive(Plugin.ShowChestSortButton.Value);
            var cell = _chestSort.transform.parent as RectTransform; // the container's header row

            // Each world corner is mapped into the header row's space, and the maximum x and the y
            // range are taken, so the box stays right even if the two rects differ in scale.
            var corners = new Vector3[4];
            _stackSrc.GetWorldCorners(corners);
            float rightLocal = float.MinValue;
            float yMinLocal = float.MaxValue, yMaxLocal = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                var p = cell.InverseTransformPoint(corners[i]);
                rightLocal = Mathf.Max(rightLocal, p.x);
                yMinLocal = Mathf.Min(yMinLocal, p.y);
                yMaxLocal = Mathf.Max(yMaxLocal, p.y);
            }
            var cellCenter = cell.rect.center;
            // x puts the button's left edge Gap units right of place-stacks, and y is the middle
            // of place-stacks' height. Both are then made relative to the cell centre for centre
            // anchoring.
            var center = new Vector2(rightLocal + Gap + size * 0.5f - cellCenter.x, (yMinLocal + yMaxLocal) * 0.5f - cellCenter.y)
                         + Plugin.ChestSortNudge.Value;
            Style(_chestSort, Plugin.SortText.Value, size, TextColor(gui), center);
        }

        /// <summary>
        /// Sets the label and colour on every legacy Text and TextMeshPro child, inactive ones
        /// included, and auto-sizes the text between 8 and half the button size. The button becomes
        /// a size-by-size square pivoted at the parent's centre, so pos is an offset from that
        /// centre.
        /// </summary>
        private static void Style(GameObject go, string label, float size, Color color, Vector2 pos)
        {
            foreach (var t in go.GetComponentsInChildren<Text>(true))
            {
                t.text = label;
                t.color = color;
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 8;
                t.resizeTextMaxSize = Mathf.RoundToInt(size * 0.5f);
            }
            foreach (var t in go.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                t.text = label;
                t.color = color;
                t.enableAutoSizing = true;
                t.fontSizeMin = 8;
                t.fontSizeMax = size * 0.5f;
            }
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.localScale = Vector3.one;
            rt.anchoredPosition = pos;
        }

        /// <summary>
        /// Order of choice: the config hex string, with a leading # added if it lacks one; then the
        /// armor text's colour made opaque; then a fixed warm colour.
        /// </summary>
        private static Color TextColor(InventoryGui gui)
        {
            var text = Plugin.TextColor.Value;
            if (!string.IsNullOrEmpty(text))
            {
                // A string that does not parse falls through to the armor colour instead of
                // failing.
                if (ColorUtility.TryParseHtmlString(text.StartsWith("#") ? text : "#" + text, out Color color))
                {
                    return color;
                }
            }
            if (gui != null && gui.m_armor != null)
            {
                var c = gui.m_armor.color;
                c.a = 1f;
                return c;
            }
            return new Color(1f, 0.85f, 0.3f, 1f);
        }

        /// <summary>
        /// World-space point halfway between the centres of the armor and weight texts; returns
        /// false if the GUI or either text is missing.
        /// </summary>
        private static bool TryMidpoint(InventoryGui gui, out Vector3 mid)
        {
            mid = Vector3.zero;
            if (gui == null || gui.m_armor == null || gui.m_weight == null)
            {
                return false;
            }
            mid = (Center(gui.m_armor.rectTransform) + Center(gui.m_weight.rectTransform)) * 0.5f;
            return true;
        }

        private static Vector3 Center(RectTransform r)
        {
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            // The average of the four world corners is the rect's centre.
            return (c[0] + c[1] + c[2] + c[3]) * 0.25f;
        }
    }
}
