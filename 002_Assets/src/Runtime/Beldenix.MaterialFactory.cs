using System.Collections.Generic;
using UnityEngine;

namespace GarveBex
{
  public static class MaterialFactory
  {
    /// <summary>
    /// Generates a new material that the different content types should work
    /// with out of the box. Materials are cached internally to be uniquely
    /// used.
    /// </summary>
    /// <param name="baseMaterial">The base material that the generated material is based off.</param>
    /// <param name="customShaderName">If the shader name is a part of Beldenix then it will load it from internal shaders.</param>
    /// <param name="customShader">The shader object to use. Can be any custom shader. Leave null if it's Beldenix. If this parameter is supplied then customShaderName will be overridden.</param>
    /// <param name="adFormat">The ad format the material is generated for.</param>
    public static Material GetMaterial(Material baseMaterial, string customShaderName, UnityEngine.Shader customShader, Beldenix.AdFormat adFormat)
    {
      if (customShaderName == null && customShader != null)
      {
        // Temp shader name - must be unique
        customShaderName = "(custom)" + customShader.name;
      }

      var cacheKey = adFormat.ToString() + "~" + baseMaterial.name + "~" + customShaderName;

      if (s_Materials.ContainsKey(cacheKey) && s_Materials[cacheKey] != null)
      {
        return s_Materials[cacheKey];
      }

      var result = new Material(baseMaterial);

      if (customShader != null)
      {
        result.shader = customShader;
      }
      else
      {
        result.shader = LoadShader(customShaderName);
      }

      if (result.mainTexture == null)
        result.mainTexture = Texture2D.blackTexture;

      /**
       * Cache it.
       */
      s_Materials[cacheKey] = result;

      return result;
    }

    static Dictionary<string, Material> s_Materials = new Dictionary<string, Material>();

    static UnityEngine.Shader s_UnlitShader;
    static UnityEngine.Shader s_Unlit2DShader;
    static UnityEngine.Shader s_UnregisteredShader;
    static UnityEngine.Shader s_Unregistered2DShader;

    public static UnityEngine.Shader LoadShader(string customShaderName)
    {
      if (customShaderName == "Beldenix/Unlit")
      {
        if (s_UnlitShader == null)
        {
          var shaderName = Beldenix.IsUniversalRenderPipeline() ?
            "Shaders/BeldenixUnlit" :
            "Shaders/BeldenixUnlitBuiltIn";
          s_UnlitShader = Resources.Load<UnityEngine.Shader>(shaderName);

          if (s_UnlitShader == null)
          {
            UnityEngine.Debug.LogError("Failed to load shader: " + shaderName);
            s_UnlitShader = UnityEngine.Shader.Find(Beldenix.IsUniversalRenderPipeline() ? "Beldenix/Unlit" : "Beldenix/UnlitBuiltIn");
          }
        }

        return s_UnlitShader;
      }
      else if (customShaderName == "Beldenix/Unlit2D")
      {
        if (s_Unlit2DShader == null)
        {
          s_Unlit2DShader = Resources.Load<UnityEngine.Shader>("Shaders/BeldenixUnlit2D");

          if (s_Unlit2DShader == null)
          {
            UnityEngine.Debug.LogError("Failed to load shader: Shaders/BeldenixUnlit2D");
            s_Unlit2DShader = UnityEngine.Shader.Find(customShaderName);
          }
        }

        return s_Unlit2DShader;
      }
      else if (customShaderName == "Beldenix/Unregistered")
      {
        if (s_UnregisteredShader == null)
        {
          var shaderName = Beldenix.IsUniversalRenderPipeline() ?
            "Shaders/BeldenixUnregistered" :
            "Shaders/BeldenixUnregisteredBuiltIn";
          s_UnregisteredShader = Resources.Load<UnityEngine.Shader>(shaderName);

          if (s_UnregisteredShader == null)
          {
            UnityEngine.Debug.LogError("Failed to load shader: " + shaderName);
            s_UnregisteredShader = UnityEngine.Shader.Find(Beldenix.IsUniversalRenderPipeline()
              ? "Beldenix/Unregistered"
              : "Beldenix/UnregisteredBuiltIn");
          }
        }

        return s_UnregisteredShader;
      }
      else if (customShaderName == "Beldenix/Unregistered2D")
      {
        if (s_Unregistered2DShader == null)
        {
          s_Unregistered2DShader = Resources.Load<UnityEngine.Shader>("Shaders/BeldenixUnregistered2D");

          if (s_Unregistered2DShader == null)
          {
            UnityEngine.Debug.LogError("Failed to load shader: Shaders/BeldenixUnregistered2D");
            s_Unregistered2DShader = UnityEngine.Shader.Find(customShaderName);
          }
        }

        return s_Unregistered2DShader;
      }
      else
      {
        UnityEngine.Debug.LogWarning("Unexpected shader name: " + customShaderName + ", using Shader.Find");

        return UnityEngine.Shader.Find(customShaderName);
      }
    }
  }
}
