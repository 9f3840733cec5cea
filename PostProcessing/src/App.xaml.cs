/*
 * Starts the WPF application and ties its services, main window and update loop together. On
 * startup it names the main thread, fixes the culture to en-US, hooks unhandled exceptions,
 * requires EULA acceptance and converts the settings folder. It then builds the shared services,
 * the view model and the window. A timer drives the view model's Update while the window is open.
 * Every exit path goes through Stop, whose flag lets the window close without a second
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using PostProcessing.UI;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Services.TaskOrchestrator;
using SoftwareCommon.UI.EULAPopup;
using SoftwareCommon.Utilities;

namespace PostProcessing
{
    /// <inheritdoc />
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created once in the static constructor and shared by startup, the closing prompt and the
        /// exception handler.
        /// </summary>
        private static readonly SettingsConversionManager SettingsConversionManager;
        private static readonly FileSettingsManager SettingsManager;
        private static readonly IPromptService PromptService;

        /// <summary>
        /// At 25 ms the timer asks for up to 40 view model updates per second.
        /// </summary>
        private const int UIUpdateIntervalMS = 25;

        private IPermissionManager _permissionManager;
        private PostProcessingViewModel _postProcessingViewModel;
        private PostProcessingWindow _postProcessingWindow;
        private DispatcherTimer _updateTimer;
        /// <summary>
        /// Set at the start of Stop so that WindowOnClosing, raised by the window's Close, skips
        /// the confirmation prompt.
        /// </summary>
        private bool _isStopping;

        private const string ApplicationName = "Image Viewer";

        private static readonly string SettingsDirectory;


        static App()
        {
            // The list is empty, so the conversion manager is built with no converters.
            var settingsConverters = new List<ISettingsConverter>();
            SettingsConversionManager = new SettingsConversionManager(settingsConverters.AsReadOnly());

            SettingsManager = new FileSettingsManager();
            
            PromptService = new DialogPromptService(ApplicationName);
            
            // Settings live in a "Settings" folder beside the executable, not in a directory from
            // PathManager.
            SettingsDirectory = Path.Combine(Utils.GetExecutableDirectory(), "Settings");
        }

        /// <summary>
        /// Returns true at once if acceptance was stored earlier. Otherwise it shows a modal popup
        /// and returns false if the user declines. Acceptance is stored only when the user also
        /// ticks "do not show again".
        /// </summary>
        private bool CheckEULA()
        {
            if (EULAUtils.IsEULAAccepted())
            {
                return true;
            }
            
            var eulaPopup = new EULAPopup();
            eulaPopup.ShowDialog();
            
            if (!eulaPopup.HasAccepted)
            {
                return false;
            }

            if (eulaPopup.DoNotShowAgain)
            {
                EULAUtils.RememberEULAAccepted();
            }

            return true;
        }

        private void LoadPermissions()
        {
          _permissionManager = new SimplePermissionManager(false);
        }

        private void StartUpdateUITimer()
        {
            // Background priority lets input and rendering run before each tick's update.
            _updateTimer = new DispatcherTimer(DispatcherPriority.Background);
            _updateTimer.Tick += UpdateTimerOnTick;
            _updateTimer.Interval = TimeSpan.FromMilliseconds(UIUpdateIntervalMS);
            _updateTimer.Start();
        }

        /// <summary>
        /// Shows the error and then shuts down; it is used when startup cannot continue.
        /// </summary>
        private void Crash(string error)
        {
            PromptService.ShowError(error);
            Stop();
        }

        /// <summary>
        /// The source is the window when called from its Closing handler; that window is already
        /// closing and is not closed again. Dispatcher.Invoke runs the body on the UI thread and
        /// waits, so Stop can be called from any thread.
        /// </summary>
        private void Stop(object source = null)
        {
            _isStopping = true;

            Dispatcher.Invoke(() =>
            {
                // Failures while stopping the timer or closing the window are swallowed so
                // Shutdown is still reached.
                try
                {
                    _updateTimer?.Stop();

                    if (source != _postProcessingWindow)
                    {
                        _postProcessingWindow?.Close();
                    }
                }
                catch
                {
                    // ignored
                }

                Shutdown();
            });
        }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            Thread.CurrentThread.Name = "Main";
            AppDomain.CurrentDomain.UnhandledException += AppDomainOnUnhandledException;
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

            // On decline Stop runs before the timer and window exist, and the null-conditional
            // calls in Stop cover that case.
            if (!CheckEULA())
            {
                Stop();
                return;
            }

            LoadPermissions();

            var pathManager = new PathManager(ApplicationName, Assembly.GetExecutingAssembly().GetName().Version);
            var logManager = new NLogManager(pathManager.AppLogsDirectory);

            // A non-empty result is an error message and aborts startup through Crash.
            var conversionError = SettingsConversionManager.Convert(SettingsDirectory, logManager);
            if (!string.IsNullOrEmpty(conversionError))
            {
                Crash(conversionError);
                return;
            }

            // The cache may use the memory the machine has.
            var memoryManager = new MemoryManager(logManager, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
            // The same memory manager instance is given to both AppServices and the
            // TaskOrchestrator.
            var appServices = new AppServices(pathManager, SettingsManager, PromptService, logManager, _permissionManager,
                memoryManager, new TaskOrchestrator(memoryManager));

            _postProcessingViewModel = new PostProcessingViewModel(appServices);
            
            _postProcessingWindow = new PostProcessingWindow(_postProcessingViewModel);
            // Subscribed before Show, so a user close of the window always passes through the
            // confirmation prompt.
            _postProcessingWindow.Closing += WindowOnClosing;
            
            StartUpdateUITimer();
            _postProcessingWindow.Show();
        }

        /// <summary>
        /// A close started by Stop passes straight through. A user close asks first, and answering
        /// no cancels it. Answering yes calls Stop with the window as source.
        /// </summary>
        private void WindowOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isStopping)
            {
                return;
            }

            if (!PromptService.AskYesNoQuestion("Do you want to close the application?"))
            {
                e.Cancel = true;
                return;
            }

            Stop(sender);
        }

        private void UpdateTimerOnTick(object sender, EventArgs e)
        {
            _postProcessingViewModel.Update();
        }

        /// <summary>
        /// Shows the error first, then records the exception in Log/Exceptions.log beside the
        /// executable. The directory is created before writing, and the text is written to a new
        /// file or appended to an existing one.
        /// </summary>
        private void AppDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PromptService.ShowError("An unexpected error occurred, application will be terminated.");
            var exception = (Exception) e.ExceptionObject;
            var fileName = Path.Combine(Utils.GetExecutableDirectory(), "Log", "Exceptions.log");

            // Each entry holds the local time (day.month.year with milliseconds), the message and
            // the full exception text.
            var text =  $"Time: {DateTime.Now:dd.MM.yyyy HH:mm:ss.fff}\r\n" +
                        $"Exception: {exception.Message}\r\n" +
                        $"Debug information:\r\n{exception}\r\n";

            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            if (!File.Exists(fileName))
            {
                File.WriteAllText(fileName, text);
                return;
            }
            
            File.AppendAllText(fileName, text);
        }
        
    }
}
