using ImageIO.Services.ImageProviders;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI
{
    /// <summary>
    /// Shows one image of the model's provider at a time; Update announces the changes of the model.
    /// </summary>
    public class ImageViewerViewModel(Models.ImageViewer model) : BaseEditionViewModel<Models.ImageViewer>(model)
    {
        /// <summary>
        /// The shown image, decoded when read; null while there is no provider.
        /// </summary>
        public ImageData Image => Model.ImageProvider?.GetImage(Model.ImageIndex);

        public int ImageIndex
        {
            get => Model.ImageIndex;
            set => Model.ImageIndex = value;
        }

        public int ImageCount => Model.ImageProvider?.ImageCount ?? 0;

        public int LastImageIndex => Math.Max(ImageCount - 1, 0);
    }
}
