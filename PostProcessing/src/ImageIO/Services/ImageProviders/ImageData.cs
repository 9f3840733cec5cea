namespace ImageIO.Services.ImageProviders
{
    /// <summary>
    /// A decoded image: 8-bit red, green and blue per pixel, rows from the top, no padding.
    /// </summary>
    public record ImageData(int Width, int Height, byte[] Pixels);
}
