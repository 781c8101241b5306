namespace TwinCAT.Ads.Vision;

/// <summary>
/// The format in which an image is read from a vision image symbol.
/// </summary>
public enum ImageFormat
{
    /// <summary>Windows bitmap.</summary>
    Bmp,
    /// <summary>Tagged image file format.</summary>
    Tiff,
}
