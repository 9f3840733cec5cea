/*
 * Shows an image viewer whose image source and window title follow the experiment directory the
 * user picks. The open-experiment command asks the prompt service for a directory, starting from
 * the last one accepted. It then asks the reader utilities for a matching image reader. On success
 * it initializes that reader, hands it to the image viewer model and renames the title after the
 * directory. If no reader fits, the collected errors are shown, and the viewer keeps its previous
 * provider and title.
 */
using System.IO;
using System.Linq;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageViewer.UI;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace PostProcessing.UI
{
    public class PostProcessingViewModel : BaseViewModel
    {
        #region Private Fields
        private readonly AppServices _services;
        /// <summary>
        /// Set after any non-null selection, even one that no reader accepts, so the next prompt
        /// opens there.
        /// </summary>
        private string _lastSelectedDirectory;
        private string _title = "Image Viewer";
        #endregion

        #region Constructors
        public PostProcessingViewModel(AppServices services)
        {
            _services = services;

            ImageViewer = new ImageViewerViewModel(new ImageViewer.Models.ImageViewer());

            OpenExperimentCommand = new ViewModelCommand(OpenExperiment);
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Description available for MainWindow
        /// </summary>
        public string Title
        {
            get { return _title; }
            set { SetProperty(nameof(Title), ref _title, value); }
        }
        public ImageViewerViewModel ImageViewer { get; }

        public ViewModelCommand OpenExperimentCommand { get; }
        #endregion

        #region Methods
        public void Update()
        {
            ImageViewer.Update();
        }

        private void OpenExperiment()
        {
            // A null result leaves all state unchanged, including the remembered directory.
            var selectedDirectory = _services.PromptService.RequestDirectory("Please select the experiment directory.", _lastSelectedDirectory);

            if (selectedDirectory == null)
                return;

            _lastSelectedDirectory = selectedDirectory;

            var errors = ImageReaderUtils.FindReaderFor(selectedDirectory, out var imageReader);

            // A non-null error list means no reader fits; each entry is formatted as "reader name:
            // reason" on its own line.
            if (errors != null)
            {
                var errorMessage = errors.Aggregate(string.Empty, (current, error) => current + error.ReaderName + ": " + error.Reason + "\n");
                _services.PromptService.ShowError("No image reader found for the selected experiment directory.\n\n" + errorMessage);
                return;
            }

            // The reader is initialized on the selected directory before it becomes the viewer's
            // provider.
            imageReader.InitializeReading(selectedDirectory, true);
            ImageViewer.Model.ImageProvider = imageReader;

            // Takes the last path segment, so a directory ending in "run7" gives the title "Image
            // Viewer - run7".
            var experimentName = Path.GetFileName(selectedDirectory);

            Title = "Image Viewer - " + experimentName;
        }
        #endregion

    }
}
