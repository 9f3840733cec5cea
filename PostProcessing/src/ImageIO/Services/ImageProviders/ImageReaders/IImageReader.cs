namespace ImageIO.Services.ImageProviders.ImageReaders
{
    /// <summary>
    /// An image provider that reads the images of an experiment directory.
    /// </summary>
    public interface IImageReader : IImageProvider
    {
        string Name { get; }

        /// <summary>
        /// Null when this reader can read the directory, otherwise the reason why not.
        /// </summary>
        string CheckDirectory(string directory);

        /// <summary>
        /// Prepares reading the directory's images, and those of its subfolders when asked.
        /// </summary>
        void InitializeReading(string directory, bool includeSubdirectories);
    }
}
