// Stand-in for UnityEngine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer) and
// TextMesh: nothing is drawn; materials, property blocks, shadow and probe settings, line positions and text
// are kept as set. Bounds are real: the mesh's (or the line's) box carried into world space by the transform,
// as the game's culling and wayfinding read them.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        bool enabledValue = true;
        Material[] slots = Array.Empty<Material>();
        PropertySheet block;

        public bool enabled { get => enabledValue; set => enabledValue = value; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>The world-space box around what the renderer draws.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>The box in the renderer's own space (world space for a world-space line).</summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        internal virtual Bounds WorldBounds() => LocalBounds().Transformed(transform.localToWorldMatrix);

        // ---- materials ----

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                var copy = slots.Length > 0 ? (Material[])slots.Clone() : new Material[1];
                copy[0] = value;
                slots = copy;
            }
        }

        /// <summary>A copy of the material slots; assigning replaces them.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value != null ? (Material[])value.Clone() : Array.Empty<Material>();
        }

        /// <summary>This renderer's own copy of its first material, made on first use (as Unity instantiates it).</summary>
        public Material material
        {
            get
            {
                Material first = sharedMaterial;
                if (first == null || first.instanceOwner == this) return first;
                return sharedMaterial = Instance(first);
            }
            set => sharedMaterial = Own(value);
        }

        Material Instance(Material shared) => Own(new Material(shared) { name = shared.name + " (Instance)" });

        Material Own(Material m)
        {
            if (m != null) m.instanceOwner = this;
            return m;
        }

        // ---- property block ----

        /// <summary>Copies the block's values into the renderer (null clears them).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
            => block = properties == null || properties.isEmpty ? null : properties.sheet.Copy();

        /// <summary>Fills <paramref name="properties"/> with the renderer's values (clearing it first).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.sheet = block != null ? block.Copy() : new PropertySheet();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            var filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The mesh in its current pose, in the renderer's space. No bones move here, so it is the rest pose:
        /// the shared mesh, scaled by the transform's scale when <paramref name="useScale"/>.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh == null) return;
            Vector3 s = useScale ? transform.lossyScale : Vector3.one;
            var verts = sharedMesh.vertices;
            for (int i = 0; i < verts.Length; i++) verts[i] = Vector3.Scale(verts[i], s);
            mesh.vertices = verts;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        // An Instantiate'd copy gets its own positions.
        internal override void AfterClone() => positions = (Vector3[])positions.Clone();

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get => positions.Length;
            set
            {
                if (value < 0) value = 0;
                var resized = new Vector3[value];
                Array.Copy(positions, resized, Math.Min(value, positions.Length));
                positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) throw new IndexOutOfRangeException($"LineRenderer.SetPosition index {index} out of bounds (positionCount {positions.Length})");
            positions[index] = position;
        }

        internal override Bounds LocalBounds()
        {
            if (positions.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            b.Expand(widthMultiplier);   // the width curve is 1 along the line
            return b;
        }

        internal override Bounds WorldBounds() => useWorldSpace ? LocalBounds() : base.WorldBounds();
    }

    /// <summary>Stand-in for UnityEngine.TextMesh: 3D text, kept as set (drawn by the object's MeshRenderer, here not at all).</summary>
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
