/*
 * Byte-sized entity kinds numbered from 1, so 0 names no member.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Quavolio.Net;

public enum EntityKind : byte
{
    Player = 1,
    Zombie = 2,
    Npc = 3,
    Vehicle = 4,
    Animal = 5
}
