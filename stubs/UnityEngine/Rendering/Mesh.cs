// Stand-in for UnityEngine.Mesh, MeshFilter and PrimitiveType: a mesh keeps its vertices, normals, UVs,
// colours and triangles, and works out its bounds and normals as Unity does (bounds
// recalculated when triangles are assigned or on RecalculateBounds; normals averaged from the faces around
// each vertex). Nothing is uploaded or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        Vector3[] normalArray = Array.Empty<Vector3>();
        Vector2[] uvArray = Array.Empty<Vector2>();
        Color[] colorArray = Array.Empty<Color>();
        List<int[]> submeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        internal override void AfterClone()
        {
            vertexArray = (Vector3[])vertexArray.Clone();
            normalArray = (Vector3[])normalArray.Clone();
            uvArray = (Vector2[])uvArray.Clone();
            colorArray = (Color[])colorArray.Clone();
            submeshes = submeshes.ConvertAll(t => (int[])t.Clone());
        }

        public Bounds bounds { get; set; }

        public int subMeshCount => submeshes.Count;

        /// <summary>A copy of the vertices; assigning replaces them (bounds are not recalculated). A new vertex
        /// count resizes the normals, UVs and colours that are set.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                vertexArray = value != null ? (Vector3[])value.Clone() : Array.Empty<Vector3>();
                int n = vertexArray.Length;
                if (normalArray.Length != 0 && normalArray.Length != n) Array.Resize(ref normalArray, n);
                if (uvArray.Length != 0 && uvArray.Length != n) Array.Resize(ref uvArray, n);
                if (colorArray.Length != 0 && colorArray.Length != n) Array.Resize(ref colorArray, n);
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => normalArray = CheckedAttribute(value, "normals");
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvArray.Clone();
            set => uvArray = CheckedAttribute(value, "uv");
        }

        public Color[] colors
        {
            get => (Color[])colorArray.Clone();
            set => colorArray = CheckedAttribute(value, "colors");
        }

        /// <summary>All submeshes' triangles; assigning makes one submesh of them and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var t in submeshes) all.AddRange(t);
                return all.ToArray();
            }
            set
            {
                int[] tris = CheckedTriangles(value);
                submeshes = new List<int[]> { tris };
                RecalculateBounds();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public void SetNormals(Vector3[] inNormals) => normals = inNormals;

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel != 0) return;   // only the first UV channel is kept
            uv = uvs?.ToArray();
        }

        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();

        public void SetTriangles(List<int> inTriangles, int submesh, bool calculateBounds = true)
            => SetTriangles(inTriangles?.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] inTriangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Invalid submesh index.");
            int[] tris = CheckedTriangles(inTriangles);
            while (submeshes.Count <= submesh) submeshes.Add(Array.Empty<int>());
            submeshes[submesh] = tris;
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>Empties the mesh: vertices, attributes, triangles and bounds.</summary>
        public void Clear()
        {
            vertexArray = Array.Empty<Vector3>();
            normalArray = Array.Empty<Vector3>();
            uvArray = Array.Empty<Vector2>();
            colorArray = Array.Empty<Color>();
            submeshes = new List<int[]> { Array.Empty<int>() };
            bounds = default;
        }

        /// <summary>A hint for frequently updated meshes: nothing to do here.</summary>
        public void MarkDynamic() { }

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 lo = vertexArray[0], hi = vertexArray[0];
            foreach (var v in vertexArray) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        /// <summary>Each vertex's normal: the area-weighted average of the faces that use it (vertices split at seams stay split).</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertexArray.Length];
            foreach (var tris in submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                    sum[a] += n;
                    sum[b] += n;
                    sum[c] += n;
                }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalArray = sum;
        }

        T[] CheckedAttribute<T>(T[] value, string what)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != vertexArray.Length)
                throw new ArgumentException($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return (T[])value.Clone();
        }

        int[] CheckedTriangles(int[] value)
        {
            if (value == null) return Array.Empty<int>();
            if (value.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in value)
                if (i < 0 || i >= vertexArray.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return (int[])value.Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
}
