namespace GarveBex
{
  public static class FeatureFlags
  {
    public static bool EnableFeatureOne = true;
    public static bool EnableFeatureTwo = true;
    public static bool EnableFeatureThree = true;
    public static bool EnableFeatureFour = true;
    public static bool EnableFeatureFive = true;
    public static bool EnableFeatureSix = true;

    public static bool EnableFeatureSeven = false;

    public static bool EnableFeatureEight = false;

    public static float DefaultTimeout = 5f;

    public static bool EnableFeatureNine = false;

    public static bool EnableFeatureTen = true;
  }
}
