using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QuickStack
{
    // A small square in the top-left corner of each grid element that holds a locked item.
    internal static class LockMarkers
    {
        private const string MarkerName = "QuickStackLock";

        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");

        // Shows the marker on the elements of locked items and hides it on the others; with
        // LockEnabled off every marker is hidden.
        internal static void Refresh(InventoryGrid grid)
        {
            var inv = grid.GetInventory();
            var elements = Elements != null ? Elements.GetValue(grid) as List<InventoryGrid.Element> : null;
            if (inv == null || elements == null)
            {
                return;
            }
            foreach (var e in elements)
            {
                if (e.m_go == null)
                {
                    continue;
                }
                var item = inv.GetItemAt(e.m_pos.x, e.m_pos.y);
                bool show = Plugin.LockEnabled.Value && Locks.IsLocked(item);
                var marker = e.m_go.transform.Find(MarkerName);
                // Markers are only made for elements that need one.
                if (marker == null && show)
                {
                    marker = Make(e.m_go.transform);
                }
                if (marker != null)
                {
                    marker.gameObject.SetActive(show);
                }
            }
        }

        private static Transform Make(Transform element)
        {
            var go = new GameObject(MarkerName, typeof(RectTransform), typeof(Image));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(element, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(10f, 10f);
            rt.anchoredPosition = new Vector2(2f, -2f);
            var img = go.GetComponent<Image>();
            img.color = new Color(1f, 0.35f, 0.25f, 0.9f);
            // Clicks go through to the item below.
            img.raycastTarget = false;
            return rt;
        }
    }
}
