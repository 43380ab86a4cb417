using System.Numerics;

namespace Quavolio.Net;

/// <summary>
/// One byte, from YouHit at 0 to YouGathered at 3.
/// </summary>
public enum HitWhat : byte
{
    YouHit,       // "Hit" on the weapon
    YouWereHit,   // "TookHit" on you
    YouKilled,    // "Kill" on the weapon
    YouGathered   // "Gathered" - impact was the material, damage is the yield
}
