using Il2CppScheduleOne.Vehicles;

namespace RVRepairVan.Patches
{
    internal static partial class RvWarpProbe
    {
        /// <summary>The probe reports only the RV's chassis, by the mod's own RV check.</summary>
        private static bool IsRv(LandVehicle v) => Garage.RvGarage.IsRv(v);
    }
}
