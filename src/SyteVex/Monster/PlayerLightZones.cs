/*
 * Answers light queries against the configured lamp zones, using a sample point .25 above this
 * object. `IsLitAt` checks whether any zone lights a point. `CollectFixtures` gathers each
 * distinct lamp. `FindBrokenLamps` lists the broken, active lamps whose zone contains the sample
 * point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SyteVex.Monster
{
    [DisallowMultipleComponent]
    public sealed class PlayerLightZones : MonoBehaviour
    {
        /// <summary>
        /// An empty default keeps the loops safe; null entries are skipped.
        /// </summary>
        [SerializeField] LampLightZone[] zones = new LampLightZone[0];

        Vector3 ZonePosition => transform.position + Vector3.up * .25f;
        public bool IsInLight => IsLitAt(ZonePosition);

        /// <summary>
        /// The set removes duplicates when several zones share one fixture.
        /// </summary>
        internal HashSet<CeilingLamp> CollectFixtures()
        {
            var lamps = new HashSet<CeilingLamp>();
            foreach (var zone in zones)
            {
                if (zone != null && zone.Fixture != null)
                    lamps.Add(zone.Fixture);
            }
            return lamps;
        }

        /// <summary>
        /// Clears the caller's set first, so it holds only this call's result.
        /// </summary>
        public void FindBrokenLamps(HashSet<CeilingLamp> lamps)
        {
            lamps.Clear();
            var position = ZonePosition;
            foreach (var zone in zones)
            {
                if (zone == null || zone.Fixture == null || !zone.Fixture.isActiveAndEnabled)
                    continue;
                if (zone.Fixture.IsBroken && zone.ContainsPosition(position))
                    lamps.Add(zone.Fixture);
            }
        }

        /// <summary>
        /// Returns true at the first zone that lights the point; with no zones, it returns false.
        /// </summary>
        public bool IsLitAt(Vector3 position)
        {
            foreach (var zone in zones)
            {
                if (zone != null && zone.ContainsLight(position))
                    return true;
            }
            return false;
        }
    }
}
