/*
 * Wraps one recorded attribute of a RecordedInteraction as an editable row that shows a display
 * key, a match-count badge and a value the user can edit or extend with asset and data-column
 * tokens. Confirming writes the value back to the interaction, with the xpath key going to XPath
 * and every other key to AttributeTemplates, while cancelling reloads the stored value.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalvaTor.Studio.Modules.Recorder.Models;
using TalvaTor.Studio.Services.Api;

namespace TalvaTor.Studio.ViewModels;

public partial class MapAttributeEditViewModel : ViewModelBase
{
    private readonly RecordedInteraction _source;
    private readonly string _rawKey;       // e.g. "role", "_innerText", "_cls_btn..."
    private readonly string _originalValue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTemplate), nameof(DisplayValue))]
    private string _editableValue;

    [ObservableProperty] private bool _isEditing = false;
    [ObservableProperty] private bool _isSelected = false;

    [ObservableProperty] private AssetDto? _selectedAsset;
    [ObservableProperty] private DataColumnToken? _selectedDataColumn;

    public string Key
    {
        get
        {
            if (_rawKey == "_innerText") return "innerText";
            // Strips the five-character prefix, so "_cls_btn" is shown as ".btn".
            if (_rawKey.StartsWith("_cls_")) return "." + _rawKey.Substring(5);
            return _rawKey;
        }
    }

    public int MatchCount { get; }
    public IReadOnlyList<AssetDto> AvailableAssets { get; }
    public IReadOnlyList<DataColumnToken> AvailableDataColumns { get; }

    /// <summary>
    /// Only checks that both braces occur somewhere, not their order, so "}a{" also counts.
    /// </summary>
    public bool IsTemplate => EditableValue.Contains('{') && EditableValue.Contains('}');

    public string DisplayValue => EditableValue;

    /// <summary>
    /// A count of 1 gives "UNIQUE", -1 gives "?", 7 gives "&gt;7", and 0 or 3 show as is.
    /// </summary>
    public string Badge =>
        MatchCount == 1 ? "UNIQUE" :
        MatchCount < 0 ? "?" :
        MatchCount > 5 ? $">{MatchCount}" :
        MatchCount.ToString();

    /// <summary>
    /// Once 1 is handled, this arm catches zero and negative counts, so they are grey.
    /// </summary>
    public string BadgeColor =>
        MatchCount == 1 ? "#55A03D" :
        MatchCount <= 1 ? "#666666" :
        MatchCount > 5 ? "#E53935" :
        "#EF8C00";

    public string BadgeTooltip =>
        MatchCount == 1 ? "Unique on page — excellent anchor" :
        MatchCount < 0 ? "Unknown count" :
        MatchCount > 5 ? $"Found in more than {MatchCount} elements — too generic" :
        $"Found in {MatchCount} elements — verify specificity";

    public MapAttributeEditViewModel(
        string rawKey,
        string value,
        int matchCount,
        RecordedInteraction source,
        IReadOnlyList<AssetDto> assets,
        IReadOnlyList<DataColumnToken> dataColumns)
    {
        _source = source;
        _rawKey = rawKey;
        _originalValue = value;
        MatchCount = matchCount;
        AvailableAssets = assets;
        AvailableDataColumns = dataColumns;

        // Use saved template if exists
        _editableValue = source.AttributeTemplates?.GetValueOrDefault(rawKey) ?? value;
    }

    [RelayCommand]
    private void StartEdit()
    {
        IsEditing = true;
    }

    [RelayCommand]
    private void ConfirmEdit()
    {
        // Save to model
        if (_rawKey == "xpath")
        {
            _source.XPath = EditableValue;
        }
        else
        {
            _source.AttributeTemplates ??= new();
            // Confirming the original value removes the template so the raw value applies again;
            // the dictionary is created first so neither branch hits null.
            if (EditableValue == _originalValue)
                _source.AttributeTemplates.Remove(_rawKey);
            else
                _source.AttributeTemplates[_rawKey] = EditableValue;
        }
        IsEditing = false;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Unconfirmed text is discarded by reloading the saved XPath or template, falling back to
        // the original value.
        EditableValue = _rawKey == "xpath" 
            ? _source.XPath ?? _originalValue 
            : _source.AttributeTemplates?.GetValueOrDefault(_rawKey) ?? _originalValue;
        IsEditing = false;
    }

    // -- PropertyChanged handlers (source-gen naming) --
    partial void OnSelectedAssetChanged(AssetDto? value)
    {
        // Resetting the selection below re-enters this handler with null, so this return stops a
        // second append.
        if (value == null) return;
        EditableValue = EditableValue + "{ASSET." + value.FullRef + "}";
        // Clearing the selection lets the same asset be picked again and still raise a change.
        SelectedAsset = null;
    }

    partial void OnSelectedDataColumnChanged(DataColumnToken? value)
    {
        if (value == null) return;
        EditableValue += value.Token;
        SelectedDataColumn = null;
    }
}
