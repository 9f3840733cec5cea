/*
 * Hosts the post-processing view model in a WPF window through a ViewModel dependency property.
 * The constructor sets that property before InitializeComponent, so the value is already in place
 * when the markup's elements are built.
 */
using System.Windows;

namespace PostProcessing.UI
{
    /// <summary>
    /// Interaction logic for PostProcessingWindow.xaml
    /// </summary>
    public partial class PostProcessingWindow : Window
    {
        #region Public DependencyProperties
        /// <summary>
        /// Registered without metadata, so the default is null and there is no change callback.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register("ViewModel", typeof(PostProcessingViewModel),
                typeof(PostProcessingWindow));
        #endregion

        #region Constructors
        public PostProcessingWindow(PostProcessingViewModel viewModel)
        {
            ViewModel = viewModel;

            InitializeComponent();
        }
        #endregion

        #region Public Function
        /// <summary>
        ///     View model shown by this window
        /// </summary>
        public PostProcessingViewModel ViewModel
        {
            // Only the property system stores this value, so setting the dependency property
            // directly is also seen through this wrapper.
            get { return (PostProcessingViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        #endregion
    }
}
