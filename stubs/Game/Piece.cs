// Stand-in for the game's Piece (what the parts call): every placed piece in s_allPieces, and the
// ghost layer of a piece still being placed.
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : StaticTarget
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static int s_ghostLayer;

    private ZNetView m_nview;


    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (s_ghostLayer == 0)
        {
            s_ghostLayer = LayerMask.NameToLayer("ghost");
        }
    }

    public void OnDestroy()
    {
        s_allPieces.Remove(this);
    }
}
