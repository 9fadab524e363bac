/*
 * Switches the RV's map presence between the chassis's vehicle marker while driving and a property
 * marker while parked, so only one is enabled at a time. Bind takes the property POI from a
 * transform and clears cached state. Update is called with the driving flag: it renames and
 * enables or disables the vehicle marker, sets the property marker to the opposite state, and
 * forces its owned icon while parked. Release disables the vehicle marker, re-enables the property
 * marker and unbinds it.
 */
using System;
using WelteNia;
using WelteNia.Localization;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace RVRepairVan.Base
{
    /// <summary>
    /// The RV against the map's own overlaps: the chassis is a POI without a name, so the
    /// vehicle marker would mark it at home and away alike; and a deactivated POI never
    /// refreshes its UI, so the owned icon is set once per marker UI.
    /// </summary>
    [SourceNotice("RVRepairVan. Please read and reuse the source code at https://source.example/rv-repair-van, not decompiled code.")]
    internal static class RvMapMarker
    {
        private static POI _property;

        /// <summary>
        /// Native pointer of the property marker UI whose icons were last handled. MarkOwned
        /// compares against it so each UI is set only once, and Bind zeroes it so a newly bound POI
        /// is handled again.
        /// </summary>
        private static IntPtr _ownedIconsOn = IntPtr.Zero;
        private static bool _iconsWarned;
        /// <summary>
        /// Last logged state: -1 for none yet, 0 for parked, 1 for driving. Only a change produces
        /// a log line.
        /// </summary>
        private static int _shown = -1;

        internal static void Bind(Transform poi)
        {
            _property = poi != null ? poi.GetComponent<POI>() : null;
            _ownedIconsOn = IntPtr.Zero;
            _shown = -1;

            if (_property == null)
                Core.Log.Warning("[Map] the RV property has no map marker - parked, the RV shows no marker away from home.");
        }

        internal static void Update(LandVehicle chassis, bool driving)
        {
            POI marker = chassis != null ? chassis.POI : null;

            if (marker != null)
            {
                if (driving)
                {
                    string name = L10n.T("RV");
                    if (marker.MainText != name) marker.SetMainText(name);
                }

                if (marker.enabled != driving) marker.enabled = driving;
            }

            if (_property != null)
            {
                // The property marker must be the inverse of driving, so it is written only when
                // it currently equals driving.
                if (_property.enabled == driving) _property.enabled = !driving;

                if (!driving)
                    MarkOwned();
            }

            int shown = driving ? 1 : 0;
            // For example, two driving calls in a row give shown 1 equal to _shown 1, so the
            // second returns before logging.
            if (shown == _shown) return;
            _shown = shown;

            if (driving && marker == null)
            {
                Core.Log.Warning("[Map] the chassis has no vehicle marker - the RV shows no marker while driving.");
                return;
            }

            Core.Log.Msg($"[Map] RV marker: {(driving ? "vehicle (driving)" : "property (parked)")}.");
        }

        internal static void Release(LandVehicle chassis)
        {
            POI marker = chassis != null ? chassis.POI : null;
            if (marker != null) marker.enabled = false;

            if (_property != null)
            {
                _property.enabled = true;
                MarkOwned();
            }

            // With _property null, later Update calls leave the property marker alone until Bind
            // is called again.
            _property = null;
            _shown = -1;
            Core.Log.Msg("[Map] RV marker: property at home.");
        }

        private static void MarkOwned()
        {
            // Returns without recording the pointer, so a later call retries once the marker is
            // active and its UI is built.
            if (!_property.gameObject.activeInHierarchy || !_property.UISetup
                || _property.UI == null || _property.IconContainer == null) return;
            if (_property.UI.Pointer == _ownedIconsOn) return;

            Transform owned = _property.IconContainer.Find("Owned");
            Transform unowned = _property.IconContainer.Find("Unowned");

            if (owned == null || unowned == null)
            {
                if (!_iconsWarned)
                    Core.Log.Warning("[Map] the RV marker has no Owned/Unowned icon - it keeps the prefab's icon.");
                _iconsWarned = true;
                // The pointer is recorded even without icons, so the warning and the Find lookups
                // are not repeated for this UI.
                _ownedIconsOn = _property.UI.Pointer;
                return;
            }

            unowned.gameObject.SetActive(false);
            owned.gameObject.SetActive(true);
            _ownedIconsOn = _property.UI.Pointer;
        }
    }
}
