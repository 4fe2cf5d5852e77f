/*
 * Simulates a hanging chain of points with Verlet integration, with point 0 pinned to a smoothed
 * copy of the anchor. Step low-pass filters the anchor in two stages and splits the frame into
 * substeps. In each substep it moves the free points by their damped, clamped velocity plus
 * gravity and sway, then repeatedly enforces the segment lengths and a back limit on ship-local Z.
 * Render adds back the gap between the real and the smoothed anchor, fading it out along the
 * chain.
 */
using System;
using UnityEngine;

namespace ShipLantern
{
    public sealed class ChainMath
    {
        public Vector3[] P;
        public Vector3[] Prev;
        /// <summary>
        /// Holds one entry per segment; callers fill it before the first Reset or Step because
        /// Reset reads it.
        /// </summary>
        public float[] SegLen;
        private Vector3[] Vel;
        private Vector3[] Vel2;
        /// <summary>
        /// U and V are the two low-pass stages. Vprev is V from the previous step, used to move the
        /// pinned point across substeps.
        /// </summary>
        private Vector3 U, V, Vprev;
        private bool init;

        // Offset between the real anchor and the smoothed one, faded out along the chain
        // when rendering so the top stays attached to the anchor.
        public Vector3 RenderOffset;

        public ChainMath(int points)
        {
            P = new Vector3[points];
            Prev = new Vector3[points];
            SegLen = new float[points - 1];
            Vel = new Vector3[points];
            Vel2 = new Vector3[points];
        }

        public void Reset(Vector3 anchor)
        {
            P[0] = anchor;
            for (int i = 1; i < P.Length; i++) P[i] = P[i - 1] + Vector3.down * SegLen[i - 1];
            Array.Copy(P, Prev, P.Length);
            U = V = Vprev = anchor;
            init = true;
            RenderOffset = Vector3.zero;
        }

        public Vector3 Render(int i)
        {
            // The weight is 1 at the top and 0 at the last point; with 5 points, i=2 gives w=0.5.
            float w = 1f - (float)i / (P.Length - 1);
            return P[i] + RenderOffset * (w < 0f ? 0f : w);
        }

        public void Step(float dt, Vector3 anchor, Matrix4x4 w2l, Matrix4x4 l2w, Vector3 shipRight, Vector3 shipForward, float time,
            float gravity, float damping, float sway, float backLimit, float smoothing, int iterations, float blur = 0f)
        {
            if (!init) Reset(anchor);
            // teleport or large jump: start over from the anchor
            if ((P[0] - anchor).sqrMagnitude > 25f) Reset(anchor);
            // With no elapsed time the chain stays frozen, but the rendered top still follows the
            // anchor.
            if (dt <= 0f)
            {
                RenderOffset = anchor - P[0];
                return;
            }
            // Clamping dt caps how far one long frame can push the chain.
            dt = Mathf.Min(dt, 0.1f);

            // Frame-rate-independent two-stage low-pass on the anchor.
            Vprev = V;
            if (smoothing > 1e-4f)
            {
                // For dt 0.02 and smoothing 0.2, a = 1 - exp(-0.2) ≈ 0.18 per stage.
                float a = 1f - Mathf.Exp(-dt / (smoothing * 0.5f));
                U = Vector3.Lerp(U, anchor, a);
                V = Vector3.Lerp(V, U, a);
            }
            else U = V = anchor;

            // Fine physics substeps for the verlet chain; the anchor is interpolated across them.
            int sub = Mathf.Clamp(Mathf.CeilToInt(dt / 0.008f), 1, 12);
            // For dt 0.05 there are ceil(6.25)=7 substeps, each about 0.0071 s.
            float subDt = dt / sub;
            float subH = Mathf.Exp(-damping * subDt);
            // The limit comes from the smoothed anchor once per Step and is shared by all
            // substeps.
            float minZ = w2l.MultiplyPoint3x4(V).z - backLimit;

            for (int sst = 1; sst <= sub; sst++)
            {
                // The pinned point reaches V on the last substep.
                Vector3 eff = Vector3.Lerp(Vprev, V, (float)sst / sub);
                P[0] = eff;
                // Setting Prev too gives point 0 zero velocity.
                Prev[0] = eff;
                Vector3 grav = Vector3.down * 9.81f * gravity;
                Vector3 swayV = (shipRight * Mathf.Sin(time * 1.3f) + shipForward * Mathf.Sin(time * 0.9f + 1f)) * sway;
                for (int i = 1; i < P.Length; i++) Vel[i] = (P[i] - Prev[i]) * subH;
                Vel[0] = Vector3.zero;
                // blur velocities with their neighbours to damp high-frequency jitter
                if (blur > 0f)
                {
                    for (int i = 1; i < P.Length; i++)
                    {
                        Vector3 before = Vel[i - 1];
                        Vector3 after = i + 1 < P.Length ? Vel[i + 1] : Vel[i];
                        Vel2[i] = Vel[i] * (1f - blur) + (before + after) * (0.5f * blur);
                    }
                    for (int i = 1; i < P.Length; i++) Vel[i] = Vel2[i];
                }
                for (int i = 1; i < P.Length; i++)
                {
                    Vector3 dv = Vel[i];
                    float m = dv.magnitude;
                    // Caps each point's carried displacement at 0.4 per substep.
                    if (m > 0.4f) dv *= 0.4f / m;
                    Prev[i] = P[i];
                    P[i] += dv + (grav + swayV) * (subDt * subDt);
                }

                for (int it = 0; it < iterations; it++)
                {
                    for (int i = 0; i < P.Length - 1; i++)
                    {
                        Vector3 delta = P[i + 1] - P[i];
                        float dist = delta.magnitude;
                        if (dist < 1e-5f) continue;
                        Vector3 corr = delta * ((dist - SegLen[i]) / dist);
                        // Point 0 is pinned, so point 1 takes the whole correction; other pairs
                        // split it evenly.
                        if (i == 0) P[i + 1] -= corr;
                        else { P[i] += corr * 0.5f; P[i + 1] -= corr * 0.5f; }
                    }
                    // keep every point in front of the back limit (ship-local Z)
                    for (int i = 1; i < P.Length; i++)
                    {
                        Vector3 lp = w2l.MultiplyPoint3x4(P[i]);
                        if (lp.z < minZ) { lp.z = minZ; P[i] = l2w.MultiplyPoint3x4(lp); }
                    }
                }
            }
            P[0] = V;
            // Render uses this gap to pull the top back onto the unsmoothed anchor.
            RenderOffset = anchor - V;
        }
    }
}
