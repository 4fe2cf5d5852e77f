// Stand-in for the game's Piece creator, PrivateArea (ward), Vagon (cart), TombStone, Ship and
// UIGamePad (what 005 calls).
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    private long m_creator;

    public long GetCreator() => m_creator;
}

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    // The ward's creator and the players it permits.
    public bool HaveLocalAccess()
    {
        long id = Game.instance.GetPlayerProfile().GetPlayerID();
        return (m_piece != null && m_piece.GetCreator() == id) || m_permitted.Contains(id);
    }

    // False where an active ward that the local player has no access to covers the point.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        }
        return true;
    }
}

public partial class Vagon : MonoBehaviour
{
    public Container m_container;

    public bool InUse() => m_container != null && m_container.IsInUse();
}

public partial class TombStone : MonoBehaviour { }

public partial class Ship : MonoBehaviour { }

public partial class UIGamePad : MonoBehaviour { }
