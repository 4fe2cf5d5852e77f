/*
 * Builds a plain-text snapshot of what the main camera is drawing and appends it to a
 * StringBuilder. It scans every renderer once, sorting each into a category and a cleaned object
 * name, and counts which ones are in the view frustum, their material slots, shadow casters and
 * distance bands. It then groups playing particle systems by root object and layer, and summarises
 * the enabled lights. Two MonoBehaviours use extreme execution orders to stamp high-resolution
 * times at the start of the Update phase and the end of the LateUpdate phase.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace NordVPO.Profiling
{
    internal static class DrawDiagnostics
    {
        /// <summary>
        /// Distance thresholds, in the metres used by the report headers. They must stay ascending
        /// for BandOf, and together they give four bands.
        /// </summary>
        private static readonly float[] Bands = { 20f, 60f, 150f };

        /// <summary>
        /// Returns the index of the first threshold that d is below, so the result runs from 0 to
        /// Bands.Length. For example 45 gives 1, and exactly 150 gives 3 because the test is
        /// strict.
        /// </summary>
        private static int BandOf(float d)
        {
            for (var i = 0; i < Bands.Length; i++)
            {
                if (d < Bands[i])
                {
                    return i;
                }
            }

            return Bands.Length;
        }

        /// <summary>
        /// Type checks come first, then parent components in a fixed order, and the first match
        /// wins. A renderer under both WearNTear and Piece therefore counts as building pieces.
        /// </summary>
        private static string Kind(Renderer r)
        {
            if (r is ParticleSystemRenderer)
            {
                return "particles";
            }

            if (r is TrailRenderer || r is LineRenderer)
            {
                return "trails and lines";
            }

            if (r is SkinnedMeshRenderer)
            {
                // Player is tested before Character, so a skinned mesh with a Player above it goes
                // to players even when a Character is also found.
                return r.GetComponentInParent<Player>() ? "players" : r.GetComponentInParent<Character>() ? "creatures" : "other skinned";
            }

            if (r.GetComponentInParent<WearNTear>())
            {
                return "building pieces";
            }

            if (r.GetComponentInParent<ItemDrop>())
            {
                return "dropped items";
            }

            if (r.GetComponentInParent<Character>())
            {
                return "creatures";
            }

            if (r.GetComponentInParent<TreeBase>() || r.GetComponentInParent<TreeLog>())
            {
                return "trees and logs";
            }

            if (r.GetComponentInParent<Pickable>() || r.GetComponentInParent<Destructible>())
            {
                return "pickables and rocks";
            }

            if (r.GetComponentInParent<Heightmap>() || r.GetComponentInParent<TerrainComp>())
            {
                return "terrain";
            }

            if (r.GetComponentInParent<Fireplace>() || r.GetComponentInParent<Piece>())
            {
                return "other pieces (stations, containers, furniture)";
            }

            return "other";
        }

        /// <summary>
        /// Groups instances under one name. For "Rock_04 (Clone)" the cut leaves "Rock_04 ", and
        /// trimming leaves "Rock". Because cut must be above 0, a name that starts with "(Clone)"
        /// is not cut, and a name made only of trimmed characters becomes empty.
        /// </summary>
        private static string CleanName(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return "(no name)";
            }

            var cut = n.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (cut > 0)
            {
                n = n.Substring(0, cut);
            }

            return n.TrimEnd(' ', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_', '.');
        }

        /// <summary>
        /// Accumulator shared by the kind and name tables. Only kind rows ever increment Total.
        /// Band has one slot per threshold plus one for beyond the last.
        /// </summary>
        private sealed class Row
        {
            public int Total;
            public int Visible;
            public int Slots;
            public int Shadow;
            public int[] Band = new int[Bands.Length + 1];
        }

        /// <summary>
        /// Writes nothing at all when there is no main camera.
        /// </summary>
        internal static void Append(StringBuilder sb)
        {
            var cam = Camera.main;
            if (!cam)
            {
                return;
            }

            var sw = Stopwatch.StartNew();
            // Frustum planes are computed once, and each renderer is tested by its world-space
            // bounding box, so a partly hidden object still counts as in view.
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            var camPos = cam.transform.position;

            var byKind = new Dictionary<string, Row>();
            var byName = new Dictionary<string, Row>();
            var all = Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None);
            var inView = 0;
            var slots = 0;
            foreach (var r in all)
            {
                if (!r || !r.enabled)
                {
                    continue;
                }

                var kind = Kind(r);
                // Total is counted before the frustum test, so the loaded column includes
                // off-screen renderers.
                var k = byKind.TryGetValue(kind, out var a) ? a : (byKind[kind] = new Row());
                k.Total++;
                if (!GeometryUtility.TestPlanesAABB(planes, r.bounds))
                {
                    continue;
                }

                // A renderer with no shared materials still counts as one slot.
                var mats = Mathf.Max(1, r.sharedMaterials.Length);
                var shadow = r.shadowCastingMode != ShadowCastingMode.Off;
                // Distance is measured to the bounds centre, so a large object can fall in a
                // farther band than its nearest edge.
                var band = BandOf(Vector3.Distance(camPos, r.bounds.center));
                k.Visible++;
                k.Slots += mats;
                if (shadow)
                {
                    k.Shadow++;
                }

                k.Band[band]++;
                inView++;
                slots += mats;

                // The kind prefix keeps identical names from different categories in separate
                // rows.
                var nameKey = kind + ": " + CleanName(r.gameObject.name);
                var n = byName.TryGetValue(nameKey, out var b) ? b : (byName[nameKey] = new Row());
                n.Visible++;
                n.Slots += mats;
                if (shadow)
                {
                    n.Shadow++;
                }

                n.Band[band]++;
            }

            sb.AppendLine("== What the camera sees (renderers in the view, material slots = most draw calls they can cause; taken once at the end of the run)");
            sb.AppendLine($"  enabled renderers in the scene: {all.Length}, in view: {inView}, material slots in view: {slots}");
            sb.AppendLine("  by kind:    in view / loaded | material slots | casting shadows | in view at <20 m, 20-60 m, 60-150 m, 150+ m");
            // Only the 12 kinds with the most material slots are listed.
            foreach (var row in byKind.OrderByDescending(k => k.Value.Slots).Take(12))
            {
                var v = row.Value;
                sb.AppendLine($"    {row.Key,-48} {v.Visible,6} / {v.Total,-6} | {v.Slots,6} | {v.Shadow,6} | {v.Band[0],5} {v.Band[1],5} {v.Band[2],5} {v.Band[3],5}");
            }

            sb.AppendLine("  biggest by name (in view | material slots | casting shadows | <20 m, 20-60 m, 60-150 m, 150+ m):");
            foreach (var row in byName.OrderByDescending(k => k.Value.Slots).Take(18))
            {
                var v = row.Value;
                sb.AppendLine($"    {row.Key,-60} {v.Visible,6} | {v.Slots,6} | {v.Shadow,6} | {v.Band[0],5} {v.Band[1],5} {v.Band[2],5} {v.Band[3],5}");
            }

            var particles = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
            var byOwner = new Dictionary<string, int[]>();
            var playing = 0;
            foreach (var ps in particles)
            {
                if (!ps || !ps.isPlaying)
                {
                    continue;
                }

                playing++;
                // Systems are keyed by the cleaned name of their root object plus the layer name,
                // so all effects under one root and layer share a row.
                var key = CleanName(ps.transform.root.name) + " / " + LayerMask.LayerToName(ps.gameObject.layer);
                var e = byOwner.TryGetValue(key, out var c) ? c : (byOwner[key] = new int[4]);
                // Slots: 0 counts systems, 1 sums live particles, 2 counts systems beyond 60 m, 3
                // counts systems whose renderer is disabled.
                e[0]++; // systems
                e[1] += ps.particleCount;
                // Compares squared distance against 3600 to skip the square root.
                if ((ps.transform.position - camPos).sqrMagnitude > 60f * 60f)
                {
                    e[2]++;
                }

                var pr = ps.GetComponent<ParticleSystemRenderer>();
                // A system without a ParticleSystemRenderer is not counted as hidden.
                if (pr && !pr.enabled)
                {
                    e[3]++;
                }
            }

            sb.AppendLine($"  particle systems playing: {playing} (of {particles.Length}); top by count (root object / layer: systems, particles, farther than 60 m, hidden by culling):");
            // Rows are ranked by number of systems, not by particle count.
            foreach (var row in byOwner.OrderByDescending(k => k.Value[0]).Take(12))
            {
                sb.AppendLine($"    {row.Key,-60} {row.Value[0],5} {row.Value[1],7} {row.Value[2],5} {row.Value[3],5}");
            }

            // Lights with zero intensity are left out of every count below.
            var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l && l.enabled && l.intensity > 0f).ToList();
            var shadows = lights.Count(l => l.shadows != LightShadows.None);
            sb.AppendLine($"  lights enabled: {lights.Count} (point {lights.Count(l => l.type == LightType.Point)}, spot {lights.Count(l => l.type == LightType.Spot)}, directional {lights.Count(l => l.type == LightType.Directional)}), with shadows: {shadows}, within 40 m: {lights.Count(l => (l.transform.position - camPos).sqrMagnitude < 40f * 40f)}");
            // The time covers the whole block, including the scans, sorting and string formatting.
            sb.AppendLine($"  (this block took {sw.Elapsed.TotalMilliseconds:0} ms to collect)");
            sb.AppendLine();
        }
    }

    /// <summary>
    /// The very low order runs this Update before scripts with the default order.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    internal sealed class PhaseStart : MonoBehaviour
    {
        /// <summary>
        /// Raw Stopwatch ticks; divide a difference by Stopwatch.Frequency to get seconds.
        /// </summary>
        internal static long Stamp;

        private void Update()
        {
            Stamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>
    /// Runs LateUpdate after lower-ordered scripts, so this Stamp minus PhaseStart.Stamp spans that
    /// frame's Update through LateUpdate work, provided both components are active.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    internal sealed class PhaseEnd : MonoBehaviour
    {
        internal static long Stamp;

        private void LateUpdate()
        {
            Stamp = Stopwatch.GetTimestamp();
        }
    }
}
