/*
 * Four byte-sized zombie types, Shambler 0 through Brute 3, numbered by the order they are
 * declared.
 */
using System.Numerics;

namespace Quavolio.Net;

public enum ZombieType : byte
{
    Shambler,
    Walker,
    Runner,
    Brute
}
