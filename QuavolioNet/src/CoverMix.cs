/*
 * Seven mutable float weights, one field named for each CoverKind member.
 */
using System.Numerics;

namespace Quavolio.Net;

public struct CoverMix
{
    public float Heather, Bracken, Gorse, Rushes, Grass, Earth, Stone;
}
