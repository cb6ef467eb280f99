/// <summary>
/// Ways a texture fits an ad space; Stretch is the zero default.
/// </summary>
public enum AdSpaceTextureFit
{
    Stretch,
    CropToFill,
    Manual,
}
