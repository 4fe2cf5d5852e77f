// Stand-in for the game's zone system (what 003 uses): ZoneSystem's instance and zone size, the
// zone of a point and a zone's centre, Vector2s zone coordinates and SimulationDistance (the
// zones simulated around a point: a near square and a far ring).
using System;
using UnityEngine;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s v && this == v;
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";

    // Zones are Vector2i in the older parts of the stand-in game and Vector2s in the newer ones.
    public static implicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
}

public partial class SimulationDistance
{
    public SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }

    /// <summary>Zones around the centre zone that are fully simulated (1 = the 3x3 zones).</summary>
    public int NearSimulationDistance { get; }
    /// <summary>Further zones around the near square whose distant objects are loaded.</summary>
    public int FarSimulationDistance { get; }
    public bool IsClassic { get; }
}

public partial class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;
    public static ZoneSystem instance => s_instance;

    public float m_zoneSize = c_ZoneSize;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public void Update() { }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
}
