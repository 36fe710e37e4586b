using Avalonia.Controls;
using Avalonia.Interactivity;
using TalvaTor.Studio.Modules.Config.Models;
using TalvaTor.Studio.Modules.Config.Services;

namespace TalvaTor.Studio.Views;

/// <summary>
/// Lists, adds and deletes the LLM provider keys of the local key vault (keyvault.json), which the
/// Studio's own AI calls (analysis, column mapping) use. Opened from the main window.
/// </summary>
public partial class KeyVaultWindow : Window
{
    private readonly IKeyVaultService _vault = AppServices.Get<IKeyVaultService>();

    public KeyVaultWindow()
    {
        InitializeComponent();
        _ = RefreshAsync();
    }

    private async Task RefreshAsync() => KeyList.ItemsSource = (await _vault.GetAllAsync()).ToList();

    private async void OnAddClicked(object? sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text?.Trim();
        if (string.IsNullOrEmpty(key)) return;
        var provider = (ProviderBox.SelectedItem as ComboBoxItem)?.Content as string ?? "OpenAI";
        await _vault.SaveAsync(provider, LabelBox.Text?.Trim() ?? string.Empty, key);
        KeyBox.Text = LabelBox.Text = string.Empty;
        await RefreshAsync();
    }

    private async void OnDeleteClicked(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not AiApiKey entry) return;
        await _vault.DeleteAsync(entry.Id);
        await RefreshAsync();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
