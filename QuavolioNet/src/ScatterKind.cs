/*
 * Six byte-sized scatter kinds, numbered 0 to 5 by position; the world file stores each as one
 * byte.
 */
using System.Numerics;

namespace Quavolio.Net;

public enum ScatterKind : byte
{
    GorseA, GorseB,
    ThornA, ThornB, FallenSpruce, FallenOak
}
