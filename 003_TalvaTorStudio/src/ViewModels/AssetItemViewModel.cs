/*
 * Wraps one stored asset for the asset list, exposing its fields, group colors, a masked or
 * revealed PROD value, and edit, reveal and delete commands. Masking shows one bullet per
 * character, capped at ten: a 25-character credential shows 10 bullets and a 3-character one shows
 * 3. Non-credential values are always shown in full.
 */
namespace TalvaTor.Studio.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Assets.Models;
using TalvaTor.Studio.Modules.Assets.Services;
using TalvaTor.Studio.Views;

public partial class AssetItemViewModel : ViewModelBase
{
    private readonly IAssetRepository _repo;
    private readonly Action _removeFromOwner;
    private Action? _onEdit;

    /// <summary>
    /// Flipping this raises change notifications for the masked value, its color and the eye icon,
    /// so all three refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayValue), nameof(ValueForeground), nameof(EyeIcon))]
    private bool _isValueVisible;

    public BotAsset Source { get; }

    public string Name => Source.Name;
    public string Description => Source.Description;
    public string Group => Source.Group;
    public bool IsCredential => Source.IsCredential;
    public string FullRef => Source.FullRef;

    public string GroupBadgeColor => Source.Group switch
    {
        "GLOBAL" => "#3322D3EE",
        "DEV"    => "#3322C55E",
        "STAGING" or "HOMOLOG" or "TEST" => "#33F59E0B",
        "PROD"   => "#33EF4444",
        _        => "#33A78BFA",
    };

    public string GroupTextColor => Source.Group switch
    {
        "GLOBAL" => "#22D3EE",
        "DEV"    => "#22C55E",
        "STAGING" or "HOMOLOG" or "TEST" => "#F59E0B",
        "PROD"   => "#EF4444",
        _        => "#A78BFA",
    };

    // PROD value shown in the main list
    public string DisplayValue =>
        IsCredential && !IsValueVisible
            ? new string('•', Math.Min(Source.ValueProd.Length, 10))
            : Source.ValueProd;

    public bool HasStagingValue => !string.IsNullOrEmpty(Source.ValueStaging);
    public bool HasDevValue     => !string.IsNullOrEmpty(Source.ValueDev);

    public string ValueForeground =>
        IsCredential && !IsValueVisible ? "#555555" : "#22D3EE";

    public string EyeIcon => IsValueVisible ? "🙈" : "👁";

    /// <summary>
    /// The owner passes a callback that takes this item out of its list after a successful delete.
    /// </summary>
    public AssetItemViewModel(BotAsset asset, IAssetRepository repo, Action removeFromOwner)
    {
        Source = asset;
        _repo = repo;
        _removeFromOwner = removeFromOwner;
    }

    /// <summary>
    /// Edit does nothing until this has been called.
    /// </summary>
    public void SetCallbacks(Action onEdit)
    {
        _onEdit = onEdit;
    }

    [RelayCommand]
    private void Edit() => _onEdit?.Invoke();

    [RelayCommand]
    private void ToggleValue() => IsValueVisible = !IsValueVisible;

    [RelayCommand]
    private async Task DeleteAsync()
    {
        bool confirmed = await ConfirmDialog.ShowAsync(
            $"Are you sure you want to delete the asset \"{FullRef}\"?\n\nThis action cannot be undone.",
            "Confirm deletion");

        // Cancelling the dialog leaves both the stored asset and the list entry untouched.
        if (!confirmed) return;

        // The stored asset is deleted before the list entry is removed, so if DeleteAsync throws,
        // the item stays in the list.
        await _repo.DeleteAsync(Source.Id);
        _removeFromOwner();
    }
}
