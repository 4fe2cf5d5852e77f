using System.Runtime.CompilerServices;
using HarmonyLib;

namespace NordVPO.Patches;

/// <summary>
/// Equipment visuals cache: VisEquipment.UpdateEquipmentVisuals reads the equipment of a networked
/// character from its ZDO only when the ZDO's data changed since the last read.
/// </summary>
[HarmonyPatch]
public static class VisEquipmentDataPatch
{
    private sealed class Seen
    {
        public ZDO Zdo = null!;
        public uint Revision;
    }

    private static readonly ConditionalWeakTable<VisEquipment, Seen> Read = new();

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    [HarmonyPrefix]
    private static bool UpdateEquipmentVisuals_Prefix(VisEquipment __instance)
    {
        ZDO zdo = __instance.m_nview != null ? __instance.m_nview.GetZDO() : null;
        // Without a ZDO the game reads the local equipment fields, which cost nothing to read.
        if (zdo == null) return true;
        Seen seen = Read.GetOrCreateValue(__instance);
        if (seen.Zdo == zdo && seen.Revision == zdo.DataRevision) return false;
        seen.Zdo = zdo;
        seen.Revision = zdo.DataRevision;
        return true;
    }
}
