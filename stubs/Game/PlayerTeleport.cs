// Stand-in for the player's teleport (what 003 uses): while teleporting the loading screen is up;
// the player arrives once every object around the target exists.
using UnityEngine;

public partial class Player : Humanoid
{
    public bool m_teleporting;
    public Vector3 m_teleportTargetPos;

    public bool IsTeleporting() => m_teleporting;

    public void TeleportTo(Vector3 pos)
    {
        m_teleporting = true;
        m_teleportTargetPos = pos;
    }

    public void Update()
    {
        UpdateTeleport(Time.deltaTime);
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting || ZNetScene.instance == null) return;
        if (!ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        transform.position = m_teleportTargetPos;
        m_teleporting = false;
    }
}
