using WelteNia;
using RVRepairVan.Base;
using RVRepairVan.Config;
using RVRepairVan.Managers;
using RVRepairVan.Persistence;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace RVRepairVan.Api;

/// <summary>
/// The supported door into the RV for another mod. Every member reads live state on each
/// access; nothing here is cached.
/// </summary>
[SourceNotice(SourceNotice.Short)]
public static class RvRepairVanApi
{
    /// <summary>Bumps when this surface changes.</summary>
    public const int ApiVersion = 1;

    /// <summary>Whether the RV is repaired.</summary>
    public static bool IsRepaired => RepairStateStore.GetRepaired();

    /// <summary>Whether the engine is bought.</summary>
    public static bool HasEngine => RvUpgrades.Owned(RvUpgrade.Engine);

    /// <summary>What the engine costs, in dollars.</summary>
    public static int EnginePrice => RvUpgrades.Price(RvUpgrade.Engine);

    /// <summary>Whether the mod is switched on.</summary>
    public static bool IsEnabled => RVRepairVanPreferences.Enabled;

    /// <summary>The RV is repaired.</summary>
    public static event System.Action? Repaired;

    /// <summary>The engine is bought - raised when the engine goes from not owned to owned.</summary>
    public static event System.Action? EngineBought;

    /// <summary>The chassis the RV stands on; null while the RV is at home.</summary>
    public static LandVehicle? Vehicle => RvMobile.Chassis;

    /// <summary>Whether the player is driving it right now.</summary>
    public static bool IsDriving => RvMobile.Driving;

    /// <summary>Whether the RV stands at home.</summary>
    public static bool IsHome => RvMobile.Chassis == null;

    /// <summary>Where the RV is - the chassis while it is out, else what the RV manager reports.</summary>
    public static bool TryGetPosition(out Vector3 position)
    {
        // Read once, so the null check and the position use the same chassis.
        LandVehicle? chassis = RvMobile.Chassis;
        if (chassis != null)
        {
            position = chassis.transform.position;
            return true;
        }

        // At home the RV manager answers, and it may return false when it knows no position.
        return RVManager.TryGetPosition(out position);
    }

    /// <summary>Whether a world point is inside the RV.</summary>
    public static bool Contains(Vector3 world, float margin = 0.3f) => RvMobile.Inside(world, margin);

    /// <summary>Send the RV home. False when that is not possible.</summary>
    public static bool SendHome(string reason) => RvMobile.HostSendHome(string.IsNullOrEmpty(reason) ? "a mod" : reason);

    /// <summary>Raises <see cref="Repaired"/>; a failing handler is logged and does not stop the others.</summary>
    internal static void RaiseRepaired()
    {
        Core.Log.Msg("[Api] the RV is repaired - raising Repaired.");
        // The log line is written even when nobody listens.
        if (Repaired == null)
        {
            return;
        }

        // Each handler runs on its own, so one that throws does not keep the later ones from
        // running.
        foreach (System.Delegate handler in Repaired.GetInvocationList())
        {
            try
            {
                ((System.Action)handler)();
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Api] a Repaired handler failed: " + e);
            }
        }
    }

    /// <summary>Raises <see cref="EngineBought"/> when the engine bit is newly set.</summary>
    internal static void RaiseUpgradesChanged(int was, int now)
    {
        int engine = (int)RvUpgrade.Engine;
        // Raises only on a change from not owned to owned: was 0 and now 16 raises, but was 16 and
        // now 16, or now 0, does not.
        if ((was & engine) != 0 || (now & engine) == 0)
        {
            return;
        }

        Core.Log.Msg("[Api] the engine is bought - raising EngineBought.");
        if (EngineBought == null)
        {
            return;
        }

        foreach (System.Delegate handler in EngineBought.GetInvocationList())
        {
            try
            {
                ((System.Action)handler)();
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Api] an EngineBought handler failed: " + e);
            }
        }
    }
}
