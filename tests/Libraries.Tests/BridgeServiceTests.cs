/*
 * Checks two bridge service parts. The thumbnail generator turns a PNG into a smaller JPEG that
 * keeps its aspect ratio. The watch-path store writes a cleaned list to a fixed shared folder and
 * reads it back.
 */
using Bridge.Service.Capture;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Libraries.Tests;

public class BridgeServiceTests
{
    [Fact]
    public async Task ThumbnailFitsInsideBoundsAsJpeg()
    {
        var png = Path.Combine(Directory.CreateTempSubdirectory("thumb-").FullName, "shot.png");
        try
        {
            using (var image = new Image<Rgba32>(1600, 800, Color.CornflowerBlue))
                await image.SaveAsPngAsync(png);

            // A 1600 by 800 source shrinks by a factor of four to 400 by 200, keeping its 2:1
            // shape.
            var thumb = await new ThumbnailGenerator(NullLogger<ThumbnailGenerator>.Instance).GenerateAsync(png);

            Assert.NotNull(thumb);
            Assert.Equal(("image/jpeg", 400, 200), (thumb.MimeType, thumb.Width, thumb.Height));
            // The bytes are decoded again, so the real JPEG size is checked and not just the
            // reported one.
            var info = Image.Identify(thumb.Data);
            Assert.Equal((400, 200), (info.Width, info.Height));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(png)!, recursive: true);
        }
    }

    [Fact]
    public void WatchPathStoreSavesAndLoadsItsList()
    {
        // The store's folder is fixed under the common application data folder; whatever was
        // there before is put back afterwards.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MidaRel");
        var file = Path.Combine(root, "Bridge", "watch-paths.json");
        var rootExisted = Directory.Exists(root);
        var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            var store = new WatchPathStore(NullLogger<WatchPathStore>.Instance);
            // Paths are trimmed, empty entries dropped, and a case-only duplicate dropped, keeping
            // the first spelling.
            store.Save([" /shots/a ", "/SHOTS/A", "", "/shots/b"]);
            // A new instance loads from disk, proving the list was persisted and not just held in
            // memory.
            Assert.Equal(["/shots/a", "/shots/b"], new WatchPathStore(NullLogger<WatchPathStore>.Instance).Load());

            File.WriteAllText(file, "not json");
            // An unparseable file loads as an empty list instead of throwing.
            Assert.Empty(store.Load());
        }
        finally
        {
            // Restores the earlier file, or removes only what this test created.
            if (before is not null) File.WriteAllBytes(file, before);
            else if (!rootExisted) Directory.Delete(root, recursive: true);
            else File.Delete(file);
        }
    }
}
