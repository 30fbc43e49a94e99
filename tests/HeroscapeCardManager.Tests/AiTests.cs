/*
 * Covers AI card scanning, the AI chat window and the key dialogs, all talking to StubHttp, a
 * local HTTP server. StubHttp's constructor finds a free loopback port, starts an HttpListener
 * there and saves that address as ServiceBaseUrl, so the code under test sends its requests to it.
 * Every request is recorded in Requests and answered by the Answer function, which a test can swap
 * partway through. OpenAi and Claude wrap reply text in the two response shapes, and Until pumps
 * the UI dispatcher while it polls; the other test classes also use Until.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using HeroscapeCardManager.Services;
using HeroscapeCardManager.ViewModels;
using HeroscapeCardManager.Views;
using Xunit;

namespace HeroscapeCardManager.Tests;

/// <summary>An HTTP listener on 127.0.0.1 that the settings' ServiceBaseUrl points at; it records each request.</summary>
public sealed class StubHttp : IDisposable
{
    public record Seen(string Path, System.Collections.Specialized.NameValueCollection Headers, string Body);

    private readonly HttpListener _listener = new();
    public readonly List<Seen> Requests = new();
    public Func<string, (int Status, string Body)> Answer;

    /// <summary>
    /// Listening on port 0 lets the operating system pick a free port. The probe is stopped
    /// straight away, and the same port is then given to the HttpListener.
    /// </summary>
    public StubHttp(Func<string, (int, string)> answer)
    {
        Answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener accepts a prefix only if it ends in "/".
        _listener.Prefixes.Add(baseUrl + "/");
        _listener.Start();
        // Serve runs on the thread pool and is not awaited; it keeps answering until Dispose
        // closes the listener.
        _ = Task.Run(Serve);
        // The base URL is written to the saved settings, so later AppSettings.Load calls,
        // including those in the code under test, pick it up. Tests therefore create the server
        // after FreshDataFolder.
        var s = AppSettings.Load();
        s.ServiceBaseUrl = baseUrl;
        AppSettings.Save(s);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Once the listener is closed, GetContextAsync throws, and that ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            // Requests is locked because this runs on a pool thread while the test reads the list.
            lock (Requests) Requests.Add(new Seen(ctx.Request.Url!.AbsolutePath, ctx.Request.Headers, body));
            // Answer runs on the server thread. A handler that blocks, as the chat test's does,
            // holds back the reply without stalling the UI thread.
            var (status, text) = Answer(body);
            ctx.Response.StatusCode = status;
            // Every reply is labelled JSON, error statuses included.
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// The chat-completions shape: the text sits in choices[0].message.content.
    /// </summary>
    public static string OpenAi(string text) =>
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { role = "assistant", content = text } } } });

    /// <summary>
    /// The messages shape: the text sits in a "text" block of content, with stop_reason set.
    /// </summary>
    public static string Claude(string text) =>
        JsonSerializer.Serialize(new { content = new[] { new { type = "text", text } }, stop_reason = "end_turn" });

    /// <summary>Runs the UI thread until <paramref name="done"/> holds (or about five seconds pass).</summary>
    public static async Task Until(Func<bool> done)
    {
        // 500 rounds of 10 ms give about five seconds. Each round runs the pending UI jobs so that
        // continuations posted to the UI thread can move on. The final Assert turns a timeout into
        // a failed test rather than a hang.
        for (int i = 0; i < 500 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    public void Dispose() => _listener.Close();
}

public class AiTests
{
    /// <summary>
    /// Life is given as the string "5" while the other stats are numbers; the tests expect 5 either
    /// way. The bonds hold one named bond and one category bond with filters.
    /// </summary>
    private const string CardJson = """
        {"name": "Sgt. Drake Alexander", "allegiance": "Jandar", "set_name": "Rise of the Valkyrie", "type": "Unique Hero",
         "class": "Soldier", "species": "Human", "personality": "Valiant", "size": "Medium 5",
         "cost": 110, "life": "5", "move": 5, "range": 1, "attack": 6, "defence": 3,
         "abilities": [{"name": "Thorian Speed", "description": "Opponents cannot attack with range."}],
         "bonds": [{"kind": "named", "card_name": "Agent Carr", "raw": "Agent Carr Bonding"},
                   {"kind": "category", "raw": "Vydar Soldier Bonding", "filters": {"allegiance": "Vydar", "class": "Soldier"}}]}
        """;

    /// <summary>
    /// The file name is fixed, so repeated calls within a test overwrite the same 8×8 PNG.
    /// </summary>
    private static string TempImage()
    {
        string path = Path.Combine(DatabaseService.GetDataFolder(), "card.png");
        using var img = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(8, 8);
        SixLabors.ImageSharp.ImageExtensions.SaveAsPng(img, path);
        return path;
    }

    [AvaloniaFact]
    public async Task Scan_FreeScanFillsTheFormAndSuggestsTheNamedBond()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Agent Carr", "Vydar");
        // The reply wraps the card JSON in a ```json fence.
        using var server = new StubHttp(_ => (200, StubHttp.OpenAi("```json\n" + CardJson + "\n```")));
        var main = new MainView { DataContext = new MainViewModel() };
        main.Show();
        Dispatcher.UIThread.RunJobs();
        Ui.Click(Ui.Button(main, "BtnAddCard"));
        var win = main.OwnedWindows.OfType<AddCardView>().Single();
        var vm = (AddCardViewModel)win.DataContext!;
        string image = TempImage();
        vm.OpenFileAsync = () => Task.FromResult<string?>(image);
        // The Browse command is executed directly, and RunJobs lets the asynchronous file pick
        // finish.
        Ui.Button(win, "Browse Image…").Command!.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Ui.Click(Ui.Button(win, "BtnScanFree"));
        // The scan is asynchronous, so the test polls the status text.
        await StubHttp.Until(() => vm.ScanStatus == "Scan complete.");

        var seen = Assert.Single(server.Requests);
        Assert.Equal("/v1beta/openai/chat/completions", seen.Path);
        Assert.Null(seen.Headers["Authorization"]);             // the maker's key is not in this source
        // The image is sent inline as a base64 PNG data URL.
        Assert.Contains("data:image/png;base64,iVBORw0KGgo", seen.Body);
        Assert.Equal("Sgt. Drake Alexander", vm.Name);
        Assert.Equal(5, vm.Life);
        Assert.Equal("Thorian Speed", Assert.Single(vm.Abilities).Name);
        // Agent Carr is a seeded card, so the named bond resolves to exactly one candidate, which
        // is already ticked.
        var named = vm.BondSuggestions.First(b => !b.IsCategory);
        Assert.Equal("Agent Carr", Assert.Single(named.Candidates).CardName);
        Assert.True(named.Candidates[0].Confirmed);
        main.Close();
    }

    [AvaloniaFact]
    public async Task Chat_SendShowsTheReplyAndSendsTheCollectionWithTheFirstQuestion()
    {
        TestData.FreshDataFolder();
        TestData.AddCard("Agent Carr", "Vydar");
        // The server waits on this event before replying, so the test can act while the reply is
        // pending. The five-second Wait limit stops a missed Set from blocking the server
        // indefinitely.
        var replyHeld = new ManualResetEventSlim();
        using var server = new StubHttp(_ => { replyHeld.Wait(TimeSpan.FromSeconds(5)); return (200, StubHttp.Claude("Take Agent Carr.")); });
        // The chat uses the AiProvider, AiModel and AiApiKey settings, which are kept apart from
        // the scan key's UserProvider and UserApiKey.
        var s = AppSettings.Load();
        (s.AiProvider, s.AiModel, s.AiApiKey) = ("claude", "claude-haiku-4-5", "sk-test");
        AppSettings.Save(s);
        var win = new AiAssistWindow();
        win.Show();
        Dispatcher.UIThread.RunJobs();

        Ui.Click(Ui.Button(win, "BtnChatNow"));
        var input = win.FindControl<TextBox>("TxtChatInput")!;
        input.Text = "Who should I take?";
        Ui.Click(Ui.Button(win, "BtnChatSend"));
        var messages = win.FindControl<StackPanel>("ChatMessages")!;
        input.Text = "And then?";                                               // Enter while the reply is awaited sends nothing
        input.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
        // The text stays in the box and only the first question's bubble is shown, so Enter sent
        // nothing while a reply was pending.
        Assert.Equal(("And then?", 1), (input.Text, messages.Children.OfType<Border>().Count()));
        replyHeld.Set();
        // Two bubbles are the question and the reply.
        await StubHttp.Until(() => messages.Children.OfType<Border>().Count() == 2);

        Assert.Equal("Take Agent Carr.", ((TextBlock)((Border)messages.Children[1]).Child!).Text);
        var seen = Assert.Single(server.Requests);
        Assert.Equal("/v1/messages", seen.Path);
        Assert.Equal("sk-test", seen.Headers["x-api-key"]);
        // The first request carries the collection: a line for the seeded card along with the
        // question.
        Assert.Contains("Agent Carr | 50pts", seen.Body);
        Assert.Contains("Who should I take?", seen.Body);

        // Reset makes the next reply wait again.
        replyHeld.Reset();
        input.Text = "Who else?";
        Ui.Click(Ui.Button(win, "BtnChatSend"));
        Ui.Click(Ui.Button(win, "BtnNewChat"));                                 // a new chat while the reply is awaited drops that reply
        replyHeld.Set();
        // Send is enabled again once the dropped reply has come in; because of New Chat, the list
        // then stays empty.
        await StubHttp.Until(() => Ui.Button(win, "BtnChatSend").IsEnabled);
        Assert.Empty(messages.Children);
        win.Close();
    }

    [AvaloniaFact]
    public async Task ScanAnswer_IsReadFencedOrPlainWithMissingFieldsAndBondFilters()
    {
        TestData.FreshDataFolder();
        string image = TempImage();
        string answer = "";
        using var server = new StubHttp(_ => (200, StubHttp.Claude(answer)));

        // The handler reads answer each time it runs, so reassigning answer changes the replies
        // that follow. Here prose comes before the fence.
        answer = "Here it is:\n```json\n" + CardJson + "\n```";
        var r = await OcrService.ScanWithAiAsync(image, "claude", "my-key");
        Assert.Equal(("Medium 5", 110, 5, 3), (r.Size, r.Cost, r.Life, r.Defence));
        Assert.Equal(new[] { "named", "category" }, r.Bonds.Select(b => b.Kind));
        Assert.Equal("Agent Carr", r.Bonds[0].CardName);
        // The category bond gives no species, so Species stays null.
        Assert.Equal(("Vydar", "Soldier", null), (r.Bonds[1].Filters!.Allegiance, r.Bonds[1].Filters!.Class, r.Bonds[1].Filters!.Species));
        Assert.Equal("my-key", server.Requests[0].Headers["x-api-key"]);
        // The Claude request carries the image as an "image" content block.
        Assert.Contains("\"type\":\"image\"", server.Requests[0].Body);

        // Plain JSON with no fence. The assertions expect missing fields to become "" and 0, a
        // null abilities list to become empty, and bonds_with to fill BondsWith while Bonds stays
        // empty.
        answer = """{"name": "Grimnak", "bonds_with": ["Ne-Gok-Sa"], "abilities": null}""";
        r = await OcrService.ScanWithAiAsync(image, "claude", null);
        Assert.Equal(("Grimnak", "", 0), (r.Name, r.Allegiance, r.Cost));
        Assert.Empty(r.Abilities);
        Assert.Empty(r.Bonds);
        Assert.Equal(new[] { "Ne-Gok-Sa" }, r.BondsWith);

        answer = "I cannot read this card.";
        // An answer with no JSON in it raises a FormatException.
        await Assert.ThrowsAsync<FormatException>(() => OcrService.ScanWithAiAsync(image, "claude", null));
        server.Answer = _ => (401, """{"error": {"message": "invalid x-api-key"}}""");
        // xUnit's ThrowsAsync matches the exact type, so a plain Exception is expected here. Its
        // message carries the error text from the 401 body.
        var ex = await Assert.ThrowsAsync<Exception>(() => OcrService.ScanWithAiAsync(image, "claude", null));
        Assert.Contains("invalid x-api-key", ex.Message);
    }

    [AvaloniaFact]
    public void KeyDialogs_ChangeOnlyTheirOwnSettings()
    {
        TestData.FreshDataFolder();
        // Every setting that the scan-key dialog must leave alone gets a distinct value.
        AppSettings.Save(new UserScanSettings
        {
            AiProvider = "openai", AiModel = "gpt-5.5", AiApiKey = "assistant-key",
            UseRenegadePoints = true, ServiceBaseUrl = "http://127.0.0.1:9"
        });
        // Copies only those settings. Serialising the copy before and after gives one string
        // comparison that covers all of them.
        UserScanSettings Others(UserScanSettings s) => new()
            { AiProvider = s.AiProvider, AiModel = s.AiModel, AiApiKey = s.AiApiKey, UseRenegadePoints = s.UseRenegadePoints, ServiceBaseUrl = s.ServiceBaseUrl };
        string before = JsonSerializer.Serialize(Others(AppSettings.Load()));

        var dlg = new ApiKeyDialog();
        dlg.Show();
        Dispatcher.UIThread.RunJobs();
        // Index 1 is the claude provider, as the assertion below shows.
        dlg.FindControl<ComboBox>("CmbProvider")!.SelectedIndex = 1;
        // The spaces around the key are trimmed before it is saved.
        dlg.FindControl<TextBox>("TxtKey")!.Text = " scan-key ";
        Ui.Click(Ui.Button(dlg, "BtnSave"));
        var s = AppSettings.Load();
        Assert.Equal(("claude", "scan-key"), (s.UserProvider, s.UserApiKey));
        Assert.Equal(before, JsonSerializer.Serialize(Others(s)));

        dlg = new ApiKeyDialog();
        dlg.Show();
        Dispatcher.UIThread.RunJobs();
        // Clear removes the scan key and leaves the other settings as they were.
        Ui.Click(Ui.Button(dlg, "BtnClear"));
        Assert.False(AppSettings.HasUserKey());
        Assert.Equal(before, JsonSerializer.Serialize(Others(AppSettings.Load())));
        dlg.Close();

        s = AppSettings.Load();
        s.UserApiKey = "scan-key";
        AppSettings.Save(s);
        var win = new AiAssistWindow();
        win.Show();
        Dispatcher.UIThread.RunJobs();
        // The assistant window's clear-key button empties only AiApiKey and keeps the scan key and
        // the model.
        Ui.Click(Ui.Button(win, "BtnAiClearKey"));
        s = AppSettings.Load();
        Assert.Equal(("", "scan-key", "gpt-5.5"), (s.AiApiKey, s.UserApiKey, s.AiModel));
        win.Close();
    }
}
