namespace Quavolio.Net;

public struct DeltaRecord
{
    public uint Id;
    public byte Flags;
    public int BaselineOffset;   // -1 if absent

    public QState Values;        // sparse array of quantized field values

    /// <summary>
    /// DX and DZ each fit in -128 to 127.
    /// </summary>
    public sbyte DX;
    public sbyte DZ;
}
