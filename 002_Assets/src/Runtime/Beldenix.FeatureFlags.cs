/*
 * Process-wide switches and one default timeout, kept as public static fields rather than
 * constants, so any code can read or change them at runtime and every reader sees the change.
 */
namespace GarveBex
{
  public static class FeatureFlags
  {
    public static bool EnableComputeBufferPooling = true;
    public static bool EnableNativeArrayReadback = true;
    public static bool EnablePointBufferReuse = true;
    public static bool EnableParallelVisibilityKernel = true;
    public static bool EnableFrustumCulling = true;
    public static bool EnableFeatureSix = true;

    public static bool EnableFeatureSeven = false;

    public static bool EnableRenderStatsLogger = false;

    public static float DefaultTimeout = 5f;

    public static bool EnableRenderABTester = false;

    public static bool EnableRestoreAtVisibilityCameraEnd = true;
  }
}
