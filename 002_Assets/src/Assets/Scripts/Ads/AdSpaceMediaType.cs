/// <summary>
/// Media kinds an ad space can show; None is the zero default.
/// </summary>
public enum AdSpaceMediaType
{
    None,
    Image,
    Video,
}
