/*
 * Finds the image files of a directory by extension and sorts them by full path, ignoring case. On
 * request it decodes one of them into packed RGB bytes with StbImageSharp. CheckDirectory and
 * InitializeReading share the same search. The list starts empty, so InitializeReading must run
 * before ImageCount or GetImage give anything useful.
 */
using StbImageSharp;

namespace ImageIO.Services.ImageProviders.ImageReaders
{
    /// <summary>
    /// Reads the PNG, JPEG and BMP files of a directory in name order.
    /// </summary>
    public class ImageFileReader : IImageReader
    {
        private static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp"];

        /// <summary>
        /// InitializeReading replaces this list. Until then ImageCount is 0 and GetImage throws for
        /// any index.
        /// </summary>
        private List<string> _files = [];

        public string Name => "Image files";

        public int ImageCount => _files.Count;

        public string CheckDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return "The directory does not exist.";
            }

            // This search always includes subfolders, so a directory whose images sit only in a
            // subfolder is accepted even when it is later read with includeSubdirectories false.
            return FindImageFiles(directory, true).Count == 0 ? "The directory holds no PNG, JPEG or BMP files." : null;
        }

        public void InitializeReading(string directory, bool includeSubdirectories)
        {
            _files = FindImageFiles(directory, includeSubdirectories);
        }

        public ImageData GetImage(int index)
        {
            // Each call reads and decodes the file again, with no caching. RedGreenBlue asks for
            // three bytes per pixel, whatever the file stores.
            var image = ImageResult.FromMemory(File.ReadAllBytes(_files[index]), ColorComponents.RedGreenBlue);
            return new ImageData(image.Width, image.Height, image.Data);
        }

        private static List<string> FindImageFiles(string directory, bool includeSubdirectories)
        {
            var searchOption = includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // Full paths are sorted without regard to case, so directory\A.BMP comes before
            // directory\b.bmp, and both come before directory\sub\0.bmp.
            return Directory.EnumerateFiles(directory, "*", searchOption)
                .Where(file => Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
