using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace LansaNex.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        VersionLabel.Text = $"Version {LansaNex.Services.AppVersion.Current}  •  pour Windows 10 / 11 (x64)";
    }

    private void ChangelogBtn_Click(object sender, RoutedEventArgs e) => Open(onlyLatest: false);
    private void WhatsNewBtn_Click(object sender, RoutedEventArgs e) => Open(onlyLatest: true);

    private void Open(bool onlyLatest)
    {
        try
        {
            // Owner makes the modal centre on and stay above the window that hosts this view;
            // errors are swallowed.
            var dlg = new WhatsNewWindow(onlyLatest) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }
        catch { }
    }

    private void Legal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A button with no string Tag opens the "/legal" page by default; otherwise its tag is
            // used as the path under the site's address (the configured server).
            var tag = (sender as Button)?.Tag as string ?? "/legal";
            // UseShellExecute is needed on .NET 8 so the URL opens in the default browser.
            Process.Start(new ProcessStartInfo(LansaNex.Services.Session.ServerUrl + tag) { UseShellExecute = true });
        }
        catch { }
    }
}
