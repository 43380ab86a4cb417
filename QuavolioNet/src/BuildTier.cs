/*
 * Four byte-sized build tiers, Wood through Reinforced, numbered 0 to 3 in the order they are
 * declared.
 */
using System.Numerics;

namespace Quavolio.Net;

public enum BuildTier : byte
{
    Wood,
    Stone,
    Metal,
    Reinforced
}
