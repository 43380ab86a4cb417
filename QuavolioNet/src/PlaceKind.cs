/*
 * Seven byte-sized place kinds, Farmstead 0 through Roadblock 6; the world file stores each as one
 * byte.
 */
namespace Quavolio.Net;

public enum PlaceKind : byte
{
    Farmstead,
    HuntersCabin,
    Campsite,
    FuelStop,
    RangerTower,
    CrashSite,
    Roadblock
}
