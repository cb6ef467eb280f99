// Stand-in for UnityEngine.Material, Shader and MaterialPropertyBlock: property values (colours, textures,
// texture scale/offset) and keywords kept as set, nothing drawn. A shader
// is known by name; the URP shaders the project uses declare their usual properties, so HasProperty answers
// as on the real shader. Resources.Load<Shader> reads a .shader's name when there is one; otherwise (as for
// Shader.Find) a shader of that name stands in. A missing material loads as a blank URP Lit placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();

        internal const string UrpLit = "Universal Render Pipeline/Lit";

        static readonly string[] urpLit =
        {
            "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Cutoff", "_Smoothness", "_Metallic", "_MetallicGlossMap",
            "_SpecColor", "_SpecGlossMap", "_BumpMap", "_BumpScale", "_OcclusionMap", "_OcclusionStrength",
            "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite",
            "_AlphaClip", "_ReceiveShadows", "_QueueOffset",
        };

        static readonly string[] urpUnlit =
        {
            "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Cutoff", "_Surface", "_Blend", "_Cull", "_SrcBlend",
            "_DstBlend", "_ZWrite", "_AlphaClip", "_QueueOffset",
        };

        static readonly string[] standard =
        {
            "_MainTex", "_Color", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_BumpScale",
            "_OcclusionMap", "_EmissionColor", "_EmissionMap",
        };

        internal readonly HashSet<int> declared = new HashSet<int>();

        Shader(string shaderName)
        {
            name = shaderName;
            string[] props = shaderName switch
            {
                UrpLit or "Universal Render Pipeline/Simple Lit" or "Universal Render Pipeline/Complex Lit" => urpLit,
                "Universal Render Pipeline/Unlit" => urpUnlit,
                "Standard" or "Standard (Specular setup)" => standard,
                _ => Array.Empty<string>(),
            };
            foreach (var p in props) declared.Add(PropertyToID(p));
            // URP shaders mark _BaseMap/_BaseColor as the main texture and colour; the built-in ones use _MainTex/_Color.
            bool urp = props == urpLit || props == urpUnlit;
            mainTextureId = PropertyToID(urp ? "_BaseMap" : "_MainTex");
            mainColorId = PropertyToID(urp ? "_BaseColor" : "_Color");
        }

        internal int mainTextureId { get; }

        internal int mainColorId { get; }

        /// <summary>The shader of that name (every shader the project names is part of the build), or null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out var s) && s != null) return s;
            return byName[name] = new Shader(name);
        }

        /// <summary>A unique id per property name, the same for the life of the process.</summary>
        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (ids.TryGetValue(name, out int id)) return id;
                id = idNames.Count + 1;
                ids[name] = id;
                idNames.Add(name);
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : id.ToString();
        }

        /// <summary>Resources.Load&lt;Shader&gt;: the .shader file's `Shader "Name"` when the file is there, else a shader named by the path.</summary>
        internal static Shader LoadFromFile(string file, string resourcesPath)
        {
            string shaderName = Path.GetFileName(resourcesPath);
            if (file != null)
            {
                var m = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
                if (m.Success) shaderName = m.Groups[1].Value;
            }
            return Find(shaderName);
        }
    }

    /// <summary>Property values by id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertySheet
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();

        internal PropertySheet Copy() => new PropertySheet { values = new Dictionary<int, object>(values) };

        internal void Set(int id, object value) => values[id] = value;

        internal bool Has(int id) => values.ContainsKey(id);

        internal T Get<T>(int id, T fallback = default) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        internal static int StId(int textureId) => Shader.PropertyToID(Shader.NameOf(textureId) + "_ST");
    }

    public class Material : Object
    {
        Shader shaderValue;
        internal PropertySheet sheet = new PropertySheet();
        HashSet<string> keywords = new HashSet<string>();

        /// <summary>The renderer whose `material` made this instance, if any.</summary>
        internal Renderer instanceOwner;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Value cannot be null.");
            shaderValue = shader;
        }

        /// <summary>A copy of <paramref name="source"/>: shader, name, values and keywords.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source), "Value cannot be null.");
            shaderValue = source.shaderValue;
            name = source.name;
            sheet = source.sheet.Copy();
            keywords = new HashSet<string>(source.keywords);
        }

        internal override void AfterClone()
        {
            sheet = sheet.Copy();
            keywords = new HashSet<string>(keywords);
            instanceOwner = null;
        }

        /// <summary>A blank URP Lit material standing in for missing art.</summary>
        internal static Material Placeholder(string name) => new Material(Shader.Find(Shader.UrpLit)) { name = name ?? "" };

        public Shader shader
        {
            get => shaderValue;
            set { if (value != null) shaderValue = value; }
        }

        public Color color
        {
            get => GetColor(shaderValue.mainColorId);
            set => SetColor(shaderValue.mainColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(shaderValue.mainTextureId);
            set => SetTexture(shaderValue.mainTextureId, value);
        }

        /// <summary>True when the shader declares the property or the material holds a value for it.</summary>
        public bool HasProperty(int nameID) => shaderValue.declared.Contains(nameID) || sheet.Has(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => sheet.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => sheet.Get<Color>(nameID);

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => sheet.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => sheet.Get<Texture>(nameID);

        /// <summary>Kept, as Unity does, in the texture's "_ST" vector: (scale.x, scale.y, offset.x, offset.y).</summary>
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public void SetTextureScale(int nameID, Vector2 value)
        {
            Vector4 st = ST(nameID);
            sheet.Set(PropertySheet.StId(nameID), new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);

        public void SetTextureOffset(int nameID, Vector2 value)
        {
            Vector4 st = ST(nameID);
            sheet.Set(PropertySheet.StId(nameID), new Vector4(st.x, st.y, value.x, value.y));
        }

        Vector4 ST(int textureId) => sheet.Get(PropertySheet.StId(textureId), new Vector4(1f, 1f, 0f, 0f));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    /// <summary>Per-renderer overrides of material properties: kept as set, copied into a renderer by SetPropertyBlock.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet sheet = new PropertySheet();

        public bool isEmpty => sheet.values.Count == 0;

        public void Clear() => sheet.values.Clear();

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => sheet.Set(nameID, value);

        /// <summary>Per-instance light-probe data for instanced drawing: kept under Unity's SH property names.</summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes)
        {
            if (lightProbes == null) throw new ArgumentNullException(nameof(lightProbes));
            sheet.Set(Shader.PropertyToID("unity_SHCoefficients"), (SphericalHarmonicsL2[])lightProbes.Clone());
        }

        public void CopyProbeOcclusionArrayFrom(Vector4[] occlusionProbes)
        {
            if (occlusionProbes == null) throw new ArgumentNullException(nameof(occlusionProbes));
            sheet.Set(Shader.PropertyToID("unity_ProbesOcclusion"), (Vector4[])occlusionProbes.Clone());
        }
    }
}
