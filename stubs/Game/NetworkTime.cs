// Stand-in for the game's network time (ZNet.GetTime, what the parts call) and the ZDO keys
// (ZDOVars) the stand-ins keep their state under.
using System;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    // World time in seconds, as a new world starts it; it runs with the frames.
    private double m_netTime = 2040.0;

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    }


}

public static partial class ZDOVars
{
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_growStart = "GrowStart".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
}
