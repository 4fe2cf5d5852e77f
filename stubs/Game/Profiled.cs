// Stand-in for the members of the game's network, scene and player classes that 003's profiler
// hooks or samples: per-frame updates, the network statistics of the connection to the server
// (none when this game is the server), the scene's ZDO-destroyed handler, ZNetView.Destroy and
// InventoryGui.Update.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A peer's connection: its send queue and the quality the transport reports.</summary>
public partial interface ISocket
{
    int GetSendQueueSize();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

public partial class ZNetPeer
{
    public ISocket m_socket;
}

public partial class ZNet : MonoBehaviour
{
    public void FixedUpdate() { }
    public void LateUpdate() { }

    /// <summary>The server's peer on a client; none when this game is the server.</summary>
    public ZNetPeer GetServerPeer() => IsServer() ? null : GetPeers().FirstOrDefault();

    /// <summary>The connection to the server as its socket reports it; all 0 without one.</summary>
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = outByteSec = inByteSec = 0f;
        ping = 0;
        GetServerPeer()?.m_socket?.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outByteSec, out inByteSec);
    }
}

public partial class ZDOMan
{
    /// <summary>ZDOs sent and received over the last second (no peers here, so they stay as set).</summary>
    public int m_zdosSentLastSec;
    public int m_zdosRecvLastSec;

    public void Update(float dt) { }

    public void GetAverageStats(out float sentZdos, out float recvZdos)
    {
        sentZdos = m_zdosSentLastSec;
        recvZdos = m_zdosRecvLastSec;
    }
}

public partial class ZNetScene : MonoBehaviour
{
    /// <summary>A ZDO was destroyed (here or by its owner elsewhere): its object goes too.</summary>
    public void OnZDODestroyed(ZDO zdo)
    {
        ZNetView view = FindInstance(zdo);
        RemoveInstance(zdo);
        if (view != null)
        {
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }
}

public partial class Player : Humanoid
{
    public void LateUpdate() { }
}

public partial class InventoryGui : MonoBehaviour
{
    public void Update() { }
}

public partial class ZNetView : MonoBehaviour
{
    /// <summary>Removes this object and its ZDO from the world.</summary>
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}
