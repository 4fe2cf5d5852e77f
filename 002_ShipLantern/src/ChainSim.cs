using System;
using UnityEngine;

namespace ShipLantern
{
    /// <summary>
    /// The chained lantern: a chain of broken-lantern fragment meshes from the dvergr lantern
    /// prefab, ending in a lantern body that carries a copy of the prefab's light and flare.
    /// The chain is simulated by ChainMath; every link and the body rotate to point along their
    /// chain segment. All pieces share the prefab lantern's material.
    /// </summary>
    public class ChainSim
    {
        private const float Dt = 1f / 60f;

        // links are oriented using the ship's exact world<->local matrices so pitch/roll
        // track the waves frame-for-frame.
        private Transform ship;

        private Transform[] links;
        private float[] linkLen;     // local mesh height per link

        private Transform body;
        private float bodyHalf;      // distance from the body's anchor to its bbox center

        private ChainMath cm;
        private bool init;

        private float scaleBuilt;
        private float spacingBuilt;

        /// <summary>
        /// Returns null when the scene or the prefab isn't ready, or any of the four fragment
        /// meshes is missing; callers must handle a null result.
        /// </summary>
        public static ChainSim Build(GameObject root, Transform ship)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("dvergrprops_lantern")
                : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("dvergrprops_lantern prefab not found");
                return null;
            }

            // fragment meshes: top / flat / shank / nub
            Mesh Pick(string key) { return FindMesh(prefab, key); }
            Mesh top = Pick("LanternBroken.013");
            Mesh flat = Pick("LanternBroken.016");
            Mesh shank = Pick("LanternBroken.014");
            Mesh nub = Pick("LanternBroken.011");
            if (top == null || flat == null || shank == null || nub == null)
            {
                Plugin.Log.LogWarning("lantern fragment meshes missing (" + (top != null) + "," + (flat != null) + "," + (shank != null) + "," + (nub != null) + ")");
                return null;
            }

            // shared material, light and flare from the prefab's intact lantern
            Material sharedMat = null;
            Transform pointLight = null;
            Transform flare = null;
            Transform lantNew = prefab.transform.Find("New");
            if (lantNew != null)
            {
                var meshDefault = lantNew.Find("default");
                MeshRenderer defR = meshDefault != null ? meshDefault.GetComponent<MeshRenderer>() : null;
                if (defR != null) sharedMat = defR.sharedMaterial;
                pointLight = lantNew.Find("Point Light");
                flare = lantNew.Find("flare");
            }
            if (sharedMat == null)
            {
                MeshRenderer anyR = prefab.GetComponentInChildren<MeshRenderer>(true);
                if (anyR != null) sharedMat = anyR.sharedMaterial;
            }

            var ch = new ChainSim { ship = ship };

            // Links cycle through these three meshes by index, so four links come out as flat,
            // shank, nub, flat. The "top" fragment is kept for the body.
            Mesh[] siblings = { flat, shank, nub };
            int n = Plugin.ChainLinks.Value;
            ch.links = new Transform[n];
            ch.linkLen = new float[n];

            for (int i = 0; i < n; i++)
            {
                Mesh used = siblings[i % 3];
                // Each fragment sits in its own wrapper; the mesh holder is offset back by its
                // bbox center so the wrapper's origin is the fragment's center.
                GameObject wrap = new GameObject("Link" + i);
                wrap.transform.SetParent(root.transform, false);
                GameObject m = new GameObject("m");
                m.transform.SetParent(wrap.transform, false);
                m.transform.localPosition = -used.bounds.center;
                m.AddComponent<MeshFilter>().sharedMesh = used;
                m.AddComponent<MeshRenderer>().sharedMaterial = sharedMat;
                m.transform.localRotation = Quaternion.identity;
                ch.links[i] = wrap.transform;
                ch.linkLen[i] = used.bounds.size.y;
            }

            // The body's holder is offset so the wrapper's origin sits just below the top of
            // the body mesh, where the chain attaches.
            GameObject bodyWrap = new GameObject("Body");
            bodyWrap.transform.SetParent(root.transform, false);
            GameObject bm = new GameObject("m");
            bm.transform.SetParent(bodyWrap.transform, false);
            Bounds bodyB = top.bounds;
            // The chain attaches 0.06 below the top of the body mesh's bounding box, centred in X
            // and Z.
            Vector3 attach = new Vector3(bodyB.center.x, bodyB.max.y - 0.06f, bodyB.center.z);
            bm.transform.localPosition = -attach;
            bm.AddComponent<MeshFilter>().sharedMesh = top;
            bm.AddComponent<MeshRenderer>().sharedMaterial = sharedMat;
            ch.body = bodyWrap.transform;
            // Positive whenever the anchor is above the bbox centre. Layout subtracts a further
            // 0.06 from it for the body segment.
            ch.bodyHalf = attach.y - bodyB.center.y;

            // lantern glow (vanilla Point Light + flare, copied)
            if (pointLight != null)
            {
                var lo = UnityEngine.Object.Instantiate(pointLight.gameObject, bodyWrap.transform);
                lo.name = "LanternLight";
                lo.SetActive(true);
                // The holder is shifted by -attach, so copied children need the same shift to
                // keep their place on the mesh.
                lo.transform.localPosition = pointLight.localPosition - attach;
                lo.transform.localRotation = Quaternion.identity;
                lo.transform.localScale = Vector3.one;
                foreach (var L in lo.GetComponentsInChildren<Light>(true))
                    L.range *= Plugin.LightRangeMultiplier.Value;
            }
            if (flare != null)
            {
                var fo = UnityEngine.Object.Instantiate(flare.gameObject, bodyWrap.transform);
                fo.name = "LanternFlare";
                fo.SetActive(true);
                fo.transform.localPosition = flare.localPosition - attach;
                fo.transform.localRotation = Quaternion.identity;
                fo.transform.localScale = Vector3.one;
            }

            // Point 0 is the anchor, points 1..n are link ends, and point n+1 is the body's lower
            // end. This gives n+1 segments.
            ch.cm = new ChainMath(n + 2);

            if (Plugin.LogBounds.Value)
            {
                Plugin.Log.LogInfo("Chain lantern built: " + n + " links, body half " + ch.bodyHalf.ToString("F2")
                    + ", light=" + (pointLight != null) + ", material=" + (sharedMat != null ? sharedMat.name : "null"));
            }
            return ch;
        }

        private void Layout()
        {
            float s = Plugin.VisualScale.Value;
            scaleBuilt = s;
            spacingBuilt = Plugin.LinkSpacing.Value;
            int n = links.Length;
            // Example: link height 0.1, scale 2, spacing 0.8 gives a segment of 0.16.
            for (int i = 0; i < n; i++) cm.SegLen[i] = linkLen[i] * s * Plugin.LinkSpacing.Value;
            // Example: bodyHalf 0.3 at scale 2 gives (0.3 - 0.06) * 2 = 0.48.
            cm.SegLen[n] = (bodyHalf - 0.06f) * s;

            foreach (var L in links) L.localScale = Vector3.one * s;
            body.localScale = Vector3.one * s;
        }

        public void Step(float dt, Vector3 anchor)
        {
            int n = links.Length;

            // Layout reruns only when scale or spacing moves by more than 0.0001. Reset happens
            // only on the first step, and Layout must run before it, because Reset hangs points at
            // SegLen intervals.
            if (!init || Mathf.Abs(Plugin.VisualScale.Value - scaleBuilt) > 0.0001f ||
                Mathf.Abs(Plugin.LinkSpacing.Value - spacingBuilt) > 0.0001f)
            {
                Layout();
                if (!init) { cm.Reset(anchor); init = true; }
            }

            // Uses 8 constraint passes per substep and a velocity blur of 0.3.
            cm.Step(dt, anchor,
                ship.worldToLocalMatrix, ship.localToWorldMatrix, ship.right, ship.forward,
                Time.time, Plugin.Gravity.Value, Plugin.Damping.Value,
                Plugin.IdleSway.Value, Plugin.BackLimit.Value, Plugin.Smoothing.Value, 8, 0.3f);

            // links + body rotate to point along their segment; every other link is twisted
            // by 90 degrees so consecutive pieces read as individual links.
            float az = ship.eulerAngles.y;
            for (int i = 0; i < n; i++)
            {
                Vector3 s = cm.Render(i), e = cm.Render(i + 1);
                // The chain hangs downward, so s - e points up the chain. FromToRotation then
                // aligns local +Y with it.
                Vector3 d = s - e; // rotation that points local +Y along the segment
                // The yaw follows the ship heading, so the alternating 90-degree twist stays fixed
                // relative to the ship.
                Quaternion rot = Quaternion.FromToRotation(Vector3.up, d.normalized) * Quaternion.Euler(0f, az + (i % 2 == 0 ? 0f : 90f), 0f);
                // The wrapper origin is the fragment's bbox centre, so placing it at the segment
                // midpoint centres the mesh on the segment.
                links[i].position = (s + e) * 0.5f;
                links[i].rotation = rot;
            }
            Vector3 bd = cm.Render(n) - cm.Render(n + 1);
            // The body's origin is its attach point, so it sits on point n and hangs toward point
            // n+1.
            body.position = cm.Render(n);
            body.rotation = Quaternion.FromToRotation(Vector3.up, bd.normalized) * Quaternion.Euler(0f, az, 0f);
        }

        /// <summary>
        /// Returns the first mesh whose name starts with the prefix, searching inactive children too,
        /// or null.
        /// </summary>
        private static Mesh FindMesh(GameObject prefab, string prefix)
        {
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh != null && mf.sharedMesh.name.StartsWith(prefix))
                    return mf.sharedMesh;
            return null;
        }
    }
}
