// Stand-in for what GameObject.CreatePrimitive builds: a GameObject named after the shape with a MeshFilter
// holding Unity's primitive mesh (cube 1 m; sphere 0.5 m radius; capsule and cylinder 2 m tall, 0.5 m
// radius; plane 10x10 m facing up; quad 1x1 m facing -Z), a MeshRenderer with the default material, and
// the matching collider (box, sphere, capsule; mesh for plane and quad) when the physics module has it.
// Not a Unity API: GameObject.CreatePrimitive calls Create.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        public static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
            if (defaultMaterial == null) defaultMaterial = Material.Placeholder("Lit");
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            AddCollider(go, type);
            return go;
        }

        /// <summary>The shared mesh of a primitive shape, built once.</summary>
        public static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m) && m != null) return m;
            m = type switch
            {
                PrimitiveType.Cube => Cube(),
                PrimitiveType.Quad => Grid(1, 1f, false),
                PrimitiveType.Plane => Grid(10, 10f, true),
                PrimitiveType.Sphere => Revolved(0f),
                PrimitiveType.Capsule => Revolved(0.5f),
                _ => Cylinder(),
            };
            m.name = type.ToString();
            return meshes[type] = m;
        }

        // The collider types live in the physics module; they are looked up by name so this module builds without it.
        static void AddCollider(GameObject go, PrimitiveType type)
        {
            string name = type switch
            {
                PrimitiveType.Cube => "BoxCollider",
                PrimitiveType.Sphere => "SphereCollider",
                PrimitiveType.Capsule or PrimitiveType.Cylinder => "CapsuleCollider",
                _ => "MeshCollider",
            };
            Type colliderType = typeof(Object).Assembly.GetType("UnityEngine." + name);
            if (colliderType == null) return;
            var collider = go.AddComponent(colliderType);
            var meshProperty = colliderType.GetProperty("sharedMesh");
            if (meshProperty != null && meshProperty.CanWrite) meshProperty.SetValue(collider, go.GetComponent<MeshFilter>().sharedMesh);
        }

        // ---- shapes ----

        sealed class Builder
        {
            internal readonly List<Vector3> v = new List<Vector3>();
            internal readonly List<Vector3> n = new List<Vector3>();
            internal readonly List<Vector2> uv = new List<Vector2>();
            internal readonly List<int> t = new List<int>();

            internal int Add(Vector3 p, Vector3 normal, Vector2 texcoord)
            {
                v.Add(p);
                n.Add(normal.normalized);
                uv.Add(texcoord);
                return v.Count - 1;
            }

            /// <summary>Two triangles over the quad a-b-c-d (in order around it), wound so the front faces outward
            /// from the shape's centre (every primitive is convex around the origin).</summary>
            internal void Quad(int a, int b, int c, int d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }

            internal void Triangle(int a, int b, int c)
            {
                Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (n.sqrMagnitude < 1e-12f) return;
                Vector3 centroid = (v[a] + v[b] + v[c]) / 3f;
                if (Vector3.Dot(n, centroid) < 0f) { t.Add(a); t.Add(c); t.Add(b); }
                else { t.Add(a); t.Add(b); t.Add(c); }
            }

            internal Mesh Build()
            {
                var mesh = new Mesh { vertices = v.ToArray() };
                mesh.normals = n.ToArray();
                mesh.uv = uv.ToArray();
                mesh.triangles = t.ToArray();
                return mesh;
            }
        }

        static Mesh Cube()
        {
            var b = new Builder();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, -Vector3.right };
            foreach (var n in normals)
            {
                Vector3 up = Math.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                Vector3 side = Vector3.Cross(n, up);
                Vector3 c = n * 0.5f;
                int i0 = b.Add(c - side * 0.5f - up * 0.5f, n, new Vector2(0f, 0f));
                int i1 = b.Add(c + side * 0.5f - up * 0.5f, n, new Vector2(1f, 0f));
                int i2 = b.Add(c + side * 0.5f + up * 0.5f, n, new Vector2(1f, 1f));
                int i3 = b.Add(c - side * 0.5f + up * 0.5f, n, new Vector2(0f, 1f));
                b.Quad(i0, i1, i2, i3);
            }
            return b.Build();
        }

        /// <summary>A flat grid of <paramref name="cells"/>² squares, <paramref name="size"/> across: in XZ facing up
        /// (plane), or in XY facing -Z (quad).</summary>
        static Mesh Grid(int cells, float size, bool horizontal)
        {
            var b = new Builder();
            Vector3 front = horizontal ? Vector3.up : Vector3.back;
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++)
                {
                    float x = (i / (float)cells - 0.5f) * size, y = (j / (float)cells - 0.5f) * size;
                    b.Add(horizontal ? new Vector3(-x, 0f, -y) : new Vector3(x, y, 0f), front, new Vector2(i / (float)cells, j / (float)cells));
                }
            for (int j = 0; j < cells; j++)
                for (int i = 0; i < cells; i++)
                {
                    int a = j * (cells + 1) + i, c = a + cells + 2;
                    int b1 = a + 1, d = a + cells + 1;
                    // Flat: wind by the facing direction rather than by the centre.
                    Vector3 n = Vector3.Cross(b.v[b1] - b.v[a], b.v[c] - b.v[a]);
                    if (Vector3.Dot(n, front) >= 0f) { b.t.AddRange(new[] { a, b1, c, a, c, d }); }
                    else { b.t.AddRange(new[] { a, c, b1, a, d, c }); }
                }
            return b.Build();
        }

        /// <summary>A sphere of radius 0.5, its two halves pulled apart by <paramref name="halfStretch"/> (a capsule).</summary>
        static Mesh Revolved(float halfStretch)
        {
            const int rings = 16, segments = 24;
            var b = new Builder();
            var rows = new List<int[]>();
            for (int r = 0; r <= rings; r++)
            {
                float theta = Mathf.PI * r / rings;
                float y = 0.5f * Mathf.Cos(theta) + (r < rings / 2 ? halfStretch : r > rings / 2 ? -halfStretch : 0f);
                if (r == rings / 2 && halfStretch > 0f)
                {
                    rows.Add(Ring(b, 0.5f, halfStretch, halfStretch, segments, 1f - r / (float)rings));
                    rows.Add(Ring(b, 0.5f, -halfStretch, -halfStretch, segments, 1f - r / (float)rings));
                    continue;
                }
                float centre = r < rings / 2 ? halfStretch : r > rings / 2 ? -halfStretch : 0f;
                rows.Add(Ring(b, 0.5f * Mathf.Sin(theta), y, centre, segments, 1f - r / (float)rings));
            }
            Stitch(b, rows, segments);
            return b.Build();
        }

        static Mesh Cylinder()
        {
            const int segments = 24;
            var b = new Builder();
            Stitch(b, new List<int[]> { Ring(b, 0.5f, 1f, 1f, segments, 1f), Ring(b, 0.5f, -1f, -1f, segments, 0f) }, segments);
            foreach (float y in new[] { 1f, -1f })
            {
                int centre = b.Add(new Vector3(0f, y, 0f), new Vector3(0f, y, 0f), new Vector2(0.5f, 0.5f));
                int[] rim = Ring(b, 0.5f, y, null, segments, 0f);
                for (int s = 0; s < segments; s++) b.Triangle(centre, rim[s], rim[s + 1]);
            }
            return b.Build();
        }

        /// <summary>A ring of vertices at height <paramref name="y"/>, their normals pointing away from the point at height
        /// <paramref name="normalCentre"/> on the axis (sideways when it is the ring's own height; up or down when null: a cap).</summary>
        static int[] Ring(Builder b, float radius, float y, float? normalCentre, int segments, float v)
        {
            var ring = new int[segments + 1];
            for (int s = 0; s <= segments; s++)
            {
                float phi = 2f * Mathf.PI * s / segments;
                var p = new Vector3(radius * Mathf.Cos(phi), y, radius * Mathf.Sin(phi));
                Vector3 normal = normalCentre.HasValue ? p - new Vector3(0f, normalCentre.Value, 0f) : new Vector3(0f, y, 0f);
                ring[s] = b.Add(p, normal, new Vector2(s / (float)segments, v));
            }
            return ring;
        }

        static void Stitch(Builder b, List<int[]> rows, int segments)
        {
            for (int r = 0; r + 1 < rows.Count; r++)
                for (int s = 0; s < segments; s++)
                    b.Quad(rows[r][s], rows[r][s + 1], rows[r + 1][s + 1], rows[r + 1][s]);
        }
    }
}
