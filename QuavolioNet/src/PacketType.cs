using System.Buffers.Binary;
using System.Numerics;

namespace Quavolio.Net;

public enum PacketType : byte
{
    /// <summary>
    /// Starts at 1, so a zeroed type byte matches no packet.
    /// </summary>
    Connect = 1,
    Welcome = 2,
    Input = 3,
    Snapshot = 4,
    CellData = 5,
    CellAck = 6,
    Disconnect = 7,
    Inventory = 8,
    Vitals = 9,
    UseItem = 10,
    Equip = 11,
    Hit = 12,
    Respawn = 13,
    Weapon = 14,
    Ready = 15,

    // A changed cell is one more record on a stream that is already there, so
    // it joins CELL_DATA rather than opening a second channel.
    CellPatch = 16,

    Craft = 17,

    Place = 18,

    // A claim's authorisation list.
    Claim = 19,

    Crafting = 20,

    Cough = 21,

    Research = 22,

    // What a player knows already.
    Blueprints = 23,

    // Raise a structure a tier.
    Upgrade = 24,

    /// <summary>
    /// Values 25 to 27 are not assigned. The numbering jumps from Upgrade at 24.
    /// </summary>
    PlayerName = 28,
    WhoIs = 29,

    Sound = 30,
}
