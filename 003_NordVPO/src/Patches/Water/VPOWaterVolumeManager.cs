using System.Collections.Generic;
using UnityEngine;

namespace NordVPO.Patches.Water
{
    /// <summary>
    /// The shared floater manager: the first UpdateFloaters call of a frame updates the floaters of
    /// every water volume in one batch, each floater once; later calls in that frame do nothing.
    /// </summary>
    public sealed class VPOWaterVolumeManager
    {
        public static readonly VPOWaterVolumeManager Instance = new VPOWaterVolumeManager();

        private readonly HashSet<IWaterInteractable> _done = new HashSet<IWaterInteractable>();
        private int _frame = -1;

        /// <summary>
        /// Returns true when this call ran the frame's batch.
        /// </summary>
        public bool TryScheduleFloaterUpdates()
        {
            if (_frame == Time.frameCount) return false;
            _frame = Time.frameCount;
            _done.Clear();
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                if (volume == null) continue;
                // A floater in two overlapping volumes takes the level of the first one.
                foreach (IWaterInteractable floater in volume.m_inWater)
                {
                    if (!_done.Add(floater)) continue;
                    Transform t = floater.GetTransform();
                    if (t == null) continue;
                    floater.SetLiquidLevel(volume.GetWaterSurface(t.position), LiquidType.Water, volume);
                }
            }
            return true;
        }
    }
}
