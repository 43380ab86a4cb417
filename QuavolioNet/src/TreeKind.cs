/*
 * Seven byte-sized tree kinds: spruce 0 to 2, oak 3 to 4 and hawthorn 5 to 6.
 */
using System.Numerics;

namespace Quavolio.Net;

public enum TreeKind : byte
{
    SpruceA, SpruceB, SpruceC,
    OakA, OakB,
    HawthornA, HawthornB
}
