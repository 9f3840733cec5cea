using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SoftwareCommon.UI.EULAPopup;

/// <summary>
/// Shows the EULA document and asks the user to accept or decline it.
/// </summary>
public partial class EULAPopup : Window
{
    /// <summary>
    /// The EULA document beside the executable.
    /// </summary>
    public static readonly string EulaFilePath = Path.Combine(AppContext.BaseDirectory, "EULA.rtf");

    public EULAPopup()
    {
        InitializeComponent();
    }

    public bool HasAccepted { get; private set; }

    public bool DoNotShowAgain { get; set; }

    private void EulaTextBoxOnLoaded(object sender, RoutedEventArgs e)
    {
        var eulaTextBox = (RichTextBox)sender;
        using var fileStream = new FileStream(EulaFilePath, FileMode.Open, FileAccess.Read);
        new TextRange(eulaTextBox.Document.ContentStart, eulaTextBox.Document.ContentEnd).Load(fileStream, DataFormats.Rtf);
    }

    private void AcceptButtonOnClick(object sender, RoutedEventArgs e)
    {
        HasAccepted = true;
        Close();
    }

    private void DeclineButtonOnClick(object sender, RoutedEventArgs e)
    {
        HasAccepted = false;
        Close();
    }
}
