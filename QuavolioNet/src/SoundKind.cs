/*
 * Byte-sized sound kinds with explicit values: None is 0, and the six gunshot kinds run from 1 to
 * 6.
 */
namespace Quavolio.Net;

public enum SoundKind : byte
{
    None = 0,
    GunshotShotgun = 1,
    GunshotPistol = 2,
    GunshotRifle = 3,
    GunshotAssault = 4,
    GunshotSmg = 5,
    GunshotRevolver = 6,
    Explosion = 7,        // charge
    ExplosionSmall = 8,   // molotov
    MeleeHit = 9,
    MeleeHitPiece = 10,
    PieceBreak = 11
}
