/*
 * Shows a window that, once opened, asks UpdateService for update status and fills a body panel
 * with one of three views: an error message, an up-to-date summary, or one card per available
 * update. Each card has a Download button that opens the update's link through the window's
 * launcher and then shows a small modal message with next steps. MessageBox and the Also extension
 * are small helpers used while building these views.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using HeroscapeCardManager.Services;
using System;
using System.Threading.Tasks;

namespace HeroscapeCardManager.Views;

public partial class UpdateDialog : Window
{
    public UpdateDialog()
    {
        InitializeComponent();
        // The "!" assumes a control with this name exists in the XAML; if it does not, the Click
        // subscription throws a NullReferenceException.
        this.FindControl<Button>("BtnClose")!.Click += (_, _) => Close();
        // The check waits for Opened, so the window is already on screen showing "Checking for
        // updates..." while the network call runs.
        Opened += async (_, _) => await RunCheckAsync();
    }

    private async Task RunCheckAsync()
    {
        var body   = this.FindControl<StackPanel>("BodyPanel")!;
        var header = this.FindControl<TextBlock>("HeaderText")!;
        // Clearing first means a repeated check replaces earlier results instead of appending to
        // them.
        body.Children.Clear();
        header.Text = "Checking for updates...";

        var result = await UpdateService.CheckForUpdatesAsync();

        // An error stops here, so no version details are shown alongside it.
        if (result.Error != null)
        {
            header.Text = "Couldn't check for updates";
            body.Children.Add(new TextBlock
            {
                Text = "There was a problem reaching the update server:\n\n" + result.Error +
                    "\n\nPlease check your internet connection and try again.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136))
            });
            return;
        }

        // With neither flag set, the summary lists both installed versions; a null or empty
        // database version is shown as "(not set)".
        if (!result.ProgramUpdateAvailable && !result.DatabaseUpdateAvailable)
        {
            header.Text = "You're up to date";
            body.Children.Add(new TextBlock
            {
                Text = $"Program version: {result.InstalledProgramVersion}\n" +
                       $"Database version: {(string.IsNullOrEmpty(result.InstalledDatabaseVersion) ? "(not set)" : result.InstalledDatabaseVersion)}",
                Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85))
            });
            return;
        }

        header.Text = "Update available";

        // Both cards can appear together. Each one also needs a Manifest, so a flag set without a
        // manifest leaves only the header. For the program card, MacProgramInfo is used whenever
        // it is not null; otherwise Manifest.Program is used.
        if (result.ProgramUpdateAvailable && result.Manifest != null)
            body.Children.Add(BuildSection("Program update",
                result.InstalledProgramVersion,
                result.MacProgramInfo ?? result.Manifest.Program,
                "program"));

        if (result.DatabaseUpdateAvailable && result.Manifest != null)
            body.Children.Add(BuildSection("Database update",
                result.InstalledDatabaseVersion,
                result.Manifest.Database,
                "database"));
    }

    /// <summary>
    /// Builds a bordered card with a title, an installed-versus-available line, an optional
    /// bulleted changelog and a Download button. Only kind "program" gets the installer hint; any
    /// other value gets the database-import hint.
    /// </summary>
    private Border BuildSection(string title, string installed, UpdateService.UpdateInfo info, string kind)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"You have: {(string.IsNullOrEmpty(installed) ? "(not set)" : installed)}     " +
                   $"Available: {info.Version}     Released: {info.Released}",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102))
        });

        // A null or empty changelog adds no list.
        if (info.Changelog != null && info.Changelog.Length > 0)
        {
            var list = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var line in info.Changelog)
                list.Children.Add(new TextBlock
                {
                    Text = "• " + line,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12
                });
            panel.Children.Add(list);
        }

        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };
        var btnDownload = new Button { Content = "Download", Classes = { "toolbar-btn-green" } };
        btnDownload.Click += async (_, _) =>
        {
            // A missing or whitespace-only URL shows a notice and stops, so no browser is opened.
            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                await MessageBox(this, "This update has no download link yet.", "Download");
                return;
            }
            // If there is no top level or launcher, the link is not opened, but the "Download
            // started" hint below is still shown.
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            if (launcher != null)
                await launcher.LaunchUriAsync(new Uri(info.DownloadUrl));

            var hint = kind == "program"
                ? "Your browser will save the installer to your Downloads folder.\n\nWhen the download finishes, run the installer to update."
                : "Your browser will save the database file to your Downloads folder.\n\nWhen the download finishes, open Heroscape Card Manager, then in My Collection click Import Database and choose Merge to add the new cards into your collection.";
            await MessageBox(this, hint, "Download started");
        };
        actions.Children.Add(btnDownload);
        panel.Children.Add(actions);

        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(249, 249, 249)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Child = panel
        };
    }

    /// <summary>
    /// Shows a fixed 420×200 window that cannot be resized, centred on its owner. The returned task
    /// completes when the window closes, either through OK or the window's own close control.
    /// </summary>
    private static async Task MessageBox(Window owner, string text, string title)
    {
        var w = new Window
        {
            Title = title,
            Width = 420,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
            CanResize = false
        };

        var ok = new Button { Content = "OK", Classes = { "toolbar-btn" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        ok.Click += (_, _) => w.Close();

        var panel = new DockPanel { Margin = new Thickness(16) };
        // The text is docked to the top. The OK button, added last, takes the remaining DockPanel
        // space and is held to the right by its alignment.
        panel.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        }.Also(t => DockPanel.SetDock(t, Dock.Top)));
        panel.Children.Add(ok);
        w.Content = panel;

        await w.ShowDialog(owner);
    }
}

internal static class FluentExt
{
    /// <summary>
    /// Runs the action on the value and returns that same value, so a setup call can sit inside an
    /// initializer expression.
    /// </summary>
    public static T Also<T>(this T self, Action<T> a) { a(self); return self; }
}
