using System;
using System.IO;
using System.IO.Compression;

namespace Quavolio.Net;

public struct LootSpot
{
    public float X, Y, Z;
    public int Building;
    public int Place;
    public byte House;
    public LootTable Table;
    public PlaceDanger Danger;
    public float OX, OZ;
    public float OYaw;
    public float R0, R1, R2, R3;
}

/// <summary>
/// One byte. House is 0, so it is also what an unset LootSpot.Table holds.
/// </summary>
public enum LootTable : byte
{
    House, Farm, Camp, Medical, Military
}

/// <summary>
/// One whole settlement, built at the seed and frozen.
///
/// <para>The shape of a place - where the collapsed building goes, how high the
/// moss reaches up the wall - is decided once, when the world is made.
/// Everything a viewer draws and everything the server checks comes off it,
/// and none of it can drift however many people join.</para>
///
/// <para>Nothing is sent over the network. Both ends have the same
/// executable, so both run this over the same seed and reach the same town.</para>
/// </summary>
public sealed class WorldFile
{
    public Terrain Land;
    public Rock[] Rocks;
    public Tree[] Trees;
    public Building[] Buildings;
    public Place[] Places;
    public (float X, float Z, float Y, float Yaw)[] Walls;
    public Moorland.Placed Moor;
    public Farmland.Placed Farm;

    // Says the file is one of ours.
    const uint Magic = 0x31574D57;

    /// <summary>For the saves folder and for a config line, not for anything on the network.</summary>
    public static string FileName(int seed) => $"world-{seed}.bin";

    /// <summary>
    /// Everything is made and placed once, in order, so nothing else ever has
    /// to be redone to line up with something that came earlier. Rocks and
    /// trees coming before the cover is what lets the right earth show around
    /// a standing stone.
    /// </summary>
    public static WorldFile Build(int seed)
    {
        // Each step reads the land as the earlier steps left it, so moving a step changes the
        // world a seed makes.
        var w = new WorldFile { Land = new Terrain(seed) };
        var land = w.Land;

        // Rocks are placed on the land before places are picked, so the pick runs over land that
        // already holds them.
        w.Rocks = Scenery.Rocks(land);
        land.PlaceRocks(w.Rocks);

        w.Places = Outskirts.Pick(land);
        // Ground under the places is flattened before trees are chosen, and trees are kept out of
        // the clearings around the places.
        land.FlattenUnder(w.Places);
        w.Trees = Forests.Trees(land, Outskirts.Clearings(w.Places));
        land.PlaceTrees(w.Trees);

        land.PlacePlaces(w.Places);

        w.Buildings = Towns.Buildings(land, w.Places);
        // Buildings are chosen from the places. The ground under them is then flattened before
        // they are set down.
        land.FlattenUnder(w.Buildings);
        land.PlaceBuildings(w.Buildings);
        w.Walls = Towns.Walls(land, w.Buildings);
        land.PlaceWalls(w.Walls);

        // Cover must be laid before Moorland.Place, because its gorse lookup reads land.Cover.
        land.LayCover(w.Trees);
        w.Moor = Moorland.Place(land, w.Buildings, w.Trees,
            (x, z) => land.Cover.Amount(CoverKind.Gorse, x, z));
        land.PlaceMoorland(w.Moor);
        // Farmland comes after the moor because it takes the placed moor as input.
        w.Farm = Farmland.Place(land, w.Buildings, w.Trees, w.Moor);
        land.PlaceFarmland(w.Farm);
        return w;
    }

    public string Check => WorldCheck.Of(Land, Rocks, Trees, Buildings, Walls,
                                         Moor, Farm, Places);

    /// <summary>
    /// ModuleVersionId changes with every compile, so Read refuses a file from any other build even
    /// when the seed matches.
    /// </summary>
    public static Guid Stamp => typeof(WorldFile).Assembly.ManifestModule.ModuleVersionId;

    /// <summary>Magic, then the build's stamp, then the seed, then the deflated world.</summary>
    public void Write(Stream stream)
    {
        // Not disposed, because disposing a BinaryWriter closes the caller's stream by default.
        var header = new BinaryWriter(stream);
        header.Write(Magic);
        // Always 16 bytes, and Read takes exactly 16.
        header.Write(Stamp.ToByteArray());
        header.Write(Land.Seed);
        // Flushed so the plain header reaches the stream before the deflated data follows it.
        header.Flush();

        // leaveOpen keeps the caller's stream usable. Disposing at the end writes out the last
        // deflate block.
        using var zip = new DeflateStream(stream, CompressionLevel.Optimal, true);
        using var w = new BinaryWriter(zip);

        // From here every field is written in the exact order Read reads it, with no tags, so a
        // change to one side needs the same change to the other.
        Land.Save(w);

        w.Write(Rocks.Length);
        foreach (var r in Rocks)
        {
            // 17 bytes a rock: one kind byte and four floats.
            w.Write((byte)r.Kind); w.Write(r.X); w.Write(r.Y); w.Write(r.Z); w.Write(r.Yaw);
        }

        w.Write(Trees.Length);
        foreach (var t in Trees)
        {
            w.Write((byte)t.Kind); w.Write(t.X); w.Write(t.Y); w.Write(t.Z);
            w.Write(t.Yaw); w.Write(t.Scale);
        }

        w.Write(Buildings.Length);
        foreach (var b in Buildings)
        {
            w.Write((byte)b.Kind); w.Write(b.Variant);
            // 23 bytes a building: two single bytes, five floats and one bool byte.
            w.Write(b.X); w.Write(b.Y); w.Write(b.Z); w.Write(b.Yaw); w.Write(b.Farm);
        }

        w.Write(Places.Length);
        foreach (var p in Places)
        {
            w.Write((byte)p.Kind); w.Write(p.Variant);
            w.Write(p.X); w.Write(p.Y); w.Write(p.Z); w.Write(p.Yaw);
        }

        // Town walls go before moor walls, the order Read loads them in.
        Save(w, Walls);
        Save(w, Moor.Walls);

        w.Write(Moor.Scatter.Length);
        foreach (var s in Moor.Scatter)
        {
            w.Write((byte)s.Kind); w.Write(s.X); w.Write(s.Y); w.Write(s.Z);
            w.Write(s.Yaw); w.Write(s.Scale);
        }

        Save(w, Farm.Fences);

        w.Write(Farm.Bales.Length);
        foreach (var b in Farm.Bales)
        { w.Write(b.X); w.Write(b.Y); w.Write(b.Z); w.Write(b.Yaw); }

        w.Write(Farm.Stands.Length);
        foreach (var s in Farm.Stands)
        { w.Write(s.X); w.Write(s.Y); w.Write(s.Z); w.Write(s.Yaw); }

        w.Write(Farm.Trees.Length);
        foreach (var t in Farm.Trees)
        { w.Write(t.X); w.Write(t.Y); w.Write(t.Z); w.Write(t.Yaw); w.Write(t.Scale); }

        // The cover is saved as it ended. The stream is already deflated.
        w.Write(Land.Cover.Weights.Length);
        // Write(byte[]) stores no length of its own, so the count just above is what Read uses.
        w.Write(Land.Cover.Weights);
    }

    /// <summary>
    /// Returns null with why set when the magic, the build stamp or the seed does not match. On
    /// success why stays null. A body that is cut short or corrupt throws instead.
    /// </summary>
    public static WorldFile Read(Stream stream, int seed, out string why)
    {
        why = null;
        // Not disposed, so the caller's stream stays open.
        var input = new BinaryReader(stream);

        if (input.ReadUInt32() != Magic) { why = "not a world file"; return null; }
        // Checked before the seed, so a file from another build is refused even when its seed
        // matches.
        if (new Guid(input.ReadBytes(16)) != Stamp)
        {
            why = "made by a different build of the game";
            return null;
        }

        int fileSeed = input.ReadInt32();
        // For example, a file made for seed 7 and asked for as seed 9 gives "for seed 7".
        if (fileSeed != seed) { why = $"for seed {fileSeed}"; return null; }

        using var zip = new DeflateStream(stream, CompressionMode.Decompress, true);
        // A 1 MiB buffer (1 << 20 = 1,048,576 bytes) turns the many four-byte reads into a few
        // large ones on the deflate stream.
        using var r = new BinaryReader(new BufferedStream(zip, 1 << 20));

        // Terrain comes first, matching Land.Save at the head of the deflated body.
        var w = new WorldFile { Land = Terrain.Load(seed, r) };
        var land = w.Land;

        w.Rocks = new Rock[r.ReadInt32()];
        for (int i = 0; i < w.Rocks.Length; i++)
            w.Rocks[i] = new Rock
            {
                Kind = (RockKind)r.ReadByte(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle()
            };

        w.Trees = new Tree[r.ReadInt32()];
        for (int i = 0; i < w.Trees.Length; i++)
            w.Trees[i] = new Tree
            {
                Kind = (TreeKind)r.ReadByte(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle(), Scale = r.ReadSingle()
            };

        w.Buildings = new Building[r.ReadInt32()];
        for (int i = 0; i < w.Buildings.Length; i++)
            w.Buildings[i] = new Building
            {
                Kind = (BuildingKind)r.ReadByte(), Variant = r.ReadByte(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle(), Farm = r.ReadBoolean()
            };

        w.Places = new Place[r.ReadInt32()];
        for (int i = 0; i < w.Places.Length; i++)
            w.Places[i] = new Place
            {
                Kind = (PlaceKind)r.ReadByte(), Variant = r.ReadByte(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle()
            };

        w.Walls = LoadWalls(r);

        // Moor walls come before the scatter, as they were written.
        w.Moor = new Moorland.Placed { Walls = LoadWalls(r) };
        w.Moor.Scatter = new Scatter[r.ReadInt32()];
        for (int i = 0; i < w.Moor.Scatter.Length; i++)
            w.Moor.Scatter[i] = new Scatter
            {
                Kind = (ScatterKind)r.ReadByte(),
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle(), Scale = r.ReadSingle()
            };

        w.Farm = new Farmland.Placed { Fences = LoadWalls(r) };
        w.Farm.Bales = new HayBale[r.ReadInt32()];
        for (int i = 0; i < w.Farm.Bales.Length; i++)
            w.Farm.Bales[i] = new HayBale {
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle() };
        w.Farm.Stands = new Stand[r.ReadInt32()];
        for (int i = 0; i < w.Farm.Stands.Length; i++)
            w.Farm.Stands[i] = new Stand {
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle() };
        w.Farm.Trees = new FieldTree[r.ReadInt32()];
        for (int i = 0; i < w.Farm.Trees.Length; i++)
            w.Farm.Trees[i] = new FieldTree {
                X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(),
                Yaw = r.ReadSingle(), Scale = r.ReadSingle() };
        w.Farm.Index();

        // Read before placing anything.
        int cells = r.ReadInt32();
        byte[] cover = r.ReadBytes(cells);

        // Placed from the data rather than rerun.
        land.PlaceRocks(w.Rocks);
        land.PlaceTrees(w.Trees);
        land.PlacePlaces(w.Places);
        land.PlaceBuildings(w.Buildings);
        land.PlaceWalls(w.Walls);
        // The saved cover takes the place of LayCover and, as in Build, goes in before the moor
        // and the farm.
        land.UseCover(cover);
        land.PlaceMoorland(w.Moor);
        land.PlaceFarmland(w.Farm);

        return w;
    }

    /// <summary>
    /// Four floats a wall after the count, so 3 walls take 4 + 48 = 52 bytes before deflating.
    /// </summary>
    static void Save(BinaryWriter w,
                     (float X, float Z, float Y, float Yaw)[] walls)
    {
        w.Write(walls.Length);
        foreach (var c in walls) { w.Write(c.X); w.Write(c.Z); w.Write(c.Y); w.Write(c.Yaw); } 
    }

    static (float X, float Z, float Y, float Yaw)[] LoadWalls(BinaryReader r)
    {
        var walls = new (float X, float Z, float Y, float Yaw)[r.ReadInt32()];
        for (int i = 0; i < walls.Length; i++)
            walls[i] = (r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        return walls;
    }
}
