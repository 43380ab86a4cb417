/*
 * Six byte-sized rock kinds, three tors and then three boulders, numbered 0 to 5.
 */
using System.Numerics;

namespace Quavolio.Net;

public enum RockKind : byte
{
    TorA, TorB, TorC,
    BoulderA, BoulderB, BoulderC
}
