/*
 * Shows, saves or clears the user's AI provider and API key, stored through AppSettings. On load
 * it fills the controls from saved settings. Each button handler loads settings again before
 * changing them, so other stored fields keep their values.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using HeroscapeCardManager.Services;

namespace HeroscapeCardManager.Views;

public partial class ApiKeyDialog : Window
{
    public ApiKeyDialog()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        var cmb = this.FindControl<ComboBox>("CmbProvider")!;
        var txt = this.FindControl<TextBox>("TxtKey")!;
        var status = this.FindControl<TextBlock>("StatusText")!;

        var current = AppSettings.Load();
        // Any provider other than "claude" selects index 0, which the Save handler writes back as
        // "gemini".
        cmb.SelectedIndex = current.UserProvider == "claude" ? 1 : 0;
        txt.Text = current.UserApiKey;
        status.Text = string.IsNullOrWhiteSpace(current.UserApiKey)
            ? "No key saved."
            : "A key is currently saved.";

        this.FindControl<Button>("BtnSave")!.Click += (_, _) =>
        {
            var st = AppSettings.Load();
            // Whitespace is trimmed and a null text box is saved as an empty key.
            st.UserApiKey = txt.Text?.Trim() ?? "";
            st.UserProvider = cmb.SelectedIndex == 1 ? "claude" : "gemini";
            AppSettings.Save(st);
            Close();
        };

        this.FindControl<Button>("BtnClear")!.Click += (_, _) =>
        {
            var st = AppSettings.Load();
            // Clear keeps the stored provider and leaves the dialog open.
            st.UserApiKey = "";
            AppSettings.Save(st);
            txt.Text = "";
            status.Text = "Key cleared.";
        };

        this.FindControl<Button>("BtnCancel")!.Click += (_, _) => Close();
    }
}
