using Quavolio.Net;

namespace Quavolio.Client
{
    /// <summary>
    /// What the player asked for on one physics tick.
    /// </summary>
    public struct PlayerIntent
    {
        public float MoveX;
        public float MoveZ;
        public float YawDelta;
        public float PitchDelta;
        public bool Sprint, Fire, Build, Crouch, Use, Reload;
    }

    /// <summary>The game-specific packet ids and payloads.</summary>
    public static class GamePackets
    {
        /// <summary>
        /// These numbers go on the wire and must match the server's. A change on one side alone
        /// misreads packets.
        /// </summary>
        public const PacketType Vitals = (PacketType)9;
        public const PacketType UseItem = (PacketType)10;
        public const PacketType Equip = (PacketType)11;
        public const PacketType Hit = (PacketType)12;
        public const PacketType Respawn = (PacketType)13;
        public const PacketType Weapon = (PacketType)14;
        public const PacketType Ready = (PacketType)15;
        public const PacketType CellPatch = (PacketType)16;
        public const PacketType Craft = (PacketType)17;
        public const PacketType Place = (PacketType)18;
        public const PacketType Claim = (PacketType)19;
        public const PacketType Crafting = (PacketType)20;
        public const PacketType Cough = (PacketType)21;

        public const EntityKind Animal = (EntityKind)5;
        /// <summary>
        /// Bit 5 of the input button mask.
        /// </summary>
        public const InputButtons Reload = (InputButtons)(1 << 5);
        public const byte WeaponReloading = 1;

        public const int InfectionStageShift = 4;
    }

    /// <summary>Status flags, shared with the server.</summary>
    public static class VitalFlags
    {
        public const byte Bleeding = 1 << 0;
        public const byte Starving = 1 << 1;
        public const byte Dehydrated = 1 << 2;
        public const byte Sick = 1 << 3;
        /// <summary>
        /// Bits 4 and 5 are not used by these flags.
        /// </summary>
        public const byte BrokenLeg = 1 << 6;
    }

    /// <summary>
    /// The actions a control can be bound to.
    /// </summary>
    public enum GameAction
    {
        /// <summary>
        /// Values are positional, so inserting a member renumbers every one after it.
        /// </summary>
        Forward, Back, Left, Right, Sprint, Crouch, Fire, PieceList, Use, Reload, Inventory,
        Hotbar1, Hotbar2, Hotbar3, Hotbar4, Hotbar5, Hotbar6, View, DevReadout,
    }

    /// <summary>An amount of one kind gained, and when.</summary>
    public struct Gain
    {
        public StructureKind Kind;
        public int Amount;
        public float At;
    }

    /// <summary>Why the connection is not working, if it is not.</summary>
    public enum ConnectionProblem { None, CantReach, Unsteady, Lost, Full, Stopping, NewerServer, OlderServer, Removed }

    /// <summary>
    /// What a Hit packet reports.
    /// </summary>
    public static class HitWhat
    {
        /// <summary>
        /// Values of the byte a Hit packet reports. They must match the server's.
        /// </summary>
        public const byte YouHit = 0, YouWereHit = 1, YouKilled = 2, YouGathered = 3;
    }
}
