// Stand-in for what GameObject.CreatePrimitive builds: a GameObject named after the shape with a MeshFilter
// holding Unity's primitive mesh (the shapes called: quad 1x1 m facing -Z; cylinder 2 m tall, 0.5 m radius)
// and a MeshRenderer with the default material; no collider (the stand-in has no mesh collider).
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
            return go;
        }

        /// <summary>The shared mesh of a primitive shape, built once.</summary>
        public static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m) && m != null) return m;
            m = type switch
            {
                PrimitiveType.Quad => Quad(),
                PrimitiveType.Cylinder => Cylinder(),
                _ => throw new NotSupportedException("the stand-in builds only the quad and the cylinder, not a " + type),
            };
            m.name = type.ToString();
            return meshes[type] = m;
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

        /// <summary>A 1 m square in XY facing -Z.</summary>
        static Mesh Quad()
        {
            var b = new Builder();
            for (int j = 0; j <= 1; j++)
                for (int i = 0; i <= 1; i++)
                    b.Add(new Vector3(i - 0.5f, j - 0.5f, 0f), Vector3.back, new Vector2(i, j));
            // Flat: wound to face -Z rather than by the centre.
            b.t.AddRange(new[] { 0, 3, 1, 0, 2, 3 });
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
