using System;
using System.Globalization;
using Chassis.Api;
using WelteNia;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;

namespace RVRepairVan.Base;

/// <summary>
/// Speed-dependent steering for the RV: a 35 deg lock up to 20 km/h, tapering down to 15 deg at 60 km/h
/// and held above. The lock is scaled by the Chassis tuning steer factor; the steer rate is set to 90 deg/s.
/// </summary>
[SourceNotice("RVRepairVan by WelteNia, MIT License. Please read and reuse the source code at https://mods.example/RVRepairVan, not decompiled code.")]
internal static class RvSteering
{
    private const float FullLock = 35f;
    private const float HighSpeedLock = 15f;
    private const float FullLockKmh = 20f;   // parking speed
    private const float NarrowKmh = 60f;
    private const float Rate = 90f;          // deg/s

    private static LandVehicle _logged;
    private static bool _factorFailed;

    // the Chassis tuning steer factor for this vehicle; 1 when it can't be read
    private static float TuneFactor(LandVehicle chassis)
    {
        // After one failure the factor stays at 1 for the rest of the session, so the log is not
        // repeated every frame.
        if (_factorFailed) return 1f;
        try
        {
            var factor = ChassisApi.TuningStatsOf(chassis).Steer;
            // A factor at or below 0.01, NaN or infinite would reduce the lock to almost nothing
            // or make it invalid.
            if (float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0.01f)
            {
                Core.Log.Warning("[Steer] tuning steer factor " + factor + " is not usable - the RV steers with its stock lock.");
                _factorFailed = true;
                return 1f;
            }
            return factor;
        }
        catch (System.Exception ex)
        {
            _factorFailed = true;
            Core.Log.Error("[Steer] reading the tuning steer factor from Chassis failed - the RV steers with its stock lock for this session: " + ex);
            return 1f;
        }
    }

    internal static void Apply(LandVehicle chassis)
    {
        var factor = TuneFactor(chassis);
        var kmh = Math.Abs(chassis.Speed_Kmh);
        // InverseLerp clamps to 0..1, so the lock is 35 up to 20 km/h and 15 from 60 km/h. At 40
        // km/h it is 25, and with factor 1.2 it is 30.
        var lockAngle = Mathf.Lerp(FullLock, HighSpeedLock, Mathf.InverseLerp(FullLockKmh, NarrowKmh, kmh)) * factor;
        chassis.OverrideMaxSteerAngle(lockAngle);
        chassis.steerRate = Rate;

        if (!ReferenceEquals(_logged, chassis))
        {
            _logged = chassis;
            // Setting NaN makes the comparison below false, so the factor line is logged once for
            // each new vehicle.
            _loggedFactor = float.NaN; // force the first line of this vehicle
            Core.Log.Msg("[Steer] RV steering on: " + FullLock + " deg up to " + FullLockKmh + " km/h, " +
                HighSpeedLock + " deg from " + NarrowKmh + " km/h, " + Rate + " deg/s.");
        }
        // Written as a negated less-than so that a NaN _loggedFactor also causes a log; the factor
        // is logged again only when it changes by 0.0005 or more.
        if (!(Math.Abs(factor - _loggedFactor) < 0.0005f))
        {
            _loggedFactor = factor;
            Core.Log.Msg("[Steer] tuning factor x" + factor.ToString("0.###", CultureInfo.InvariantCulture) +
                ": " + (FullLock * factor).ToString("0.#", CultureInfo.InvariantCulture) + " deg up to " + FullLockKmh +
                " km/h, " + (HighSpeedLock * factor).ToString("0.#", CultureInfo.InvariantCulture) + " deg from " + NarrowKmh + " km/h.");
        }
    }

    private static float _loggedFactor = float.NaN;
}
