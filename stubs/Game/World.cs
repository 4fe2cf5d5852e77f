// Stand-in for the game's locations, character equipment visuals and clutter (what 003 uses):
// Location (a dungeon or village placed in a zone) with the search for a zone's location,
// VisEquipment (shows the equipment a character's ZDO holds) and ClutterSystem (grass prefabs).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Location : MonoBehaviour
{
    public static readonly List<Location> s_allLocations = new List<Location>();

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    /// <summary>The first location whose position lies in the zone, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Location GetZoneLocation(Vector2s zone)
    {
        foreach (Location location in s_allLocations)
            if (location != null && (Vector2s)ZoneSystem.GetZone(location.transform.position) == zone) return location;
        return null;
    }
}

public partial class VisEquipment : MonoBehaviour
{
    public ZNetView m_nview;

    /// <summary>What the local character wears (used without a ZDO).</summary>
    public string m_rightItem = "";
    public string m_leftItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_helmetItem = "";

    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    /// <summary>Shows what the ZDO (or, without one, the local fields) says is equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentVisuals()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            m_currentRightItemHash = zdo.GetInt("RightItem");
            m_currentLeftItemHash = zdo.GetInt("LeftItem");
            m_currentChestItemHash = zdo.GetInt("ChestItem");
            m_currentLegItemHash = zdo.GetInt("LegItem");
            m_currentHelmetItemHash = zdo.GetInt("HelmetItem");
            return;
        }
        m_currentRightItemHash = Hash(m_rightItem);
        m_currentLeftItemHash = Hash(m_leftItem);
        m_currentChestItemHash = Hash(m_chestItem);
        m_currentLegItemHash = Hash(m_legItem);
        m_currentHelmetItemHash = Hash(m_helmetItem);
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
}

public partial class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public partial class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
    }

    private static ClutterSystem s_instance;
    public static ClutterSystem instance => s_instance;

    public List<Clutter> m_clutter = new List<Clutter>();

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
