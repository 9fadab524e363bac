/*
 * Decides where Marco's recovery puts the RV: the yard bay is checked for existence, then for
 * another vehicle inside, then for a parking spot, and the first failing check sends the RV home
 * instead, through the host on a client. The boolean result tells the Harmony prefix whether the
 * game's own recovery still has to run.
 */
using System;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.DevUtilities;
using WelteNia;
using MarcosBodyshop.Api;
using UnityEngine;
using RVRepairVan.Base;
using RVRepairVan.Net;

namespace RVRepairVan.Garage
{
    /// Parks the RV in Marco's yard bay when Marco recovers it, and sends it home when
    /// the bay is missing, already holds another vehicle or has no parking spot.
    [SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://code.example/RVRepairVan, not decompiled code.")]
    internal static class RvRecovery
    {
        internal static bool Recover(LandVehicle v)
        {
            // True means the RV was handled; SendHome's result is passed on as is.
            BodyshopBay bay = Yard();
            if (bay == null) return SendHome("Marco's yard bay is not registered");
            LandVehicle owner = OtherIn(bay, v);
            if (owner != null) return SendHome("Marco's yard holds " + owner.VehicleName);
            Transform spot;
            try { spot = bay.ParkAt != null ? bay.ParkAt(v) : null; }
            catch (Exception e) { Core.Log.Error("[Garage] measuring the RV's spot in Marco's yard failed: " + e.Message); spot = null; }
            if (spot == null) return SendHome("Marco's yard has no parking spot");
            v.AlignTo(spot, EParkingAlignment.RearToKerb, true);
            Core.Log.Msg("[Garage] Marco recovered the RV into his yard at " + v.transform.position.ToString("F1") + ".");
            return true;
        }

        // Marco's yard bay, looked up by its id in his garage.
        private static BodyshopBay Yard()
        {
            BodyshopGarage garage = BodyshopApi.Garage("marco");
            if (garage?.Bays == null) return null;
            foreach (BodyshopBay bay in garage.Bays)
                if (bay.Id == "yard") return bay;
            return null;
        }

        // Any other vehicle standing inside the bay's box.
        private static LandVehicle OtherIn(BodyshopBay bay, LandVehicle rv)
        {
            VehicleManager manager = NetworkSingleton<VehicleManager>.Instance;
            if (manager == null || manager.AllVehicles == null)
            {
                Core.Log.Warning("[Garage] no vehicle list - Marco's yard counts as free.");
                return null;
            }
            // Offsets are turned into the bay's own frame: with yaw 90 and Size 6 by 4 by 10, a
            // vehicle 4 units along world x lands at 4 along the bay's z, inside half-length 5;
            // only each vehicle's position is tested, not its extent.
            Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(0f, bay.Yaw, 0f));
            Vector3 half = bay.Size * 0.5f;
            foreach (LandVehicle other in manager.AllVehicles)
            {
                if (other == null || other.Pointer == rv.Pointer) continue;
                Vector3 d = inverse * (other.transform.position - bay.Center);
                if (Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y && Mathf.Abs(d.z) <= half.z)
                    return other;
            }
            return null;
        }

        // On a client the host is asked to send the RV home; on the host it is sent home directly.
        private static bool SendHome(string why)
        {
            // A client only asks and reports true, so the prefix also skips the game's recovery
            // locally.
            if (NetworkBus.Online && !NetworkBus.IsServer)
            {
                Core.Log.Msg("[Garage] " + why + " - asking the host to send the RV home.");
                RvMobile.AskHostToSendHome();
                return true;
            }
            // On the host or offline, false from HostSendHome lets the game's recovery run.
            return RvMobile.HostSendHome(why + ", Marco sends the RV home");
        }
    }
}
