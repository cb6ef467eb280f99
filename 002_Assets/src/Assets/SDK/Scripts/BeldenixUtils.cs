/*
 * Static helpers shared by the SDK: an MD5 hex digest, cached solid-color textures, an RGB-to-hue
 * conversion, creation and bending of a curved grid mesh, language codes, and render pipeline
 * detection. CreateGridMesh builds a flat unit grid and hands it to BendMesh when curvature is
 * positive. BendMesh moves each vertex through PlacementGeometry.BendPoint, either directly or by
 * interpolating between bent segment boundaries. The two pipeline checks share static reflection
 * caches, so the GraphicsSettings property is looked up only once per process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarveBex
{

/// <summary>
/// Provides a number of utility functions used in the SDK.
/// </summary>
public sealed class BeldenixUtilities
{
    /// <summary>
    /// Textures are keyed by exact Color value and are never removed here, so each distinct color
    /// keeps its texture for the life of the process.
    /// </summary>
    static Dictionary<Color, Texture2D> tex_cache = new Dictionary<Color, Texture2D>();

    internal static string ComputeMd5Hex(string s)
    {
        MD5 md5 = MD5.Create();

        // The input is encoded with Encoding.Default, so the digest can vary with the platform's
        // default encoding for non-ASCII text.
        byte[] data = md5.ComputeHash(System.Text.Encoding.Default.GetBytes(s));

        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < data.Length; i++)
        {
            // Each of the 16 hash bytes becomes two lowercase hex digits, giving 32 characters;
            // for example, byte 10 becomes "0a".
            stringBuilder.Append(data[i].ToString("x2"));
        }

        return stringBuilder.ToString();
    }
    
	/// <summary>
	/// Generates a texture of the specified color.
	/// <param name="r">Red (0-1)</param>
	/// <param name="g">Green (0-1)</param>
	/// <param name="b">Blue (0-1)</param>
	/// <returns>A texture of the specified color.</returns>
	/// </summary>
    public static Texture2D GetSolidTexture(float r, float g, float b)
    {
        int TEXT_WIDTH = 4;
        int TEXT_HEIGHT = 4;
        Color wantedColor = new Color(r, g, b);

        // The lookup uses exact float equality, so 1.0 and 0.9999 produce two separate cached
        // textures.
        if (tex_cache.ContainsKey(wantedColor))
            return tex_cache[wantedColor];

        Texture2D tex = new Texture2D(TEXT_WIDTH, TEXT_HEIGHT);

        // Fill pixels with wanted colors
        Color[] pix = new Color[(TEXT_WIDTH) * (TEXT_HEIGHT)];
        for (int i = 0; i < pix.Length; i++)
            pix[i] = wantedColor;

        // Apply and set size
        tex.SetPixels(pix);
        tex.Apply();

        tex_cache.Add(wantedColor, tex);

        return tex;
    }

    public static float RgbToHue(float red, float green, float blue)
    {
        red = red * 255.0f;
        green = green * 255.0f;
        blue = blue * 255.0f;

        float hue, tmin, tmax;
        tmin = Mathf.Min(Math.Min(red, green), blue);
        tmax = Mathf.Max(Math.Max(red, green), blue);

        // Grey, black and white have no hue and return 0. The earlier scaling to 0-255 leaves the
        // ratios, and so the hue, unchanged.
        if (tmin == tmax) return 0;

        if (tmax == red)
            hue = (green - blue) / (tmax - tmin);
        else if (tmax == green)
            hue = 2 + (blue - red) / (tmax - tmin);
        else
            hue = 4 + (red - green) / (tmax - tmin);

        hue *= 60;
        // The result is in degrees from 0 up to 360. For example, (1, 0.5, 0) gives (127.5 - 0) /
        // 255 = 0.5, which becomes 30; (1, 0, 0.5) gives -0.5, which becomes -30 and then 330.
        if (hue < 0.0) hue += 360;

        return hue;
    }

    /// <summary>
    /// The mesh passed in is changed in place and also returned. With Segments = -1 every vertex is
    /// bent directly. Otherwise each vertex is placed on the straight line between the bent points
    /// of its neighbouring segment boundaries, which makes the curve piecewise linear.
    /// </summary>
    static public Mesh BendMesh(Mesh mesh, float curvature, Beldenix.BendAxis curvatureAxis, Beldenix.BendDirection curvatureDirection, float offset = 0.0f, int Segments = -1)
    {
        Vector3[] vertices = mesh.vertices;
        float segment = 1.0f / Segments;

        for (int i = 0; i < vertices.Length; i++)
        {
            if (Segments == -1) // auto segments
            {
                var vertice = PlacementGeometry.BendPoint(vertices[i], curvature, curvatureAxis, curvatureDirection);
                vertices[i] = new Vector3(vertice.x, vertice.y, vertice.z + offset);
            }
            else
            {
                if (curvatureAxis == Beldenix.BendAxis.X)
                {
                    Vector3 point = vertices[i];

                    // For the X axis, y is assumed to be in [-0.5, 0.5] and is shifted to [0, 1]
                    // before snapping. For example, with Segments = 4 and y = 0.1, 0.6 / 0.25 =
                    // 2.4, so lower = 0.0, upper = 0.25 and ratio = 0.4.
                    float lower = (Mathf.Floor(((point.y + 0.5f) / segment)) * segment) - 0.5f;
                    float upper = (Mathf.Ceil(((point.y + 0.5f) / segment)) * segment) - 0.5f;
                    // A vertex exactly on a boundary has lower equal to upper, and ratio 0 avoids
                    // dividing by zero.
                    float ratio = (upper == lower ? 0.0f : (point.y - lower) / (upper - lower));

                    Vector3 pointLower = new Vector3(point.x, lower, point.z);
                    Vector3 pointUpper = new Vector3(point.x, upper, point.z);

                    Vector3 bendPointLower = PlacementGeometry.BendPoint(pointLower, curvature, curvatureAxis, curvatureDirection);
                    Vector3 bendPointUpper = PlacementGeometry.BendPoint(pointUpper, curvature, curvatureAxis, curvatureDirection);

                    vertices[i] = new Vector3(bendPointLower.x + ((bendPointUpper.x - bendPointLower.x) * ratio), bendPointLower.y + ((bendPointUpper.y - bendPointLower.y) * ratio), bendPointLower.z + ((bendPointUpper.z - bendPointLower.z) * ratio) + offset);
                }
                else if (curvatureAxis == Beldenix.BendAxis.Y)
                {
                    Vector3 point = vertices[i];

                    // For the Y axis, x is snapped without a shift, so boundaries sit at multiples
                    // of segment around zero. For example, x = -0.1 with segment 0.25 gives lower
                    // = -0.25, upper = 0 and ratio = 0.6.
                    float lower = (Mathf.Floor(((point.x) / segment)) * segment);
                    float upper = (Mathf.Ceil(((point.x) / segment)) * segment);
                    float ratio = (upper == lower ? 0.0f : (point.x - lower) / (upper - lower));

                    Vector3 pointLower = new Vector3(lower, point.y, point.z);
                    Vector3 pointUpper = new Vector3(upper, point.y, point.z);

                    Vector3 bendPointLower = PlacementGeometry.BendPoint(pointLower, curvature, curvatureAxis, curvatureDirection);
                    Vector3 bendPointUpper = PlacementGeometry.BendPoint(pointUpper, curvature, curvatureAxis, curvatureDirection);

                    vertices[i] = new Vector3(bendPointLower.x + ((bendPointUpper.x - bendPointLower.x) * ratio), bendPointLower.y + ((bendPointUpper.y - bendPointLower.y) * ratio), bendPointLower.z + ((bendPointUpper.z - bendPointLower.z) * ratio) + offset);
                }
            }
        }

        // Mesh.vertices returns a copy, so the edited array must be assigned back for the changes
        // to take effect.
        mesh.vertices = vertices;

        return mesh;
    }

    // build plane mesh
    static public Mesh CreateGridMesh(int resolution, float curvature, Beldenix.BendAxis curvatureAxis, Beldenix.BendDirection curvatureDirection)
    {
        Mesh mesh = new Mesh();
        mesh.name = "BeldenixMesh";

        // create vertices
        Vector3[] vertices = new Vector3[(resolution + 1) * (resolution + 1)];
        int index = 0;
        for (int i = 0; i <= resolution; i++)
        {
            for (int j = 0; j <= resolution; j++)
            {
                // The vertices form a unit square centred on the origin, in rows of increasing y.
                // For example, resolution 2 places vertices at -0.5, 0 and 0.5 on each axis.
                vertices[index] = new Vector3((j - (resolution / 2f)) / resolution, (i - (resolution / 2f)) / resolution);
                index++;
            }
        }
        mesh.vertices = vertices;

        int[] triangles = new int[resolution * resolution * 6];
        int triangle_index = 0;
        int vertex_index = 0;
        for (int i = 0; i < resolution; i++)
        {
            for (int j = 0; j < resolution; j++)
            {
                // Each cell becomes two triangles, (v, v+res+1, v+1) and (v+1, v+res+1, v+res+2).
                // With resolution 2, the first cell gives (0,3,1) and (1,3,4).
                triangles[triangle_index] = vertex_index;
                triangles[triangle_index + 3] = triangles[triangle_index + 2] = vertex_index + 1;
                triangles[triangle_index + 4] = triangles[triangle_index + 1] = vertex_index + resolution + 1;
                triangles[triangle_index + 5] = vertex_index + resolution + 2;
                triangle_index += 6;
                vertex_index++;
            }
            // A row has resolution + 1 vertices but only resolution cells, so the last vertex of
            // each row is skipped.
            vertex_index++;
        }
        mesh.triangles = triangles;

        mesh.RecalculateNormals();

        // create uv
        Vector2[] uv = new Vector2[vertices.Length];
        for (int i = 0; i < uv.Length; i++)
        {
            // UVs map the square's [-0.5, 0.5] range onto [0, 1] and are taken from the flat
            // positions, before any bending.
            uv[i] = new Vector2(vertices[i].x + 0.5f, vertices[i].y + 0.5f);
        }
        mesh.uv = uv;

        // Only positive curvature bends the grid, using automatic segments and no offset; zero or
        // negative curvature leaves it flat.
        if (curvature > 0)
        {
            mesh = BendMesh(mesh, curvature, curvatureAxis, curvatureDirection);
        }

        return mesh;
    }

    /// <summary>
    /// Any language not listed returns null, so callers must handle a missing code. The simplified
    /// and traditional Chinese values add a script subtag to "zh".
    /// </summary>
    internal static string GetLanguageCode(SystemLanguage lang)
    {
        switch (lang)
        {
            case SystemLanguage.Afrikaans: return "af";
            case SystemLanguage.Arabic: return "ar";
            case SystemLanguage.Basque: return "eu";
            case SystemLanguage.Belarusian: return "be";
            case SystemLanguage.Bulgarian: return "bg";
            case SystemLanguage.Catalan: return "ca";
            case SystemLanguage.Chinese: return "zh";
            case SystemLanguage.ChineseSimplified: return "zh-Hans";
            case SystemLanguage.ChineseTraditional: return "zh-Hant";
            case SystemLanguage.Czech: return "cs";
            case SystemLanguage.Danish: return "da";
            case SystemLanguage.Dutch: return "nl";
            case SystemLanguage.English: return "en";
            case SystemLanguage.Estonian: return "et";
            case SystemLanguage.Faroese: return "fo";
            case SystemLanguage.Finnish: return "fi";
            case SystemLanguage.French: return "fr";
            case SystemLanguage.German: return "de";
            case SystemLanguage.Greek: return "el";
            case SystemLanguage.Hebrew: return "he";
            case SystemLanguage.Hungarian: return "hu";
            case SystemLanguage.Icelandic: return "is";
            case SystemLanguage.Indonesian: return "id";
            case SystemLanguage.Italian: return "it";
            case SystemLanguage.Japanese: return "ja";
            case SystemLanguage.Korean: return "ko";
            case SystemLanguage.Latvian: return "lv";
            case SystemLanguage.Lithuanian: return "lt";
            case SystemLanguage.Norwegian: return "no";
            case SystemLanguage.Polish: return "pl";
            case SystemLanguage.Portuguese: return "pt";
            case SystemLanguage.Romanian: return "ro";
            case SystemLanguage.Russian: return "ru";
            case SystemLanguage.SerboCroatian: return "sh";
            case SystemLanguage.Slovak: return "sk";
            case SystemLanguage.Slovenian: return "sl";
            case SystemLanguage.Spanish: return "es";
            case SystemLanguage.Swedish: return "sv";
            case SystemLanguage.Thai: return "th";
            case SystemLanguage.Turkish: return "tr";
            case SystemLanguage.Ukrainian: return "uk";
            case SystemLanguage.Vietnamese: return "vi";
            default: return null;
        }
    }

    /// <summary>
    /// These static caches are shared by HasRenderPipeline and IsUniversalPipeline, and whichever
    /// runs first performs the one-time reflection lookup.
    /// </summary>
    static bool _isURPchecked = false;
    static PropertyInfo _propCurrentRenderPipeline = null;

    static bool _isURPenabled = false;
    static object _cachedRenderPipelineValue = null;

    /// <summary>
    /// Indicates if a scriptable render pipeline is currently active.
    /// </summary>
    public static bool HasRenderPipeline()
    {
        if (!_isURPchecked)
        {
            // The property is found by name through reflection, so if GraphicsSettings has no such
            // property both checks simply return false.
            foreach (PropertyInfo p in typeof(GraphicsSettings).GetProperties())
            {
                if (p.Name == "currentRenderPipeline")
                {
                    _propCurrentRenderPipeline = p;
                    break;
                }
            }
            _isURPchecked = true;
        }
        // The property value is read on every call, so switching pipelines at runtime is reflected
        // immediately.
        return (_propCurrentRenderPipeline != null && _propCurrentRenderPipeline.GetValue(null, null) != null);
    }

    /// <summary>
    /// Indicates if the active render pipeline is URP (Universal Render Pipeline).
    /// </summary>
    public static bool IsUniversalPipeline()
    {
        if (!_isURPchecked)
        {
            foreach (PropertyInfo p in typeof(GraphicsSettings).GetProperties())
            {
                if (p.Name == "currentRenderPipeline")
                {
                    _propCurrentRenderPipeline = p;
                    break;
                }
            }
            _isURPchecked = true;
        }
        if (_propCurrentRenderPipeline != null)
        {
            object currentRenderPipelineValue = _propCurrentRenderPipeline.GetValue(null, null);
            // The pipeline name is checked again only when the pipeline object changes. Because
            // the cached value starts as null, a null pipeline on the first call returns the
            // initial false.
            if (currentRenderPipelineValue != _cachedRenderPipelineValue)
            {
                _cachedRenderPipelineValue = currentRenderPipelineValue;
                string pipelineName = _cachedRenderPipelineValue != null ? _cachedRenderPipelineValue.ToString() : null;
                if (pipelineName == null)
                {
                    pipelineName = "";
                }
                // Detection relies on the asset's ToString text containing
                // "UniversalRenderPipelineAsset"; a null pipeline becomes "" and so counts as not
                // URP.
                _isURPenabled = pipelineName.Contains("UniversalRenderPipelineAsset");
            }
            return _isURPenabled;
        }
        return false;
    }
}
}
