// Stand-in for the game's network layer (what 002 calls): a ZDO sent to one peer at once, and an
// RPC that arrives from another peer.
using System;

public partial class ZDOMan
{
    public void ForceSendZDO(long peerID, ZDOID id) => m_forceSent.Add(id);
}

public partial class ZNetView
{
    /// <summary>An RPC from another peer: the local handler runs with that peer as the sender.</summary>
    public void HandleRoutedRPC(long senderPeerID, string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = senderPeerID;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}
