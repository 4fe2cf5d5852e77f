// Stand-in for the game's Ship (what 002 patches): its Awake, which finds the ship's net view.
using UnityEngine;

public partial class Ship : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
}
