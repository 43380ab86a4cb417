/*
 * Seven byte-sized item uses, with None as 0 and Material as 6.
 */
using System.Buffers.Binary;

namespace Quavolio.Net;

public enum ItemUse : byte
{
    None,
    Eat,
    Drink,
    Heal,
    Hold,
    Place,
    Material
}
