using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TechKit.App.EvidenceReview;

/// <summary>
/// An image attached to a follow-up question: the bytes and media type that are sent, and a
/// preview for the follow-up thumbnail.
/// </summary>
internal sealed class EvidenceScreenshot(byte[] data, string mediaType)
{
    private ImageSource? preview;

    public byte[] Data { get; } = data;
    public string MediaType { get; } = mediaType;

    /// <summary>
    /// Decoded on first use, so the image is only read when the view shows it.
    /// </summary>
    public ImageSource Preview => preview ??= LoadPreview();

    /// <summary>
    /// A pasted image, sent as PNG.
    /// </summary>
    public static EvidenceScreenshot FromBitmap(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return new EvidenceScreenshot(stream.ToArray(), "image/png");
    }

    /// <summary>
    /// An attached image file. Only the formats both providers accept are taken.
    /// </summary>
    public static EvidenceScreenshot FromFile(string path)
    {
        var mediaType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => throw new InvalidOperationException("Attach a PNG, JPEG, GIF or WebP image.")
        };
        return new EvidenceScreenshot(File.ReadAllBytes(path), mediaType);
    }

    private ImageSource LoadPreview()
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(Data);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
