/*
 * Extension methods that let callers query a Beldenix.AdFormat value directly, each forwarding to
 * a matching static Beldenix helper, plus two loaders that fetch placement assets from Unity
 * Resources.
 */
using UnityEngine;

namespace GarveBex
{
  public static class AdFormatExtensions
  {
    public static bool IsBanner(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatIsBanner(adFormat);

    public static bool IsVideo(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatIsVideo(adFormat);

    public static bool IsAudio(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatIsAudio(adFormat);

    public static int Width(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatWidth(adFormat);

    public static int Height(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatHeight(adFormat);

    public static int CornerRadius(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatCornerRadius(adFormat);

    /// <summary>
    /// Multiplying by 1f forces float division, so a 300 by 250 format gives 1.2 instead of integer
    /// 1.
    /// </summary>
    public static float AspectRatio(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatWidth(adFormat) * 1f / Beldenix.AdFormatHeight(adFormat);

    public static bool IsValid(this Beldenix.AdFormat adFormat)
      => Beldenix.AdFormatIsValid(adFormat);

    /// <summary>
    /// The same material path is loaded for every format; Resources.Load returns null if the asset
    /// is absent.
    /// </summary>
    public static Material LoadPlacementMaterial(this Beldenix.AdFormat adFormat)
      => Resources.Load<Material>("Materials/Beldenix.Placement");

    /// <summary>
    /// The texture path ends with the enum member's name, so each format needs its own texture
    /// asset under that name.
    /// </summary>
    public static Texture2D LoadPlacementTexture(this Beldenix.AdFormat adFormat)
      => Resources.Load<Texture2D>("Textures/Beldenix.Placement." + adFormat.ToString());
  }
}
