/*
 * Groups asset item view models under one group name and maps that name to the text and border
 * colors of the group's badge.
 */
namespace TalvaTor.Studio.ViewModels;

using System.Collections.ObjectModel;

public partial class AssetGroupViewModel : ViewModelBase
{
    public string Name { get; }

    public ObservableCollection<AssetItemViewModel> Assets { get; } = [];

    /// <summary>
    /// Match is exact and case-sensitive, so any name outside the listed ones, including "STAGING",
    /// gets the default color.
    /// </summary>
    public string BadgeColor => Name switch
    {
        "GLOBAL" => "#22D3EE",
        "DEV"    => "#22C55E",
        "HOMOLOG" or "TEST" => "#F59E0B",
        "PROD"   => "#EF4444",
        _        => "#A78BFA",
    };

    /// <summary>
    /// Uses the same keys as BadgeColor, each value being that color's digits with "22" put in
    /// front.
    /// </summary>
    public string BadgeBorderColor => Name switch
    {
        "GLOBAL" => "#2222D3EE",
        "DEV"    => "#2222C55E",
        "HOMOLOG" or "TEST" => "#22F59E0B",
        "PROD"   => "#22EF4444",
        _        => "#22A78BFA",
    };

    public AssetGroupViewModel(string name)
    {
        Name = name;
    }
}
