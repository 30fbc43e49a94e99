/*
 * Checks UpdateService and UpdateDialog against a local StubHttp server whose answer, a status and
 * a body, comes from a function that can be swapped between calls. Manifest builds the JSON the
 * service reads, with a program section and a database section, each holding a version, release
 * text, changelog and download link. Each test starts a fresh data folder first. StubHttp.Until
 * waits for a condition, because the dialog fills in after its check finishes.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.Views;
using Xunit;

namespace HeroscapeCardManager.Tests;

public class UpdateTests
{
    private static readonly string ProgramVersion = typeof(UpdateService).Assembly.GetName().Version!.ToString(3);

    private static string Manifest(string program, string database) => JsonSerializer.Serialize(new
    {
        program = new { version = program, released = "2026-01-05", changelog = new[] { "Faster scans." }, download_url = "https://example.com/setup.exe" },
        database = new { version = database, released = "2026-01-06", changelog = new[] { "New wave." }, download_url = "https://example.com/db.hsmpkg" },
    });

    [AvaloniaFact]
    public async Task Dialog_ShowsTheProgramUpdateAndDownloadGivesTheHint()
    {
        TestData.FreshDataFolder();
        UpdateService.SetInstalledDatabaseVersion("1.2");
        // 9.1.0 is taken to be newer than the running program, while the database version equals
        // the installed 1.2. So only a program update is listed.
        using var server = new StubHttp(_ => (200, Manifest("9.1.0", "1.2")));
        var dlg = new UpdateDialog();
        dlg.Show();
        var header = dlg.FindControl<TextBlock>("HeaderText")!;
        await StubHttp.Until(() => header.Text != "Checking for updates...");

        Assert.Equal("Update available", header.Text);
        // One check makes a single request, for the manifest path.
        Assert.Equal("/manifest.json", Assert.Single(server.Requests).Path);
        string body = Ui.Texts(dlg);
        Assert.Contains($"You have: {ProgramVersion}     Available: 9.1.0     Released: 2026-01-05", body);
        Assert.Contains("• Faster scans.", body);
        Assert.DoesNotContain("Database update", body);

        // Download on a program update opens an owned message that tells the user to run the
        // installer.
        Ui.Click(Ui.Button(dlg, "Download"));
        await StubHttp.Until(() => dlg.OwnedWindows.Count == 1);
        Assert.Contains("run the installer", Ui.Texts(dlg.OwnedWindows[0]));
        dlg.Close();
    }

    [AvaloniaFact]
    public async Task Check_ComparesVersionsAsNumbersAndReadsTheInstalledDatabaseVersion()
    {
        TestData.FreshDataFolder();
        string manifest = "";
        using var server = new StubHttp(_ => (200, manifest));

        // A fourth part of .0 still compares equal to the running version, so it is no update.
        // With no database version installed, any listed database version counts as an update, and
        // the installed version reads as an empty string.
        manifest = Manifest(ProgramVersion + ".0", "2026.1");         // no database version installed yet
        var r = await UpdateService.CheckForUpdatesAsync();
        Assert.Equal((null, false, true, ""), (r.Error, r.ProgramUpdateAvailable, r.DatabaseUpdateAvailable, r.InstalledDatabaseVersion));

        UpdateService.SetInstalledDatabaseVersion("2026.1");
        r = await UpdateService.CheckForUpdatesAsync();
        Assert.Equal((false, false, "2026.1"), (r.ProgramUpdateAvailable, r.DatabaseUpdateAvailable, r.InstalledDatabaseVersion));
        Assert.Equal(ProgramVersion, r.InstalledProgramVersion);

        UpdateService.SetInstalledDatabaseVersion("2026.9");
        manifest = Manifest("0.9", "2026.10");                         // 10 > 9, and an older program is no update
        r = await UpdateService.CheckForUpdatesAsync();
        Assert.Equal((false, true), (r.ProgramUpdateAvailable, r.DatabaseUpdateAvailable));
        // The parsed manifest is returned with the result, including the database download link.
        Assert.Equal("https://example.com/db.hsmpkg", r.Manifest!.Database.DownloadUrl);
    }

    [AvaloniaFact]
    public async Task Check_ReportsOnlyAnErrorWhenTheServerFailsOrAnswersBadly()
    {
        TestData.FreshDataFolder();
        var server = new StubHttp(_ => (500, "oops"));
        var r = await UpdateService.CheckForUpdatesAsync();
        // A server error is reported with its status code first.
        Assert.StartsWith("500", r.Error);

        server.Answer = _ => (200, "{\"database\": {\"version\": \"2\"}}");
        r = await UpdateService.CheckForUpdatesAsync();
        // A manifest without a program section is refused with its own message.
        Assert.Equal("The update manifest names no program version.", r.Error);

        server.Answer = _ => (200, "<html>");
        // A body that is not JSON still comes back as an error rather than an exception.
        Assert.NotNull((await UpdateService.CheckForUpdatesAsync()).Error);

        server.Dispose();                                              // nothing listening
        var dlg = new UpdateDialog();
        dlg.Show();
        var header = dlg.FindControl<TextBlock>("HeaderText")!;
        await StubHttp.Until(() => header.Text != "Checking for updates...");
        Assert.Equal("Couldn't check for updates", header.Text);
        Assert.Contains("There was a problem reaching the update server", Ui.Texts(dlg));
        // After a failed check nothing is reported as available, and no manifest is kept.
        r = await UpdateService.CheckForUpdatesAsync();
        Assert.Equal((false, false, null), (r.ProgramUpdateAvailable, r.DatabaseUpdateAvailable, r.Manifest));
        dlg.Close();
    }
}
