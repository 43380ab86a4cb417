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
        public const PacketType Vitals = PacketType.Vitals;
        public const PacketType UseItem = PacketType.UseItem;
        public const PacketType Equip = PacketType.Equip;
        public const PacketType Hit = PacketType.Hit;
        public const PacketType Respawn = PacketType.Respawn;
        public const PacketType Weapon = PacketType.Weapon;
        public const PacketType Ready = PacketType.Ready;
        public const PacketType CellPatch = PacketType.CellPatch;
        public const PacketType Craft = PacketType.Craft;
        public const PacketType Place = PacketType.Place;
        public const PacketType Claim = PacketType.Claim;
        public const PacketType Crafting = PacketType.Crafting;
        public const PacketType Cough = PacketType.Cough;

        public const EntityKind Animal = EntityKind.Animal;
        /// <summary>
        /// Bit 5 of the input button mask.
        /// </summary>
        public const InputButtons Reload = InputButtons.Reload;
        public const byte WeaponReloading = 1;

        public const int InfectionStageShift = 4;
    }

    /// <summary>Status flags, shared with the server.</summary>
    public static class VitalFlags
    {
        public const byte Bleeding = (byte)Net.VitalFlags.Bleeding;
        public const byte Starving = (byte)Net.VitalFlags.Starving;
        public const byte Dehydrated = (byte)Net.VitalFlags.Dehydrated;
        public const byte Sick = (byte)Net.VitalFlags.Sick;
        /// <summary>
        /// Bits 4 and 5 are not used by these flags.
        /// </summary>
        public const byte BrokenLeg = (byte)Net.VitalFlags.BrokenLeg;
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
        public const byte YouHit = (byte)Net.HitWhat.YouHit, YouWereHit = (byte)Net.HitWhat.YouWereHit, YouKilled = (byte)Net.HitWhat.YouKilled, YouGathered = (byte)Net.HitWhat.YouGathered;
    }
}
