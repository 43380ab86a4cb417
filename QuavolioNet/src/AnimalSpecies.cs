/*
 * Byte-sized animal species, numbered 0 to 4 in the order they are declared.
 */
namespace Quavolio.Net;

public enum AnimalSpecies : byte
{
    Deer,
    Rabbit,
    Boar,
    Wolf,
    Bear
}
