using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;

namespace ImageViewer.Models
{
    /// <summary>
    /// The images to look through and the index of the one shown.
    /// </summary>
    public class ImageViewer : ModifiableObject
    {
        private IImageProvider _imageProvider;
        private int _imageIndex;

        /// <summary>
        /// Setting a provider shows its first image.
        /// </summary>
        public IImageProvider ImageProvider
        {
            get => GetProperty(ref _imageProvider);
            set
            {
                lock (ObjectLock)
                {
                    SetProperty(ref _imageProvider, value);
                    SetProperty(ref _imageIndex, 0);
                }
            }
        }

        public int ImageIndex
        {
            get => GetProperty(ref _imageIndex);
            set => SetProperty(ref _imageIndex, value);
        }
    }
}
