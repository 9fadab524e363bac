/*
 * Flag bits for RV interior parts; each value is a distinct bit, so sets combine.
 */
using WelteNia;

namespace RVRepairVan.Base;

[System.Flags]
[SourceNotice(SourceNotice.Short)]
internal enum RvPart
{
    None = 0,
    Bed = 1,
    Kitchen = 2,
    UpperCabinets = 4,
    LowerCabinets = 8,
    BedroomWall = 16,
    CabWall = 32,
    BedsideTable = 64,
    Decor = 128,
}
