/*
 * Tests the image file reader's extension filter, name order and subfolder switch, and how
 * ImageReaderUtils reports whether a directory fits.
 */
using ImageIO.Services.ImageProviders.ImageReaders;

namespace Tests.PostProcessing;

public class ImageFileReaderTests
{
    [Fact]
    public void ImagesAreReadInNameOrder_AndSubfoldersOnlyWhenAsked()
    {
        var directory = TestEnvironment.NewDirectory();
        var blue = Bitmaps.Write(Path.Combine(directory, "b.bmp"), 1, 1, 0, 0, 255);
        // The upper-case name and extension show that both the filter and the sort ignore case:
        // A.BMP is read and comes before b.bmp.
        var red = Bitmaps.Write(Path.Combine(directory, "A.BMP"), 1, 1, 255, 0, 0);
        // A .txt extension is not in the list, so this file is skipped.
        File.WriteAllText(Path.Combine(directory, "c.txt"), "not an image");
        Directory.CreateDirectory(Path.Combine(directory, "sub"));
        var green = Bitmaps.Write(Path.Combine(directory, "sub", "0.bmp"), 1, 1, 0, 255, 0);
        var reader = new ImageFileReader();

        reader.InitializeReading(directory, false);
        // Each one-pixel bitmap has its own colour, so comparing pixels identifies which file was
        // read at each index.
        Assert.Equal([red, blue], Enumerable.Range(0, reader.ImageCount).Select(i => reader.GetImage(i).Pixels));

        reader.InitializeReading(directory, true);
        // The subfolder's file comes last because its full path sorts after those of the top-level
        // files.
        Assert.Equal([red, blue, green], Enumerable.Range(0, reader.ImageCount).Select(i => reader.GetImage(i).Pixels));
    }

    [Fact]
    public void OnlyADirectoryWithImagesFitsTheReader()
    {
        var directory = TestEnvironment.NewDirectory();
        Assert.Equal([("Image files", "The directory holds no PNG, JPEG or BMP files.")], ImageReaderUtils.FindReaderFor(directory, out var reader));
        Assert.Null(reader);

        Assert.Equal("The directory does not exist.", Assert.Single(ImageReaderUtils.FindReaderFor(Path.Combine(directory, "none"), out _)).Reason);

        // The only image sits in a subfolder. CheckDirectory searches subfolders, so the directory
        // still fits.
        Directory.CreateDirectory(Path.Combine(directory, "day1"));
        Bitmaps.Write(Path.Combine(directory, "day1", "0.bmp"), 1, 1, 0, 0, 0);
        Assert.Null(ImageReaderUtils.FindReaderFor(directory, out reader));
        Assert.IsType<ImageFileReader>(reader);
    }
}
