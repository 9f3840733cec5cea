/*
 * Drives the post-processing view model's open-experiment command end to end. A scripted prompt
 * service replaces the dialogs, while real file-based services read BMP files from a new directory
 * named Experiment 7. The tests check the window title, the image and index shown, how often the
 * image viewer announces changes, and the errors reported. xUnit creates an instance per test, so
 * services and the experiment directory are new for each test, and Dispose releases the
 * orchestrator and memory manager afterwards.
 */
using PostProcessing.UI;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Services.TaskOrchestrator;

namespace Tests.PostProcessing;

public sealed class OpenExperimentTests : IDisposable
{
    /// <summary>
    /// Stands in for the user: answers the directory prompt with the given directory.
    /// </summary>
    private sealed class UserAnswers : IPromptService
    {
        /// <summary>
        /// RequestDirectory returns this as is, and null stands for a cancelled prompt.
        /// </summary>
        public string? Directory { get; set; }
        /// <summary>
        /// Records the selectedPath of each prompt, showing which directory the command offered.
        /// </summary>
        public List<string?> OfferedPaths { get; } = [];
        public List<string> Errors { get; } = [];

        public void ShowInfo(string message) { }
        public void ShowWarning(string message) { }
        public void ShowError(string message) => Errors.Add(message);
        /// <summary>
        /// Answers no to every question.
        /// </summary>
        public bool AskYesNoQuestion(string question) => false;

        public string RequestDirectory(string description, string? selectedPath = null)
        {
            OfferedPaths.Add(selectedPath);
            return Directory!;
        }

        public string[] RequestDirectories(string description, string? selectedPath = null) => [];
    }

    private readonly UserAnswers _user = new();
    private readonly MemoryManager _memoryManager;
    private readonly TaskOrchestrator _taskOrchestrator;
    private readonly PostProcessingViewModel _viewModel;
    private readonly string _experiment = Path.Combine(TestEnvironment.NewDirectory(), "Experiment 7");

    public OpenExperimentTests()
    {
        var logManager = new NLogManager(TestEnvironment.NewDirectory());
        _memoryManager = new MemoryManager(logManager, 1L << 30);
        _taskOrchestrator = new TaskOrchestrator(_memoryManager);
        // The view model receives the scripted prompt service, so every directory prompt and error
        // it raises goes through _user.
        _viewModel = new PostProcessingViewModel(new AppServices(new PathManager("Image Viewer", new Version(1, 0, 0)),
            new FileSettingsManager(), _user, logManager, new SimplePermissionManager(false), _memoryManager, _taskOrchestrator));
        Directory.CreateDirectory(_experiment);
    }

    public void Dispose()
    {
        // Disposal runs in reverse order of creation: the orchestrator before the memory manager
        // it was built on.
        _taskOrchestrator.Dispose();
        _memoryManager.Dispose();
    }

    [Fact]
    public void OpeningTwoImagesShowsTheFirstAndTheIndexMovesToTheSecond()
    {
        // a.bmp sorts first and becomes image 0. The two sizes, 2x2 and 3x1, let the second image
        // be told apart by its size as well as its colour.
        var first = Bitmaps.Write(Path.Combine(_experiment, "a.bmp"), 2, 2, 255, 0, 0);
        var second = Bitmaps.Write(Path.Combine(_experiment, "b.bmp"), 3, 1, 0, 0, 255);
        _user.Directory = _experiment;
        var announced = 0;
        // Counts PropertyChanged events of any name raised by the image viewer view model.
        _viewModel.ImageViewer.PropertyChanged += (_, _) => announced++;

        _viewModel.OpenExperimentCommand.Execute(null);
        // The image viewer view model announces model changes in Update, so Update runs before the
        // announcement count is checked.
        _viewModel.Update();

        Assert.Equal("Image Viewer - Experiment 7", _viewModel.Title);
        Assert.Equal(1, announced);
        Assert.Equal(2, _viewModel.ImageViewer.ImageCount);
        Assert.Equal(0, _viewModel.ImageViewer.ImageIndex);
        Assert.Equal(first, _viewModel.ImageViewer.Image.Pixels);

        // The setter only writes the model's index. The announcement comes from the following
        // Update and brings the count to 2.
        _viewModel.ImageViewer.ImageIndex = 1;
        _viewModel.Update();

        Assert.Equal(2, announced);
        Assert.Equal((3, 1), (_viewModel.ImageViewer.Image.Width, _viewModel.ImageViewer.Image.Height));
        Assert.Equal(second, _viewModel.ImageViewer.Image.Pixels);
        Assert.Empty(_user.Errors);
    }

    [Fact]
    public void DirectoryWithoutImagesShowsOneErrorWithTheReadersReason()
    {
        // The directory exists but holds only a text file, so the image file reader rejects it and
        // gives its reason.
        File.WriteAllText(Path.Combine(_experiment, "notes.txt"), "no images");
        _user.Directory = _experiment;

        _viewModel.OpenExperimentCommand.Execute(null);

        var error = Assert.Single(_user.Errors);
        // The message is expected to join the reader's name and its reason with a colon.
        Assert.Contains("Image files: The directory holds no PNG, JPEG or BMP files.", error);
        Assert.Equal("Image Viewer", _viewModel.Title);
        // A failed open leaves the model without a provider.
        Assert.Null(_viewModel.ImageViewer.Model.ImageProvider);
    }

    [Fact]
    public void CancelledPromptChangesNothing()
    {
        // A first successful open sets the title and provider that the cancelled second open must
        // leave as they are.
        Bitmaps.Write(Path.Combine(_experiment, "a.bmp"), 1, 1, 1, 2, 3);
        _user.Directory = _experiment;
        _viewModel.OpenExperimentCommand.Execute(null);
        var reader = _viewModel.ImageViewer.Model.ImageProvider;

        // A null answer makes the next prompt count as cancelled.
        _user.Directory = null;
        _viewModel.OpenExperimentCommand.Execute(null);

        // The first prompt offers no path, and the second offers the directory opened before.
        Assert.Equal([null, _experiment], _user.OfferedPaths);
        Assert.Equal("Image Viewer - Experiment 7", _viewModel.Title);
        Assert.Same(reader, _viewModel.ImageViewer.Model.ImageProvider);
        Assert.Empty(_user.Errors);
    }
}
