/*
 * Loads every asset from the repository, groups them by their Group value for a group picker and a
 * list of that group's assets, and reports the user's choice through callbacks the caller sets: an
 * asset's full reference, a group name, or a cancel. LoadAsync must run before the pickers show
 * anything, and it rebuilds Groups from scratch. An inline form creates a new asset, saves it, and
 * inserts it into the loaded collections without reloading.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Assets.Models;
using TalvaTor.Studio.Modules.Assets.Services;

namespace TalvaTor.Studio.ViewModels;

public partial class AssetPickerViewModel : ViewModelBase
{
    private readonly IAssetRepository _repo = AppServices.Get<IAssetRepository>();

    // Lista de grupos para o combobox
    public ObservableCollection<AssetGroupViewModel> Groups { get; } = new();

    /// <summary>
    /// Changing the group raises change notifications for SelectedGroupAssets and HasGroupToSelect,
    /// so the asset list rebinds to the new group's collection, or to a fresh empty one when no
    /// group is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedGroupAssets), nameof(HasGroupToSelect))]
    private AssetGroupViewModel? _selectedPickerGroup;

    // Assets do grupo selecionado no combobox (binding direto no ListBox)
    public ObservableCollection<AssetItemViewModel> SelectedGroupAssets =>
        SelectedPickerGroup?.Assets ?? new ObservableCollection<AssetItemViewModel>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private AssetItemViewModel? _selectedAsset;

    public bool HasSelection => SelectedAsset is not null;
    public bool HasGroupToSelect => SelectedPickerGroup is not null;

    // Formulário inline de adição rápida
    [ObservableProperty] private bool _isAddFormVisible;
    [ObservableProperty] private string _addFormName = string.Empty;
    [ObservableProperty] private string _addFormGroup = string.Empty;
    [ObservableProperty] private bool _addFormIsCredential;
    [ObservableProperty] private string _addFormValue = string.Empty;
    [ObservableProperty] private string _addFormDescription = string.Empty;
    [ObservableProperty] private string _addFormError = string.Empty;

    // Callback para quando o usuário confirmar a seleção
    public Action<string>? OnAssetSelected { get; set; }
    public Action<string>? OnGroupSelected { get; set; }  // chamado quando seleciona um grupo
    public Action? OnCancelled { get; set; }
    public bool IsGroupOnlyMode { get; set; }             // true = sub-picker só pra grupos

    public async Task LoadAsync()
    {
        var all = await _repo.GetAllAsync();

        Groups.Clear();

        // GLOBAL sempre existe
        if (!all.Any(a => a.Group == "GLOBAL"))
            Groups.Add(new AssetGroupViewModel("GLOBAL"));

        // Groups are ordered by key, but the GLOBAL placeholder added above stays first. For
        // example, data holding only group APP gives [GLOBAL, APP].
        foreach (var group in all.GroupBy(a => a.Group).OrderBy(g => g.Key))
        {
            var vm = new AssetGroupViewModel(group.Key);
            foreach (var asset in group)
                vm.Assets.Add(new AssetItemViewModel(asset, _repo, () => { }));
            Groups.Add(vm);
        }

        // Groups is never empty here, because an empty repository still gets the GLOBAL
        // placeholder, so a group is always preselected.
        SelectedPickerGroup = Groups.FirstOrDefault();
    }

    [RelayCommand]
    private void SelectPickerGroup(AssetGroupViewModel group)
    {
        SelectedPickerGroup = group;
        // Clearing the asset keeps Confirm from reporting an asset that belongs to the previously
        // chosen group.
        SelectedAsset = null;
    }

    [RelayCommand]
    private void SelectAsset(AssetItemViewModel asset) => SelectedAsset = asset;

    [RelayCommand]
    private void Confirm()
    {
        // Does nothing without a selection, and invoking an unset callback is also a no-op.
        if (SelectedAsset is null) return;
        OnAssetSelected?.Invoke(SelectedAsset.FullRef);
    }

    [RelayCommand]
    private void ConfirmGroup()
    {
        if (SelectedPickerGroup is null) return;
        OnGroupSelected?.Invoke(SelectedPickerGroup.Name);
    }

    [RelayCommand]
    private void Cancel() => OnCancelled?.Invoke();

    [RelayCommand]
    private void ShowAddForm()
    {
        AddFormName = string.Empty;
        // The new asset defaults to the group currently shown in the picker.
        AddFormGroup = SelectedPickerGroup?.Name ?? "GLOBAL";
        AddFormIsCredential = false;
        AddFormValue = string.Empty;
        AddFormDescription = string.Empty;
        AddFormError = string.Empty;
        IsAddFormVisible = true;
    }

    [RelayCommand]
    private void CancelAddForm() => IsAddFormVisible = false;

    [RelayCommand]
    private async Task SaveNewAssetAsync()
    {
        // Clears any error from an earlier attempt, so only the current validation result is
        // shown.
        AddFormError = string.Empty;

        if (string.IsNullOrWhiteSpace(AddFormName))
        {
            AddFormError = "Name is required.";
            return;
        }
        if (string.IsNullOrWhiteSpace(AddFormValue))
        {
            AddFormError = "Value is required.";
            return;
        }

        // Name and group are upper-cased with invariant rules, and a blank group falls back to
        // GLOBAL. For example, group "sales" becomes "SALES" and group " " becomes "GLOBAL".
        var asset = new BotAsset
        {
            Id           = string.Empty,   // not on the server yet: the repository creates it
            Name         = AddFormName.ToUpperInvariant(),
            Group        = (string.IsNullOrWhiteSpace(AddFormGroup) ? "GLOBAL" : AddFormGroup).ToUpperInvariant(),
            IsCredential = AddFormIsCredential,
            ValueProd    = AddFormValue,
            Description  = AddFormDescription
        };

        await _repo.SaveAsync(asset);

        // Adiciona diretamente na coleção sem recarregar
        var group = Groups.FirstOrDefault(g => g.Name == asset.Group);
        if (group is null)
        {
            group = new AssetGroupViewModel(asset.Group);
            // The insert position is the count of leading groups that sort before the new name,
            // ignoring case. For example, with [APP, SALES] a new MAIL group goes at index 1.
            var insertAt = Groups.TakeWhile(g => string.Compare(g.Name, asset.Group, StringComparison.OrdinalIgnoreCase) < 0).Count();
            Groups.Insert(insertAt, group);
        }

        var assetVm = new AssetItemViewModel(asset, _repo, () => { });
        group.Assets.Add(assetVm);

        // Selecting the new group and asset lets the user confirm it right away, and the group
        // change also refreshes SelectedGroupAssets.
        SelectedPickerGroup = group;
        SelectedAsset = assetVm;
        IsAddFormVisible = false;
    }
}
