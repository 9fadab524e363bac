/*
 * Flag bits for RV upgrades, combined into one int; Engine is 16.
 */
using WelteNia;

namespace RVRepairVan.Base;

[System.Flags]
[SourceNotice(SourceNotice.Short)]
internal enum RvUpgrade
{
    None = 0,
    GutInterior = 1,
    WorkshopFloor = 2,
    CrewQuarters = 4,
    LoadingDock = 8,
    Engine = 16,
}
