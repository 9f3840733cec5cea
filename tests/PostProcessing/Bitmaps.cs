namespace Tests.PostProcessing;

/// <summary>
/// Writes small one-colour 24-bit BMP files for the image reader to decode.
/// </summary>
internal static class Bitmaps
{
    /// <summary>
    /// Returns the pixels as the reader decodes them: red, green, blue per pixel.
    /// </summary>
    public static byte[] Write(string path, int width, int height, byte red, byte green, byte blue)
    {
        var rowSize = (width * 3 + 3) & ~3;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("BM"u8);
        writer.Write(54 + rowSize * height);
        writer.Write(0);
        writer.Write(54);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((short)1);
        writer.Write((short)24);
        writer.Write(0);
        writer.Write(rowSize * height);
        writer.Write(2835);
        writer.Write(2835);
        writer.Write(0);
        writer.Write(0);
        for (var row = 0; row < height; row++)
        {
            for (var column = 0; column < width; column++)
            {
                writer.Write([blue, green, red]);
            }

            writer.Write(new byte[rowSize - width * 3]);
        }

        return Enumerable.Repeat(new[] { red, green, blue }, width * height).SelectMany(pixel => pixel).ToArray();
    }
}
