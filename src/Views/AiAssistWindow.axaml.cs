/*
 * Drives a settings-and-chat window for an AI army assistant. OnLoaded reads AppSettings, fills
 * the provider and model selectors, and wires the buttons. Save, Clear and the chat model selector
 * write settings back, and the test and send paths reload AppSettings before calling
 * AiChatService.SendAsync. The settings panel and the chat panel share the window and swap
 * visibility. A conversation lives in _history, and the collection text from AiContextBuilder is
 * held in _pendingCollection and prefixed onto the first user message. New chat content sets
 * _pinChatToBottom, which a LayoutUpdated handler uses to keep the log scrolled to the end.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.Views;

public partial class AiAssistWindow : Window
{
    // Instructions sent with every request: card data rules and plain-text formatting rules.
    private const string SystemPrompt = "You are a Heroscape army-building assistant. The user will ask about army composition, point limits, unit pairings, bonds, and strategy.\n\nCARD DATA RULES - these are strict:\n1. The user's card collection follows below, including full ability text. This is the ONLY reliable source of card information. Your own memory of Heroscape cards is often wrong.\n2. Before reasoning about any card's ability, first quote the relevant ability text verbatim from the collection data. Then reason from that quote. Never paraphrase from memory.\n3. Pay close attention to Range values. Range 1 means adjacent only. Do not assume a unit can attack at distance unless its Range says so.\n4. If the user mentions a card that is NOT in the collection data below (for example an opponent's army), say clearly that you do not have its data and ask them to paste the card text. Do NOT describe its abilities from memory - you will get them wrong.\n5. If you realise you made an error about a card, correct it plainly without excessive apology.\n\nFORMATTING RULES - the app displays plain text only, so Markdown is NOT rendered:\n- Write in plain prose and short paragraphs.\n- Do NOT use #, ##, ###, **, __, or any Markdown syntax. It appears as literal characters.\n- Do NOT use Markdown tables or pipe characters for columns.\n- For lists, use a simple dash and a space at the start of the line.\n- For emphasis, use word choice rather than symbols.\n- Keep answers focused and readable in a narrow window.";

    /// <summary>
    /// Set true while OnLoaded and RefreshChatModelCombo fill the selectors in code. While it is
    /// set, the SelectionChanged handlers skip repopulating or persisting, so those programmatic
    /// changes are not treated as user edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Messages sent on each request, oldest first; the first user entry carries the collection
    /// text in front of the typed question. An empty list is also how the Chat now handler and
    /// SendMessage detect that no conversation is underway.
    /// </summary>
    private readonly List<ChatMessage> _history = new();
    /// <summary>
    /// Set once _pendingCollection has gone out inside a user message. New chat resets it, and so
    /// does a failed send that carried the collection, so the next send attaches it again.
    /// </summary>
    private bool   _collectionAttached;
    /// <summary>
    /// Collection text captured when Chat now opens an empty conversation. It stays empty until
    /// then, and while it is empty nothing is attached.
    /// </summary>
    private string _pendingCollection = "";
    // Set whenever new content is added; the LayoutUpdated handler keeps scrolling
    // to the end until the chat extent stops growing, then clears it.
    private bool _pinChatToBottom;

    public AiAssistWindow()
    {
        InitializeComponent(true);
    }

    /// <summary>
    /// Settings are loaded before any handler is attached. _loading stays true throughout, so the
    /// selector changes made here are not treated as user edits.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _loading = true;
        var s = AppSettings.Load();

        var cmbProvider = this.FindControl<ComboBox>("CmbAiProvider")!;
        // Any stored provider string other than the two named maps to index 0, which
        // ProviderFromIndex turns back into "openai". For example, a blank provider becomes
        // "openai" the next time settings are saved.
        cmbProvider.SelectedIndex = s.AiProvider switch { "gemini" => 1, "claude" => 2, _ => 0 };
        PopulateModels(ProviderFromIndex(cmbProvider.SelectedIndex));
        // Must follow PopulateModels, because SelectSavedModel searches the list that call just
        // set as ItemsSource.
        SelectSavedModel(s.AiModel);
        this.FindControl<TextBox>("TxtAiKey")!.Text = s.AiApiKey;

        cmbProvider.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            PopulateModels(ProviderFromIndex(cmbProvider.SelectedIndex));
            // A provider switch resets to that provider's first model, because the previous model
            // id would not be in the new list.
            this.FindControl<ComboBox>("CmbAiModel")!.SelectedIndex = 0;
            UpdateCustomVisibility();
        };
        this.FindControl<ComboBox>("CmbAiModel")!.SelectionChanged += (_, _) => UpdateCustomVisibility();
        this.FindControl<Button>("BtnAiSave")!.Click += (_, _) =>
        {
            var st = AppSettings.Load();
            st.AiProvider = ProviderFromIndex(this.FindControl<ComboBox>("CmbAiProvider")!.SelectedIndex);
            // Only the settings-panel list has the custom entry. For it, the model id comes from
            // the text box, trimmed, and an empty box saves an empty model.
            var tag = (this.FindControl<ComboBox>("CmbAiModel")!.SelectedItem as ComboBoxItem)?.Tag as string;
            st.AiModel = tag == "__custom__"
                ? (this.FindControl<TextBox>("TxtAiModel")!.Text ?? "").Trim()
                : tag ?? "";
            st.AiApiKey = this.FindControl<TextBox>("TxtAiKey")!.Text ?? "";
            AppSettings.Save(st);
            // Rebuilds the chat selector so it shows models for the newly saved provider.
            RefreshChatModelCombo();
            this.FindControl<TextBlock>("TxtAiStatus")!.Text = "Saved.";
        };
        this.FindControl<Button>("BtnGetGeminiKey")!.Click += BtnGetGeminiKey_Click;
        this.FindControl<Button>("BtnAiClearKey")!.Click += (_, _) =>
        {
            var st = AppSettings.Load();
            st.AiApiKey = "";
            AppSettings.Save(st);
            this.FindControl<TextBox>("TxtAiKey")!.Text = "";
            this.FindControl<TextBlock>("TxtAiStatus")!.Text = "API key deleted.";
        };
        this.FindControl<Button>("BtnAiTest")!.Click += async (_, _) =>
        {
            var result = this.FindControl<TextBlock>("TxtAiTestResult")!;
            result.Foreground = new SolidColorBrush(Color.Parse("#555555"));
            result.Text = "Testing...";
            try
            {
                // Reads saved settings rather than the form fields, so unsaved edits are not
                // tested until Save is clicked.
                var st = AppSettings.Load();
                var reply = await AiChatService.SendAsync(
                    st.AiProvider, st.AiApiKey, st.AiModel, "You are a connection test.",
                    new List<ChatMessage> { new ChatMessage { Role = "user", Content = "Reply with exactly: connected" } });
                result.Foreground = new SolidColorBrush(Color.Parse("#4CAF50"));
                result.Text = "Success: " + reply.Trim();
            }
            catch (Exception ex)
            {
                result.Foreground = new SolidColorBrush(Color.Parse("#C62828"));
                result.Text = "Failed: " + ex.Message;
            }
        };
        this.FindControl<Button>("BtnPreviewPayload")!.Click += (_, _) =>
        {
            var status = this.FindControl<TextBlock>("TxtPayloadStatus")!;
            try
            {
                // An indeterminate check box counts as including customs.
                bool incCustoms = this.FindControl<CheckBox>("ChkIncludeCustoms")!.IsChecked ?? true;
                int t = this.FindControl<ComboBox>("CmbTier")!.SelectedIndex;
                // A selector with nothing chosen reports -1. It is treated as index 0, which the
                // chat summary labels as all tiers.
                if (t < 0) t = 0;
                var payload = AiContextBuilder.BuildCollectionContext(incCustoms, t);
                this.FindControl<TextBox>("TxtPreview")!.Text = payload;
                this.FindControl<Border>("PreviewBorder")!.IsVisible = true;
                status.Foreground = new SolidColorBrush(Color.Parse("#4CAF50"));
                status.Text = $"{payload.Length} chars - this is exactly what will be sent.";
            }
            catch (Exception ex)
            {
                status.Foreground = new SolidColorBrush(Color.Parse("#C62828"));
                status.Text = "Failed: " + ex.Message;
            }
        };
        this.FindControl<TextBlock>("TxtContextInstruction")!.Text = SystemPrompt;
        this.FindControl<Button>("BtnChatNow")!.Click += (_, _) =>
        {
            // First entry into chat builds the collection context; it is only
            // sent along with the first real message.
            if (_history.Count == 0)
            {
                bool incCustoms = this.FindControl<CheckBox>("ChkIncludeCustoms")!.IsChecked ?? true;
                int t = this.FindControl<ComboBox>("CmbTier")!.SelectedIndex;
                if (t < 0) t = 0;
                // Indexes 1 and 2 name a single tier; 0 and any other value mean all tiers,
                // matching the index passed to BuildCollectionContext.
                string tierName = t switch { 1 => "Classic only", 2 => "Renegade only", _ => "all tiers" };
                string custText = incCustoms ? "customs included" : "customs excluded";

                var collectionText = AiContextBuilder.BuildCollectionContext(incCustoms, t);
                this.FindControl<TextBlock>("TxtContextSummary")!.Text =
                    $"Plus your collection - {tierName}, {custText} ({collectionText.Length:N0} chars)";

                // The text is held here rather than sent; SendMessage prefixes it onto the next
                // user message. Because this runs only for an empty history, reopening an ongoing
                // chat keeps the context it started with.
                _pendingCollection = collectionText;
                _collectionAttached = false;
                // Clears lines left over from earlier, unsent attempts. Removed assistant bubbles
                // also drop their resize handlers through DetachedFromVisualTree.
                this.FindControl<StackPanel>("ChatMessages")!.Children.Clear();
            }

            this.FindControl<Panel>("SettingsPanel")!.IsVisible = false;
            this.FindControl<DockPanel>("ChatPanel")!.IsVisible = true;
        };
        this.FindControl<Button>("BtnBackToSettings")!.Click += (_, _) =>
        {
            // The label shows whether returning will resume an existing conversation.
            this.FindControl<Button>("BtnChatNow")!.Content = _history.Count > 0 ? "Back to chat" : "Chat now";
            this.FindControl<DockPanel>("ChatPanel")!.IsVisible = false;
            this.FindControl<Panel>("SettingsPanel")!.IsVisible = true;
        };

        this.FindControl<Button>("BtnToggleContext")!.Click += (_, _) =>
        {
            // The flag starts true, so the first click hides the detail block.
            _contextExpanded = !_contextExpanded;
            this.FindControl<StackPanel>("ContextDetail")!.IsVisible = _contextExpanded;
            this.FindControl<Button>("BtnToggleContext")!.Content = _contextExpanded ? "Hide" : "Show";
        };

        var sendBtn = this.FindControl<Button>("BtnChatSend")!;
        var inputBox = this.FindControl<TextBox>("TxtChatInput")!;
        sendBtn.Click += async (_, _) => await SendMessage();
        inputBox.KeyDown += async (_, ev) =>
        {
            // Enter sends in place of the button. The IsEnabled check inside SendMessage stops a
            // second Enter from sending while a reply is still pending.
            if (ev.Key == Key.Enter) { ev.Handled = true; await SendMessage(); }
        };
        this.FindControl<Button>("BtnNewChat")!.Click += (_, _) =>
        {
            _history.Clear();
            // _pendingCollection is left in place, so the next message sent from the chat panel
            // carries the same collection text again. Going back through Chat now with the emptied
            // history rebuilds it instead.
            _collectionAttached = false;
            this.FindControl<StackPanel>("ChatMessages")!.Children.Clear();
            inputBox.Text = "";
            // Back to "no conversation yet" state - "Chat now" should be what the
            // user sees/acts on at the chat/settings boundary, not "Back to chat".
            this.FindControl<Button>("BtnChatNow")!.Content = "Chat now";
        };
        var chatModelCombo = this.FindControl<ComboBox>("CmbChatModel")!;
        RefreshChatModelCombo();
        // Changes made by RefreshChatModelCombo are ignored through _loading, while a user's
        // choice is saved at once. The provider is not changed here, since this list only holds
        // models of the saved provider.
        chatModelCombo.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            var selected = (chatModelCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrWhiteSpace(selected)) return;
            // Changing the model here means changing it globally - persist it
            // straight away so Settings and the next app launch stay in sync.
            var sm = AppSettings.Load();
            sm.AiModel = selected;
            AppSettings.Save(sm);
            // Keeps the settings panel's model selector in step. An id not in that list selects
            // the custom entry there.
            SelectSavedModel(selected);
        };

        // Keeps the chat log pinned to the latest message (via _pinChatToBottom)
        // after AddBubble or AddStatusLine has added new content.
        var chatMessagesPanel = this.FindControl<StackPanel>("ChatMessages")!;
        chatMessagesPanel.LayoutUpdated += (_, _) =>
        {
            if (!_pinChatToBottom) return;
            var sv = this.FindControl<ScrollViewer>("ChatScroll");
            if (sv is null) return;
            // The new content may still be mid-layout, so keep scrolling on each
            // layout pass while the extent is still growing; only stop once it
            // has stopped changing.
            var extent = sv.Extent.Height;
            // ScrollChatToEnd resets _lastPinExtent to -1. For example, layout passes reporting
            // 300 and then 340 both grow by more than 0.5 and scroll, and a third pass still at
            // 340 takes the else branch. The 0.5 margin keeps tiny rounding changes from holding
            // the pin.
            if (extent > _lastPinExtent + 0.5)
            {
                _lastPinExtent = extent;
                sv.ScrollToEnd();
            }
            else
            {
                // One last scroll is made on the settling pass before the pin is released; after
                // that, the user's own scrolling is left alone.
                sv.ScrollToEnd();
                _pinChatToBottom = false;
            }
        };
        // From here on, SelectionChanged events count as user edits again, except while
        // RefreshChatModelCombo raises the flag.
        _loading = false;

        // Local function so it can use the captured inputBox and sendBtn. It validates the input,
        // shows the user bubble, appends the message to _history and awaits the reply. It then
        // either adds the reply or rolls the message back.
        async Task SendMessage()
        {
            var input = (inputBox.Text ?? "").Trim();
            // The disabled send button doubles as an in-flight flag, so key presses during a
            // pending request do nothing.
            if (input.Length == 0 || !sendBtn.IsEnabled) return;
            var settings = AppSettings.Load();
            if (string.IsNullOrWhiteSpace(settings.AiApiKey))
            {
                // The key check comes before the input is cleared, so the typed text stays in the
                // box for a retry.
                AddStatusLine("No API key saved. Open Settings and save your key first.", "#C62828");
                return;
            }
            inputBox.Text = "";
            sendBtn.IsEnabled = false;

            AddBubble(input, true);
            // Attach the collection context to the first message only - subsequent
            // messages reuse that same chat so there's no point re-sending it.
            var userContentForApi = input;
            // For example, with a 12,000-char collection, the first question goes out as that
            // text, a separator and the question, while the bubble shows only the question.
            bool attachesCollection = !_collectionAttached && _pendingCollection.Length > 0;
            if (attachesCollection)
            {
                userContentForApi = _pendingCollection + "\n\n---\n\n" + input;
                _collectionAttached = true;
            }
            _history.Add(new ChatMessage { Role = "user", Content = userContentForApi });

            // The returned line is kept so it can be removed whether the request succeeds or
            // fails.
            var thinking = AddStatusLine("Thinking...", "#888888");

            try
            {
                try
                {
                    var reply = await AiChatService.SendAsync(
                        settings.AiProvider, settings.AiApiKey, settings.AiModel, SystemPrompt, _history);
                    this.FindControl<StackPanel>("ChatMessages")!.Children.Remove(thinking);
                    if (_history.Count == 0) return;   // New chat cleared the history while this reply was awaited - drop it
                    _history.Add(new ChatMessage { Role = "assistant", Content = reply });
                    AddBubble(reply, false);
                }
                catch (Exception ex)
                {
                    this.FindControl<StackPanel>("ChatMessages")!.Children.Remove(thinking);
                    AddStatusLine($"Failed: {ex.Message}", "#C62828");
                    // Roll back the message we just pushed so retry doesn't double up
                    if (_history.Count > 0) _history.RemoveAt(_history.Count - 1);
                    // The failed message was already removed from history, so undoing the flag
                    // makes the retried message carry the collection again.
                    if (attachesCollection) _collectionAttached = false;
                }
            }
            finally
            {
                // Runs on every path, including the early return after New chat, so the send
                // button is re-enabled after each attempt.
                sendBtn.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// async void is the event-handler form. It hands the key page address to the platform launcher
    /// when the window has one, and does nothing otherwise.
    /// </summary>
    private async void BtnGetGeminiKey_Click(object? sender, RoutedEventArgs e)
    {
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is not null)
            await launcher.LaunchUriAsync(new System.Uri("https://aistudio.google.com/apikey"));
    }

    /// <summary>
    /// Fills the chat-panel model selector from saved settings alone, without the custom entry.
    /// </summary>
    private void RefreshChatModelCombo()
    {
        // The mini chat model selector mirrors the same provider the user
        // configured globally in the panel above - no separate provider
        // control here, just the model list for that provider.
        var cmb = this.FindControl<ComboBox>("CmbChatModel");
        if (cmb == null) return;
        var s = AppSettings.Load();
        // The previous flag value is restored at the end, so a call made inside OnLoaded leaves
        // _loading true for the rest of setup.
        var prevLoading = _loading;
        _loading = true;
        var items = BuildModelItems(s.AiProvider, false);
        // A saved id missing from the built-in list, such as a custom one, is appended as its own
        // entry so the selector can still show it.
        if (!string.IsNullOrWhiteSpace(s.AiModel) && !items.Exists(i => (i.Tag as string) == s.AiModel))
            items.Add(new ComboBoxItem { Content = s.AiModel, Tag = s.AiModel });
        cmb.ItemsSource = items;
        cmb.SelectedItem = null;
        foreach (var item in items)
        {
            if ((item.Tag as string) == s.AiModel) { cmb.SelectedItem = item; break; }
        }
        // Non-blank saved ids always have an entry by this point, so this branch is reached when
        // the saved model is blank. The first model is then chosen and saved.
        if (cmb.SelectedItem == null && items.Count > 0)
        {
            cmb.SelectedItem = items[0];
            var selected = items[0].Tag as string;
            if (!string.IsNullOrWhiteSpace(selected) && selected != s.AiModel)
            {
                // The saved model is not in this provider's list - persist the
                // default so the stored setting matches what the UI shows.
                s.AiModel = selected;
                AppSettings.Save(s);
            }
        }
        _loading = prevLoading;
    }

    /// <summary>
    /// Inverse of the switch in OnLoaded: index 0, -1 or any other value gives "openai".
    /// </summary>
    private static string ProviderFromIndex(int idx) => idx switch
    {
        1 => "gemini",
        2 => "claude",
        _ => "openai",
    };

    /// <summary>
    /// Returns new item instances on each call, so the settings and chat selectors never share
    /// controls. Tags hold the model ids sent to the service; Content is display text only.
    /// </summary>
    private static List<ComboBoxItem> BuildModelItems(string provider, bool includeCustom)
    {
        var items = new List<ComboBoxItem>();
        switch (provider)
        {
            case "claude":
                items.Add(new ComboBoxItem { Content = "Claude Opus 4.8 (most capable)", Tag = "claude-opus-4-8" });
                items.Add(new ComboBoxItem { Content = "Claude Sonnet 4.6 (balanced)", Tag = "claude-sonnet-4-6" });
                items.Add(new ComboBoxItem { Content = "Claude Haiku 4.5 (fast, cheap)", Tag = "claude-haiku-4-5" });
                break;
            case "gemini":
                items.Add(new ComboBoxItem { Content = "Gemini 3.5 Flash (recommended)", Tag = "gemini-3.5-flash" });
                items.Add(new ComboBoxItem { Content = "Gemini 3.1 Pro", Tag = "gemini-3.1-pro-preview" });
                items.Add(new ComboBoxItem { Content = "Gemini 3.1 Flash-Lite (budget)", Tag = "gemini-3.1-flash-lite" });
                break;
            default:
                items.Add(new ComboBoxItem { Content = "GPT-5.6 (latest)", Tag = "gpt-5.6" });
                items.Add(new ComboBoxItem { Content = "GPT-5.5 (recommended)", Tag = "gpt-5.5" });
                items.Add(new ComboBoxItem { Content = "GPT-4.1 mini (budget)", Tag = "gpt-4.1-mini" });
                break;
        }
        // The custom entry goes last, and SelectSavedModel relies on that position.
        if (includeCustom)
            items.Add(new ComboBoxItem { Content = "Custom (enter model id)...", Tag = "__custom__" });
        return items;
    }

    private void PopulateModels(string provider)
    {
        // The settings-panel list always ends in the custom entry.
        this.FindControl<ComboBox>("CmbAiModel")!.ItemsSource = BuildModelItems(provider, true);
    }

    /// <summary>
    /// Selects the saved id in the settings list. A blank id picks the first model, and an unlisted
    /// id picks the last entry, the custom one, with the id copied into its text box. Every path
    /// then updates that box's visibility.
    /// </summary>
    private void SelectSavedModel(string savedId)
    {
        var cmb = this.FindControl<ComboBox>("CmbAiModel")!;
        // Returns without changes when PopulateModels has not yet set the list.
        if (cmb.ItemsSource is not List<ComboBoxItem> items) return;
        if (string.IsNullOrWhiteSpace(savedId))
        {
            cmb.SelectedIndex = 0;
            UpdateCustomVisibility();
            return;
        }
        foreach (var item in items)
        {
            if ((item.Tag as string) == savedId)
            {
                cmb.SelectedItem = item;
                UpdateCustomVisibility();
                return;
            }
        }
        // Unknown id - select the "Custom" entry and show the id in the text box.
        cmb.SelectedItem = items[items.Count - 1];
        this.FindControl<TextBox>("TxtAiModel")!.Text = savedId;
        UpdateCustomVisibility();
    }

    private void UpdateCustomVisibility()
    {
        // The free-text model box is shown only while the custom entry is selected.
        var tag = (this.FindControl<ComboBox>("CmbAiModel")!.SelectedItem as ComboBoxItem)?.Tag as string;
        this.FindControl<TextBox>("TxtAiModel")!.IsVisible = tag == "__custom__";
    }

    // ---- Chat send state ---------------------------------------------

    private bool _contextExpanded = true;   // discussion context block starts open
    private double _lastPinExtent = -1;     // last ChatScroll.Extent.Height seen while pinned - see LayoutUpdated handler

    // Builds a plain-text bubble: user messages right-aligned with a fixed
    // maximum width, assistant replies sized to follow the chat width.
    private void AddBubble(string text, bool isUser)
    {
        var b = new Border
        {
            Background = new SolidColorBrush(Color.Parse(isUser ? "#EFEFEF" : "#FFFFFF")),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(10, 8),
            HorizontalAlignment = isUser
                ? Avalonia.Layout.HorizontalAlignment.Right
                : Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        b.Child = new TextBlock
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#282828")),
        };
        if (isUser)
        {
            // User bubbles have a fixed width, while assistant bubbles below track the scroll
            // viewer.
            b.MaxWidth = 420;
        }
        else
        {
            var sc = this.FindControl<ScrollViewer>("ChatScroll")!;
            // Subtracting 56 leaves room beside the bubble, with 200 as a floor. For example, a
            // 500-wide viewer gives 444, and a 230-wide one gives 200.
            void ApplyMaxWidth() => b.MaxWidth = Math.Max(200, sc.Bounds.Width - 56);
            ApplyMaxWidth();
            EventHandler<SizeChangedEventArgs> onResize = (_, _) => ApplyMaxWidth();
            sc.SizeChanged += onResize;
            // Unsubscribing when the bubble leaves the tree, as when the chat is cleared, stops
            // the viewer from keeping handlers for removed bubbles.
            b.DetachedFromVisualTree += (_, _) => sc.SizeChanged -= onResize;
        }
        this.FindControl<StackPanel>("ChatMessages")!.Children.Add(b);
        ScrollChatToEnd();
    }

    /// <summary>
    /// Adds a smaller coloured line for status or errors and returns it so the caller can remove it
    /// later.
    /// </summary>
    private TextBlock AddStatusLine(string text, string colour)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse(colour)),
        };
        this.FindControl<StackPanel>("ChatMessages")!.Children.Add(t);
        ScrollChatToEnd();
        return t;
    }

    /// <summary>
    /// Scrolls now and also arms the pin, because the newly added control may not yet count toward
    /// the current extent.
    /// </summary>
    private void ScrollChatToEnd()
    {
        // Using -1 makes the first layout pass count as growth, so the pin survives at least one
        // more pass.
        _lastPinExtent = -1;
        _pinChatToBottom = true;
        this.FindControl<ScrollViewer>("ChatScroll")?.ScrollToEnd();
    }
}
