/*
 * Backs one editable asset row of a bot: it holds the asset's fields and opens an editor window on
 * the same instance. It saves through the assets API and deletes after a confirmation dialog. The
 * nullable Id decides the path: with no Id, SaveAsync creates the asset and RemoveAsync makes no
 * API call. Once Id is set, SaveAsync updates the asset and RemoveAsync deletes it on the server
 * first. The parent list supplies the RemoveRequested and SaveCompleted callbacks and reacts to
 * them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Services.Api;
using TalvaTor.Studio.Views;

namespace TalvaTor.Studio.ViewModels;

/// <summary>
/// One row in the Assets panel. Maps directly to an <c>AssetDto</c> returned
/// by the Bot Assets API. Existing rows (loaded from the API) always have a <see cref="Id"/>;
/// pending rows (Add asset using the button) have <c>Id == null</c> until saved.
/// </summary>
public partial class BotAssetItemViewModel : ViewModelBase
{
    private readonly AssetsApi _api;
    /// <summary>
    /// Every API call is scoped to this bot id, which is fixed for the row's lifetime.
    /// </summary>
    private readonly string _botId;

    public BotAssetItemViewModel(AssetsApi api, string botId, AssetDto? source = null)
    {
        _api = api;
        _botId = botId;
        if (source is not null)
        {
            Id = source.Id;
            // Writing the generated properties' backing fields directly sets initial values
            // without raising change notifications during construction.
            _name = source.Name;
            _group = source.Group;
            _isCredential = source.IsCredential;
            _description = source.Description;
            // Credential rows start with all three values empty, so a later save sends only what
            // the user typed into them.
            _valueDev = source.IsCredential ? "" : source.ValueDev;
            _valueStaging = source.IsCredential ? "" : source.ValueStaging;
            _valueProd = source.IsCredential ? "" : source.ValueProd;
        }
    }

    /// <summary>Set by the parent VM when the row is removed locally.</summary>
    public Action<BotAssetItemViewModel>? RemoveRequested { get; set; }

    /// <summary>Set by the parent VM. Called after a successful save.</summary>
    public Action? SaveCompleted { get; set; }

    /// <summary>Server id. <c>null</c> until the asset has been persisted.</summary>
    public string? Id { get; private set; }

    /// <summary>
    /// Id is a plain property, so nothing raises a change for IsNew automatically; SaveAsync raises
    /// it by hand after Id is assigned.
    /// </summary>
    public bool IsNew => Id is null;

    /// <summary>Full reference: "Group.Name".</summary>
    public string FullRef => $"{Group}.{Name}";

    /// <summary>
    /// Name and Group both feed FullRef, so a change to either also refreshes it; for example,
    /// Group "GROUP" and Name "Timeout" give "GROUP.Timeout".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullRef))]
    private string _name = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullRef))]
    private string _group = "GROUP";

    [ObservableProperty]
    private bool _isCredential;

    [ObservableProperty]
    private string _valueDev = "";

    [ObservableProperty]
    private string _valueStaging = "";

    [ObservableProperty]
    private string _valueProd = "";

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _errorMessage = "";

    // ----- Commands -----

    [RelayCommand]
    private async Task ToggleExpand()
    {
        // The editor gets this same instance, so its edits land directly on the row's properties.
        await BotAssetEditorWindow.ShowAsync(this);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Name is the only field checked; a blank or whitespace name stops the save before
        // IsSaving is set.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = "Name is required.";
            return;
        }
        IsSaving = true;
        ErrorMessage = "";
        try
        {
            var request = new SaveAssetRequest
            {
                Name = Name,
                Group = Group,
                IsCredential = IsCredential,
                ValueDev = ValueDev,
                ValueStaging = ValueStaging,
                ValueProd = ValueProd,
                Description = Description,
            };
            // For example, a row added with the button has Id null and is created; after that its
            // Id is set, so the next save goes to update.
            var saved = Id is null
                ? await _api.CreateForBotAsync(_botId, request)
                : await _api.UpdateForBotAsync(_botId, Id, request);

            // A null result counts as failure and leaves Id unchanged, so a retry takes the same
            // create or update path.
            if (saved is null)
            {
                ErrorMessage = "Save failed.";
                return;
            }
            // Storing the server id keeps later saves from creating duplicates.
            Id = saved.Id;
            OnPropertyChanged(nameof(IsNew));
            SaveCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, early return and exception alike, so the saving flag never stays
            // set.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        var confirmed = await ConfirmDialog.ShowAsync(
            $"Are you sure you want to delete the bot asset \"{(string.IsNullOrEmpty(Name) ? "(unnamed)" : FullRef)}\"?\n\nThis action cannot be undone.",
            title: "Confirm deletion");
        if (!confirmed)
            return;

        // Pending rows were never persisted, so they are only removed locally.
        if (Id is not null)
        {
            try
            {
                await _api.DeleteForBotAsync(_botId, Id);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // On failure the row stays in the parent list and shows the error.
                return;
            }
        }
        RemoveRequested?.Invoke(this);
    }
}
