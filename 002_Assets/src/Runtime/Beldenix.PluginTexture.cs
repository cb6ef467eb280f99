/*
 * Keeps a registry of textures keyed by native resource id, each filled by a native plugin
 * callback through a command buffer. CreateResource registers one texture per id, ReleaseResource
 * and Destroy free it, and Find looks it up. Each texture runs its update once on construction,
 * then reschedules itself through a timer at its rate until destroyed. The native callback pointer
 * is fetched once and shared by all textures.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace GarveBex
{
  internal class PluginTexture
  {
    private int resourceId;
    private Beldenix.ResourceKind kind;
    private Beldenix.TextureFormat format;
    private int width;
    private int height;
    private int updateRate;
    private Texture2D texture;
    private CommandBuffer updateCommand;
    private bool destroyed;

    [DllImport("beldenix.dll", EntryPoint = "CS_GarveBex_GetUpdateTextureCallback", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr CS_GarveBex_GetUpdateTextureCallback();

    public Texture2D Texture
    {
      get
      {
        return texture;
      }
    }

    public static void CreateResource(Beldenix.Events.ResourceTextureArgs args)
    {
      // Repeated create events for a registered id are ignored, so the first texture's size and
      // format stay in effect.
      if (s_Textures.ContainsKey(args.ResourceId))
      {
        return;
      }

      // Flags becomes the update rate in updates per second; zero or less means a single update.
      var pluginTexture = new PluginTexture(
        args.ResourceId,
        args.Kind,
        args.TextureFormat,
        args.Width,
        args.Height,
        args.Flags
      );

      s_Textures.Add(args.ResourceId, pluginTexture);
    }

    public static void ReleaseResource(Beldenix.Events.ResourceReleasedArgs args)
    {
      if (s_Textures != null && s_Textures.ContainsKey(args.ResourceId))
      {
        var pluginTexture = s_Textures[args.ResourceId];
        s_Textures.Remove(args.ResourceId);
        // The entry is already removed, so the removal inside Destroy finds nothing.
        pluginTexture.Destroy();
      }
    }

    public static PluginTexture Find(int resourceId)
    {
      if (s_Textures != null && s_Textures.ContainsKey(resourceId))
      {
        return s_Textures[resourceId];
      }

      return null;
    }

    private PluginTexture(
      int resourceId,
      Beldenix.ResourceKind kind,
      Beldenix.TextureFormat format,
      int width,
      int height,
      int updateRate)
    {
      this.resourceId = resourceId;
      this.kind = kind;
      this.format = format;
      this.width = width;
      this.height = height;
      this.updateRate = updateRate;

      texture = new Texture2D(
        width,
        height,
        SystemInfo.graphicsDeviceType == GraphicsDeviceType.Vulkan
          ? UnityEngine.TextureFormat.RGBA32
          : UnityEngine.TextureFormat.ARGB32,
        false
      );
      texture.wrapMode = TextureWrapMode.Clamp;

      if (s_UpdateCallback == IntPtr.Zero)
      {
        s_UpdateCallback = CS_GarveBex_GetUpdateTextureCallback();
      }

      updateCommand = new CommandBuffer();
      // The resource id is what the native callback receives, tying this texture to its native
      // resource.
      updateCommand.IssuePluginCustomTextureUpdateV2(s_UpdateCallback, texture, (uint)resourceId);

      IssueUpdate();
    }

    public void Destroy()
    {
      if (destroyed)
      {
        return;
      }

      // Set first so a pending timer call to IssueUpdate returns without running the freed buffer.
      destroyed = true;

      if (updateCommand != null)
      {
        updateCommand.Clear();
        updateCommand.Dispose();
        updateCommand = null;
      }

      if (texture != null)
      {
        UnityEngine.Object.Destroy(texture);
        texture = null;
      }

      s_Textures.Remove(resourceId);
    }

    private void IssueUpdate()
    {
      if (destroyed)
      {
        return;
      }

      Graphics.ExecuteCommandBuffer(updateCommand);

      if (updateRate > 0)
      {
        // A rate of 30 schedules the next update about 0.033 seconds later; each call schedules
        // one successor.
        Beldenix.Timer.Delay(1f / updateRate, IssueUpdate);
      }
    }

    private static Dictionary<int, PluginTexture> s_Textures = new Dictionary<int, PluginTexture>();
    private static IntPtr s_UpdateCallback = IntPtr.Zero;
  }
}
