/*
 * Six byte-sized building kinds, numbered 0 to 5 in order; the world file stores each as one byte.
 */
using System.Numerics;

namespace Quavolio.Net;

public enum BuildingKind : byte
{
    CottageA, CottageB, HouseWhite, Terrace, Barn, Chapel
}
