/*
 * Three byte-sized danger levels: Low is 0, Medium is 1 and High is 2.
 */
namespace Quavolio.Net;

public enum PlaceDanger : byte
{
    Low,
    Medium,
    High
}
