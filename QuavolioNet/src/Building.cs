namespace Quavolio.Net
{
    /// <summary>A house, cottage, barn or chapel of a town, a settlement or a farmstead.</summary>
    public struct Building
    {
        public BuildingKind Kind;
        public byte Variant;       // per-kind variety, below BuildingShapes.Variants(Kind)
        public float X, Y, Z, Yaw; // centre; Y is the floor, on the footprint's lowest corner; yaw 0 faces +Z
        public bool Farm;          // a settlement's or a farmstead's, not a town street's
        /// <summary>
        /// The model index comes from kind and variant together, as a place's does.
        /// </summary>
        public int Model => BuildingShapes.Index(Kind, Variant);
        /// <summary>Footprint in metres: L across the front (model x), W deep (model z).</summary>
        public (float L, float W) Size => Towns.Sizes[(byte)Kind];
        /// <summary>Farm buildings are stocked like farms, and the town's like houses.</summary>
        public LootTable Table => Farm ? LootTable.Farm : LootTable.House;
    }
}
