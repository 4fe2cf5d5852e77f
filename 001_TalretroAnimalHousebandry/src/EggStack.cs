/*
 * Keeps chicken eggs apart in inventories and on the ground when their infertile or laid-on-straw
 * marks differ. Sig packs the two custom-data marks into a small signature, and every patch
 * compares signatures instead of the keys themselves. The IsSameType postfix can only turn a match
 * into a mismatch. The AddItem prefixes put the item being added into a thread-static, so the
 * FindFreeStackItem postfix can look for a stack with the same signature. The finalizers restore
 * the previous value afterwards. AutoStackItems is skipped for every egg drop, so eggs lying on
 * the ground never merge.
 */
using System.Reflection;
using HarmonyLib;

namespace Talretro.AnimalHousebandry
{
    // Keeps eggs with different marks (infertile, laid on straw) in separate
    // stacks. Merging is blocked in IsSameType, FindFreeStackItem and
    // AutoStackItems.
    internal static class EggStack
    {
        /// <summary>
        /// Null outside AddItem. Each prefix saves the previous value and each finalizer puts it
        /// back, so nested AddItem calls see their own item and the outer value returns on exit.
        /// </summary>
        [System.ThreadStatic] internal static ItemDrop.ItemData Incoming;

        /// <summary>
        /// Custom-data keys other than the two marks are ignored. Examples: infertile only gives 1,
        /// straw only gives 2, both give 3, and no custom data gives 0.
        /// </summary>
        internal static int Sig(ItemDrop.ItemData it)
        {
            if (it == null || it.m_customData == null || it.m_customData.Count == 0)
            {
                return 0;
            }
            int s = 0;
            if (it.m_customData.ContainsKey(Hens.KeyInfertile))
            {
                s |= 1;
            }
            if (it.m_customData.ContainsKey(Hens.KeyStraw))
            {
                s |= 2;
            }
            return s;
        }

        /// <summary>
        /// An unbound config entry (null) counts as enabled.
        /// </summary>
        internal static bool On
        {
            get { return Plugin.HenEnabled == null || Plugin.HenEnabled.Value; }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "IsSameType")]
    internal static class EggSameType_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            // Runs only when vanilla already said the types match, so this can narrow a match but
            // never create one.
            if (!__result || !EggStack.On)
            {
                return;
            }
            if (EggStack.Sig(__instance) != EggStack.Sig(other))
            {
                __result = false;
            }
        }
    }

    // The incoming item rides in a thread-static so the FindFreeStackItem
    // postfix can read it without changing any method signatures.
    [HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData) })]
    internal static class EggAddItem_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            // Saving the outer value lets a nested AddItem call restore it.
            __state = EggStack.Incoming;
            EggStack.Incoming = item;
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(ItemDrop.ItemData __state, System.Exception __exception)
        {
            // A finalizer runs whether or not AddItem threw, so Incoming is always restored.
            // Returning __exception rethrows it unchanged.
            EggStack.Incoming = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class EggAddItemAt_Patch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = EggStack.Incoming;
            EggStack.Incoming = item;
        }

        [HarmonyFinalizer]
        private static System.Exception Finalizer(ItemDrop.ItemData __state, System.Exception __exception)
        {
            EggStack.Incoming = __state;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "FindFreeStackItem")]
    internal static class EggFindStack_Patch
    {
        private static readonly FieldInfo _inv = AccessTools.Field(typeof(Inventory), "m_inventory");

        [HarmonyPostfix]
        private static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            // Null when FindFreeStackItem is called from outside AddItem. In that case the vanilla
            // result stands.
            ItemDrop.ItemData item = EggStack.Incoming;
            if (__result == null || item == null || !EggStack.On)
            {
                return;
            }
            int sig = EggStack.Sig(item);
            // The stack vanilla chose already has the same signature, so it is kept.
            if (EggStack.Sig(__result) == sig)
            {
                return;
            }
            ItemDrop.ItemData match = null;
            // The inventory's private list is read by reflection. If the field or the list is
            // missing, match stays null and no existing stack is offered.
            System.Collections.Generic.List<ItemDrop.ItemData> contents = _inv == null ? null : _inv.GetValue(__instance) as System.Collections.Generic.List<ItemDrop.ItemData>;
            if (contents != null)
            {
                foreach (ItemDrop.ItemData it in contents)
                {
                    // Repeats the vanilla stacking tests (name, quality, free room, world level)
                    // and adds the signature test. The first qualifying stack in list order wins.
                    if (it.m_shared.m_name == name && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize && it.m_worldLevel == worldLevel && EggStack.Sig(it) == sig)
                    {
                        match = it;
                        break;
                    }
                }
            }
            __result = match;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    internal static class EggAutoStack_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemDrop __instance)
        {
            // Returning false skips vanilla AutoStackItems for every egg drop, even eggs with the
            // same signature.
            return !EggStack.On || !Hens.IsEgg(__instance);
        }
    }
}
