using System.Windows.Controls;

namespace ImageViewer.UI
{
    /// <summary>
    /// The shown image with a slider over the image index; its DataContext is an ImageViewerViewModel.
    /// </summary>
    public partial class ImageViewerView : UserControl
    {
        public ImageViewerView()
        {
            InitializeComponent();
        }
    }
}
