// Stand-in for the engine's built-in meshes (cube, sphere, capsule, cylinder): small real meshes
// of the engine's sizes, for CreatePrimitive and Resources.GetBuiltinResource.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> Cache = new Dictionary<PrimitiveType, Mesh>();
        const int Segments = 24, Rings = 12;

        // The shared mesh of a shape (null for shapes the client never asks for).
        internal static Mesh Get(PrimitiveType type)
        {
            if (Cache.TryGetValue(type, out var mesh)) return mesh;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube: Cube(v, n, uv, t); break;
                case PrimitiveType.Sphere: Lathe(v, n, uv, t, Round(0f, 0f)); break;
                case PrimitiveType.Capsule: Lathe(v, n, uv, t, Round(0.5f, -0.5f)); break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, t, new[] { (0f, 1f, 0f, 1f), (0.5f, 1f, 0f, 1f) });
                    Lathe(v, n, uv, t, new[] { (0.5f, 1f, 1f, 0f), (0.5f, -1f, 1f, 0f) });
                    Lathe(v, n, uv, t, new[] { (0.5f, -1f, 0f, -1f), (0f, -1f, 0f, -1f) });
                    break;
                default: return null;
            }
            mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = t.ToArray() };
            mesh.RecalculateBounds();
            return Cache[type] = mesh;
        }

        // A sphere of radius 0.5 whose top half is raised by top and bottom half lowered by bottom.
        static (float, float, float, float)[] Round(float top, float bottom)
        {
            var p = new List<(float, float, float, float)>();
            for (int i = 0; i <= Rings; i++)
            {
                float a = MathF.PI * i / Rings, s = MathF.Sin(a), c = MathF.Cos(a);
                if (i == Rings / 2 && top != bottom) p.Add((0.5f * s, 0.5f * c + top, s, c));
                p.Add((0.5f * s, 0.5f * c + (i < Rings / 2 ? top : bottom), s, c));
            }
            return p.ToArray();
        }

        // A surface of revolution about Y from a profile of (radius, y, normal radius, normal y), top first.
        static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, (float r, float y, float nr, float ny)[] p)
        {
            int start = v.Count;
            for (int i = 0; i < p.Length; i++)
                for (int j = 0; j <= Segments; j++)
                {
                    float a = 2f * MathF.PI * j / Segments, c = MathF.Cos(a), s = MathF.Sin(a);
                    v.Add(new Vector3(p[i].r * c, p[i].y, p[i].r * s));
                    n.Add(new Vector3(p[i].nr * c, p[i].ny, p[i].nr * s).normalized);
                    uv.Add(new Vector2((float)j / Segments, 1f - (float)i / (p.Length - 1)));
                }
            for (int i = 0; i < p.Length - 1; i++)
                for (int j = 0; j < Segments; j++)
                {
                    int a = start + i * (Segments + 1) + j, b = a + Segments + 1;
                    t.Add(a); t.Add(a + 1); t.Add(b);
                    t.Add(a + 1); t.Add(b + 1); t.Add(b);
                }
        }

        // A unit cube centred on the origin, four vertices per face.
        static void Cube(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var axes = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var f in axes)
            {
                var u = MathF.Abs(f.y) > 0.5f ? Vector3.forward : Vector3.up;
                var r = Vector3.Cross(u, f);
                int s = v.Count;
                v.Add((f - r - u) * 0.5f); v.Add((f - r + u) * 0.5f); v.Add((f + r + u) * 0.5f); v.Add((f + r - u) * 0.5f);
                for (int k = 0; k < 4; k++) n.Add(f);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, 0));
                t.Add(s); t.Add(s + 1); t.Add(s + 2);
                t.Add(s); t.Add(s + 2); t.Add(s + 3);
            }
        }
    }
}
