/*
 * Code-behind for an About dialog that holds a software name and version in dependency properties,
 * opens the EULA file and the license folder with their shell handlers, and fills a rich text box
 * with NOTICE.rtf when that box loads. The Licenses folder and notice file are found under
 * AppContext.BaseDirectory, so they must sit beside the running application. Each handler throws a
 * plain Exception when its file or folder is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SoftwareCommon.UI.EULAPopup;

namespace SoftwareCommon.UI.AboutWindow;

public partial class AboutWindow : Window
{
    private static readonly string LicenseDirectoryPath = Path.Combine(AppContext.BaseDirectory, "Licenses");
    private static readonly string NoticeFilePath = Path.Combine(LicenseDirectoryPath, "NOTICE.rtf");
    
    /// <summary>
    /// Registered without default metadata, so the value reads null until a binding or setter
    /// supplies one; the CLR wrappers below only forward to GetValue and SetValue.
    /// </summary>
    public static readonly DependencyProperty SoftwareNameProperty =
        DependencyProperty.Register("SoftwareName", typeof(string), typeof(AboutWindow));

    public static readonly DependencyProperty SoftwareVersionProperty =
        DependencyProperty.Register("SoftwareVersion", typeof(Version), typeof(AboutWindow));

    public AboutWindow()
    {
        InitializeComponent();
    }

    public string SoftwareName
    {
        get => (string)GetValue(SoftwareNameProperty);
        set => SetValue(SoftwareNameProperty, value);
    }

    public Version SoftwareVersion
    {
        get => (Version)GetValue(SoftwareVersionProperty);
        set => SetValue(SoftwareVersionProperty, value);
    }

    private void EULAHyperlinkOnClick(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(EULAPopup.EULAPopup.EulaFilePath))
        {
            throw new Exception("EULA cannot be found");
        }

        // UseShellExecute lets the OS open the path with whatever program is associated with it,
        // which a document or folder path needs because neither can be started as an executable.
        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            UseShellExecute = true,
            FileName = EULAPopup.EULAPopup.EulaFilePath
        };
        Process.Start(startInfo);
    }

    private void LicenseDirectoryHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
        if (!Directory.Exists(LicenseDirectoryPath))
        {
            throw new Exception("License directory cannot be found");
        }

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            UseShellExecute = true,
            FileName = LicenseDirectoryPath
        };
        Process.Start(startInfo);
    }

    private void ThirdPartyTextBox_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Load the NOTICE.rtf
        RichTextBox thirdPartyTextBox = (RichTextBox)sender;
        if (!File.Exists(NoticeFilePath))
        {
            throw new Exception("NOTICE file cannot be found");
        }

        using FileStream fileStream = new FileStream(NoticeFilePath, FileMode.Open, FileAccess.Read);
        // The range spans the whole document, so Load replaces any existing content with the
        // parsed RTF; the using declaration disposes the stream when the handler returns.
        TextRange range = new TextRange(thirdPartyTextBox.Document.ContentStart, thirdPartyTextBox.Document.ContentEnd);
        range.Load(fileStream, DataFormats.Rtf);
    }
}
