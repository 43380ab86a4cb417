// Stand-in for the engine's terrain API (Terrain, TerrainData, TerrainLayer): settings are kept,
// heights and splat maps are dropped since nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>A terrain on a GameObject; kept only.</summary>
    public sealed class Terrain : Behaviour
    {
        /// <summary>The data shown.</summary>
        public TerrainData terrainData { get; set; }
        /// <summary>Distance to the base map.</summary>
        public float basemapDistance { get; set; } = 1000f;
        /// <summary>Whether it draws instanced.</summary>
        public bool drawInstanced { get; set; }
        /// <summary>Allowed height error, in pixels.</summary>
        public float heightmapPixelError { get; set; } = 5f;
        /// <summary>The material it draws with.</summary>
        public Material materialTemplate { get; set; }
        /// <summary>Whether it casts shadows.</summary>
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>A new GameObject with a Terrain showing the data and a TerrainCollider.</summary>
        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>();
            return go;
        }
    }

    /// <summary>Terrain size and maps; only the size is kept.</summary>
    public sealed class TerrainData : Object
    {
        /// <summary>Splat map size.</summary>
        public int alphamapResolution { get; set; } = 512;
        /// <summary>Height map size.</summary>
        public int heightmapResolution { get; set; } = 513;
        /// <summary>World size.</summary>
        public Vector3 size { get; set; }
        /// <summary>Local box from the origin to size.</summary>
        public Bounds bounds => new Bounds(size * 0.5f, size);
        /// <summary>Paint layers.</summary>
        public TerrainLayer[] terrainLayers { get; set; }

        /// <summary>Dropped: nothing is drawn.</summary>
        public void SetAlphamaps(int x, int y, float[,,] map) { }

        /// <summary>Dropped: nothing is drawn.</summary>
        public void SetHeights(int xBase, int yBase, float[,] heights) { }
    }

    /// <summary>One paint layer of a terrain; kept only.</summary>
    public sealed class TerrainLayer : Object
    {
        /// <summary>Colour scale maximum.</summary>
        public Vector4 diffuseRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
        /// <summary>Colour texture.</summary>
        public Texture2D diffuseTexture { get; set; }
        /// <summary>Tiling offset.</summary>
        public Vector2 tileOffset { get; set; }
        /// <summary>Tile size.</summary>
        public Vector2 tileSize { get; set; } = new Vector2(15f, 15f);
    }
}
