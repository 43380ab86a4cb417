using System.Numerics;

namespace Quavolio.Net;

/// <summary>
/// The ground is heather, bracken, gorse, rushes and rough grass - what a
/// Scottish hill grows - and earth and stone are kept for the thin, exposed
/// tops and the places the traffic has worn through.
/// </summary>
public enum CoverKind : byte
{
    /// <summary>
    /// Declared in the same order as the fields of CoverMix, from Heather at 0 through Stone at 6.
    /// A kind's value is its place in that order.
    /// </summary>
    Heather,   // the ling on the blanket-bog slopes and the dry ridges
    Bracken,   // fern beneath the trees and along the lower ground
    Gorse,     // the yellow on the moorland and the field margins
    Rushes,    // the soft green of the flat and the wet
    Grass,     // short turf for the settlements and the pasture
    Earth,     // bare ground, the tops and the wear on the roads and the hill
    Stone      // the outcrops and the foot of the drops
}
