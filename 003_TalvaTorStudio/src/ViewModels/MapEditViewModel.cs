using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TalvaTor.Studio.Services.Api;

namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// The "Map Edit" tab: the workspace's bots and the one being edited. Only the members the
/// recorder uses so far (bot list, selection, reload).
/// </summary>
public partial class MapEditViewModel : ViewModelBase
{
    private readonly BotsApi _botsApi = AppServices.Get<BotsApi>();

    public ObservableCollection<BotDto> Bots { get; } = new();

    [ObservableProperty]
    private BotDto? _selectedBot;

    /// <summary>Replaces <see cref="Bots"/> with the workspace's bots from the backend.</summary>
    public async Task LoadBotsAsync()
    {
        var bots = await _botsApi.ListAsync();
        Bots.Clear();
        foreach (var bot in bots)
            Bots.Add(bot);
    }
}
