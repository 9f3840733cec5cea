namespace ImageIO.Services.ImageProviders
{
    /// <summary>
    /// Hands out the images of an experiment by index.
    /// </summary>
    public interface IImageProvider
    {
        int ImageCount { get; }

        ImageData GetImage(int index);
    }
}
