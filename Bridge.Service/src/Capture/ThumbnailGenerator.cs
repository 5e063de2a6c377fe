/*
 * Builds a small JPEG preview of a screenshot. GenerateAsync opens the file through
 * LoadImageWithRetryAsync, which retries while the file is still locked. CalculateDimensions then
 * picks a size that fits within 400x300, and the image is resized in place. Finally it is encoded
 * into memory and returned as a ThumbnailResult. Any exception, including one from the last load
 * attempt, is logged and turns into a null result.
 */
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Bridge.Service.Capture;

/// <summary>
/// Generates small JPEG thumbnails from full-size screenshots.
/// </summary>
public sealed class ThumbnailGenerator
{
    private readonly ILogger<ThumbnailGenerator> _logger;
    private const int MaxWidth = 400;
    private const int MaxHeight = 300;
    private const int JpegQuality = 75;

    public ThumbnailGenerator(ILogger<ThumbnailGenerator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Creates a thumbnail from the source image, preserving aspect ratio.
    /// Returns null if the image cannot be loaded after retry.
    /// </summary>
    public async Task<ThumbnailResult?> GenerateAsync(string filePath, CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug("Generating thumbnail for {FilePath}", filePath);

            using var image = await LoadImageWithRetryAsync(filePath, ct);
            if (image == null)
            {
                _logger.LogWarning("Thumbnail load gave up for {FilePath} — file remained locked", filePath);
                return null;
            }

            var (targetWidth, targetHeight) = CalculateDimensions(image.Width, image.Height);

            // ResizeMode.Max keeps the aspect ratio and fits the image inside the computed box.
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new SixLabors.ImageSharp.Size(targetWidth, targetHeight),
                Mode = ResizeMode.Max
            }));

            using var ms = new MemoryStream();
            var encoder = new JpegEncoder { Quality = JpegQuality };
            await image.SaveAsync(ms, encoder, ct);
            var data = ms.ToArray();

            _logger.LogDebug("Generated thumbnail: {Width}x{Height}, size={Size} bytes",
                targetWidth, targetHeight, data.Length);

            // Width and Height are read after Mutate, so they report the resized dimensions, not
            // the source's.
            return new ThumbnailResult
            {
                Data = data,
                MimeType = "image/jpeg",
                Width = image.Width,
                Height = image.Height
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate thumbnail for {FilePath}", filePath);
            return null;
        }
    }

    private static async Task<Image?> LoadImageWithRetryAsync(string filePath, CancellationToken ct)
    {
        const int maxAttempts = 6;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the open succeed while another process still
                // holds the file for writing.
                await using var fs = new FileStream(
                    filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 4096, useAsync: true);
                return await Image.LoadAsync(fs, ct);
            }
            catch (IOException) when (attempt < maxAttempts - 1)
            {
                // Back-off grows linearly: 300, 600, 900, 1200 and 1500 ms, about 4.5 s in total
                // before the final attempt.
                await Task.Delay(TimeSpan.FromMilliseconds(300 * (attempt + 1)), ct);
            }
        }
        return null;
    }

    private static (int width, int height) CalculateDimensions(int sourceWidth, int sourceHeight)
    {
        var widthRatio = (double)MaxWidth / sourceWidth;
        var heightRatio = (double)MaxHeight / sourceHeight;
        // For 1920x1080, widthRatio is 0.2083 and heightRatio is 0.2778, so scale is 0.2083 and
        // the result is 400x225.
        var scale = Math.Min(widthRatio, heightRatio);

        // A scale of 1 or more means the source already fits, so it is never enlarged.
        if (scale >= 1)
            return (sourceWidth, sourceHeight);

        return ((int)(sourceWidth * scale), (int)(sourceHeight * scale));
    }
}

public class ThumbnailResult
{
    public required byte[] Data { get; init; }
    public required string MimeType { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
}
